// What World.CanPlace says about placing a building where it stands.
public enum PlacementValidationResult
{
    /// <summary>
    /// Members take values by declaration order from 0, so Valid is 0, the value a default result
    /// holds, and inserting a member shifts the numbers of those after it.
    /// </summary>
    Valid,
    OutsideOfTerritory,
    ExistingStructure,
    BridgeNotInWater,
    RoadNotOnLand,
    RoadCoverage,
    ForesterNotNearTrees,
    ForesterTooCloseToForester,
    MustBeOnFlatLand,
    TooManyQuarries,
    QuarryMustBeAdjacentToStone,
    QuarryMustFaceRock,
    TooManyIronMines,
    IronMineMustBeAdjacentToIron,
    IronMineMustFaceRock,
    MustBeOnFertileLand,
    OnlyStackOnCastleBlocks,
    CastleBlockNoSupport,
    PierNotInWater,
    MustBeUpAgainstRock,
}
