/*
 * Keeps townName and the shown nameText in step through OnNameChanged. Reset restores defaultName,
 * and a banner click stores its index straight in Player.
 */
using UnityEngine;
using UnityEngine.UI;

// The name-and-banner step of a new game.
public class TownNameUI : MonoBehaviour
{
    public static TownNameUI inst;
    public Text nameText;
    public string defaultName = "New Kingdom";
    public string townName;

    void Awake()
    {
        inst = this;
    }

    public void Reset()
    {
        OnNameChanged(defaultName);
    }

    public void OnNameChanged(string name)
    {
        townName = name;
        nameText.text = name;
    }

    public void OnClickedBanner(int idx)
    {
        Player.inst.bannerIdx = idx;
    }
}
