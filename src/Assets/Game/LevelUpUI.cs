using UnityEngine;

// The level-up popup; while it shows, clicks do not place buildings.
public class LevelUpUI : MonoBehaviour
{
    /// <summary>
    /// Static, so all instances share one flag: disabling any popup clears it, even while another
    /// is still enabled.
    /// </summary>
    static bool showing;

    void OnEnable()
    {
        showing = true;
    }

    void OnDisable()
    {
        showing = false;
    }

    public static bool IsShowing()
    {
        return showing;
    }
}
