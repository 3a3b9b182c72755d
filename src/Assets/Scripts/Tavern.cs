using UnityEngine;

// A tavern makes the homes within its radius happier.
public class Tavern : MonoBehaviour
{
    public int radius = 6;
    public int happiness = 10;

    public bool InRadius(Building b)
    {
        // Measured from this building's centre. A Building must sit on the same object.
        return World.inst.IsBuildingTouchingRadius(b, GetComponent<Building>().Center(), radius);
    }

    public int GetHappiness()
    {
        return happiness;
    }
}
