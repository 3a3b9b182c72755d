// Placement of any building but roads: accepting it places the building where the cursor stands.
public class DefaultSelectMode : SelectMode
{
    public override bool AcceptPlacement(Building CursorObj)
    {
        // This mode never refuses a placement.
        World.inst.Place(CursorObj);
        return true;
    }
}
