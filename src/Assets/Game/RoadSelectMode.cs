/*
 * Mouse down records the start cell. While the button is held, each change of hovered cell
 * rebuilds the line of road previews from that start. Mouse up pays for and places each preview in
 * order, destroying any that is invalid or unaffordable, so a line stops being paid for once
 * resources run out.
 */
using System.Collections.Generic;
using UnityEngine;

// Placement of roads and bridges: a click places one, dragging with the left button lays a straight line of them.
public class RoadSelectMode : DefaultSelectMode
{
    List<Building> pending = new List<Building>();
    Cell dragStart;
    Cell dragEnd;

    public bool RoadAt(int x, int z)
    {
        for (int i = 0; i < pending.Count; i++)
        {
            Cell c = pending[i].GetCell();
            if (c.x == x && c.z == z)
                return true;
        }
        return false;
    }

    public override void Update()
    {
        base.Update();

        Cell cell = GameUI.inst.GetCellSelected();
        if (Input.GetMouseButtonDown(0))
            dragStart = dragEnd = cell;

        if (Input.GetMouseButton(0) && dragStart != null && cell != dragEnd)
        {
            dragEnd = cell;
            LayLine();
        }

        if (Input.GetMouseButtonUp(0))
        {
            // pay and place each road of the line in order from where the drag began
            for (int i = 0; i < pending.Count; i++)
            {
                if (World.inst.CanPlace(pending[i]) == PlacementValidationResult.Valid && Player.inst.Resources.TrySubtract(pending[i].Cost))
                    World.inst.Place(pending[i]);
                else
                    Object.Destroy(pending[i].gameObject);
            }
            pending.Clear();
            dragStart = null;
        }
    }

    void LayLine()
    {
        ClearPending();
        int dx = dragEnd.x - dragStart.x;
        int dz = dragEnd.z - dragStart.z;
        // The line follows the axis with the larger offset, so a slanted drag snaps to a straight
        // row; e.g. start (2,3) and end (6,5) give dx 4 and dz 2, which lays five roads at x 2 to
        // 6 on z 3.
        bool alongX = Mathf.Abs(dx) >= Mathf.Abs(dz);
        int stepX = alongX ? (dx > 0 ? 1 : -1) : 0;
        int stepZ = alongX ? 0 : (dz > 0 ? 1 : -1);
        for (int i = 0; i <= Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)); i++)
        {
            // Each preview is a fresh copy of the placeable with the cursor's unique name, set on
            // the cell's x and z at height 0.
            Building road = Object.Instantiate(GameState.inst.GetPlaceableByUniqueName(GameUI.inst.CursorObj.UniqueName));
            road.Init();
            road.transform.position = new Vector3(dragStart.x + i * stepX, 0, dragStart.z + i * stepZ);
            pending.Add(road);
        }
    }

    void ClearPending()
    {
        for (int i = 0; i < pending.Count; i++)
            Object.Destroy(pending[i].gameObject);
        pending.Clear();
    }

    public override void AbortPlacement()
    {
        ClearPending();
        dragStart = null;
    }
}
