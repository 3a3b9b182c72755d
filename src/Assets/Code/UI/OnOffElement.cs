using UnityEngine;

// An icon shown in its on or off look.
public class OnOffElement : MonoBehaviour
{
    public GameObject on;
    public GameObject off;

    public bool State
    {
        set
        {
            on.SetActive(value);
            off.SetActive(!value);
        }
    }
}
