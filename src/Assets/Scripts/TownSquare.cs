using UnityEngine;

// Homes within a town square's radius are happier.
public class TownSquare : MonoBehaviour
{
    public int radius = 8;

    public bool InRadius(Building b)
    {
        // Same test as Tavern, with a larger default radius of 8.
        return World.inst.IsBuildingTouchingRadius(b, GetComponent<Building>().Center(), radius);
    }
}
