// The resources villagers carry; the first eight index arrays of 8 and ResourceAmount.
public enum FreeResourceType
{
    Tree,
    Stone,
    Wheat,
    Charcoal,
    IronOre,
    Tools,
    Armament,
    Gold,
    /// <summary>
    /// None follows the eight indexed types, so it is not a valid index into those arrays.
    /// </summary>
    None
}
