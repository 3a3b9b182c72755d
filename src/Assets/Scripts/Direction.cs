// A side of the map (TerrainGen's oceans) or of a tile.
public enum Direction
{
    /// <summary>
    /// Casting to int gives 0 to 3 in this declared order.
    /// </summary>
    North,
    South,
    East,
    West,
}
