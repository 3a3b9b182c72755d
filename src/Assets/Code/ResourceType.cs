// What a cell of the world holds.
public enum ResourceType
{
    None,
    Water,
    Stone,
    UnusableStone,
    IronDeposit,
    Wood
}
