/*
 * Fills the title and description once for each new cell, and hides the window whenever no cell is
 * selected.
 */
using UnityEngine.UI;

// Shows what an empty selected tile holds.
public class TileInfoUI : UIWindowBase
{
    public Text title;
    public Text desc;

    public void UpdateForNewCell(Cell cell)
    {
        // Any trees make the title Forest, and a cell of type None without trees reads Grassland.
        title.text = cell.TreeAmount > 0 ? "Forest" : cell.Type == ResourceType.None ? "Grassland" : cell.Type.ToString();
        desc.text = "Trees: " + cell.TreeAmount + "\nFertility: " + cell.fertile;
    }

    public override void UpdateInternal(float dt)
    {
        if (GameUI.inst.GetCellSelected() == null)
            SetVisible(false);
    }
}
