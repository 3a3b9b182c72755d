using UnityEngine;

// Where a raider boat lands: the water cell it docks at, the land cell its crew steps onto,
// and the water cells either side of the dock that the boat lines up with.
[System.Serializable]
public class RaiderBoatLanding
{
    public Vector3 BoatLanding;
    public Vector3 CrewLanding;
    public Vector3 Side1;
    public Vector3 Side2;

    public RaiderBoatLanding(Cell water, Cell land, Cell cornerEast, Cell cornerWest)
    {
        BoatLanding = water.Center;
        CrewLanding = land.Center;
        Side1 = cornerEast.Center;
        Side2 = cornerWest.Center;
    }
}
