/*
 * Base placement mode that moves the building held by the cursor across the grid and decides where
 * it would go. TryHandleLeftMouseUp starts a drag when the pointer is on the cursor object's
 * bounds and records the offset to keep. Update turns the pointer into a clamped, stacked grid
 * position and tweens the object there, and a right mouse release cancels the drag.
 */
using Assets.Code;
using System.Linq;
using DG.Tweening;
using UnityEngine;

public class SelectMode
{
    protected Vector3 lastPos = Vector3.zero;
    private Vector3 CursorOffset;
    protected Vector3 CursorDragStart;
    protected bool FirstDropped;
    public bool downOnCursorObj;

    public virtual PlacementValidationResult CanPlace()
    {
        return World.inst.CanPlace(GameUI.inst.CursorObj);
    }


    public virtual bool AcceptPlacement(Building CursorObj)
    {
        return false;
    }

    public virtual bool TryHandleLeftMouseUp()
    {
        if (GameUI.inst.CursorObj && !GameUI.inst.PointerOverUI())
        {
            Ray r = PointingSystem.inst.GetRay();
            var hits = Physics.RaycastAll(r);
            // Any hit tagged "Bounds" counts as the cursor object and consumes the click.
            for (var i = 0; i < hits.Length; i++)
            {
                //if we hit the cursor obj then start with offset
                if (hits[i].collider.gameObject.tag == "Bounds")
                {                  
                    // The offset and drag start are recorded only on the first press. Further
                    // presses while dragging keep the original offset.
                    if (!downOnCursorObj)
                    {
                        // The offset runs from the pointer's grid intersection to the cursor
                        // object's position, snapped to the grid. Update adds it back so the
                        // object does not jump under the pointer.
                        CursorOffset = GameUI.inst.CursorObj.transform.position.xz() - GameUI.inst.GridPointerIntersection();
                        CursorOffset = World.inst.SnapToGrid2DR(CursorOffset);
                        CursorDragStart = GameUI.inst.GridPointerIntersection();
                        FirstDropped = true;
                    }

                    downOnCursorObj = true;

                    return true;
                }
            }
        }
        return false;
    }

    private Tween moveTween;

    private bool moving;
    public virtual bool Moving()
    {
        return moving;
    }

    public virtual void Update()
    {
        Building CursorObj = GameUI.inst.CursorObj;

        Vector3 gridPos = Vector3.zero;
        Ray r = PointingSystem.inst.GetRay();

        //gridpos is bounds center first building you hit if it's stackable. (setting this false assuming if you get in this block you are really trying to go down)      
        var stackableHits = Physics.RaycastAll(r, 100).Where(t => t.collider.GetComponent<Building>() != null && t.collider.GetComponent<Building>().Stackable).OrderBy(d => d.distance);
        RaycastHit hit = stackableHits.FirstOrDefault();
        if (hit.collider != null)
        {

            // The nearest stackable building hit within 100 units takes priority, and the target
            // snaps to its bounds centre instead of following the pointer.
            gridPos = World.inst.SnapToGrid2D(hit.collider.bounds.center);
        }
        else
        {
            gridPos = GameUI.inst.GridPointerIntersection() + CursorOffset;
        }


        //want the edges of buildings to clamp at the border by this much for best fit
        var bounds = CursorObj.GetBounds();
        // Keeps the footprint at least one cell inside the map border. For example, with a grid
        // width of 100 and a bounds x of 3, x is clamped to the range 1 to 96.
        gridPos.x = Mathf.Clamp(gridPos.x, 1, World.inst.GridWidth - (bounds.x + 1));
        gridPos.z = Mathf.Clamp(gridPos.z, 1, World.inst.GridHeight - (bounds.z + 1));

        //set the selection is returns same cell as currently selected this does nothing
        Cell c = World.inst.GetCellData(gridPos);
        GameUI.inst.SelectCell(c, true, false);

        // While a move tween is running, new positions are ignored until it completes.
        if (!moving)
        {
            bool isRoadOnGate = CursorObj.UniqueName == "road" && c.BottomStructureIs<Gate>();
            {
                Building t = c.TopStructure;
                if (t && !isRoadOnGate) //y offset to stack on buildings
                {
                    // The height to stack on is the sum of the BoxCollider heights of every
                    // occupying structure. Structures without a BoxCollider add nothing, and a
                    // road placed on a gate stays at ground level.
                    gridPos.y = c.OccupyingStructure.Aggregate(0f, (y, building) =>
                    {
                        BoxCollider b = building.GetComponent<BoxCollider>();
                        return b ? y + b.size.y : y;
                    });
                }
            }


            if (Vector3.Distance(lastPos, gridPos) > .00001f)
            {
                GameUI.inst.RotateCursorObjAuto(gridPos);

                if (moveTween != null)
                {
                    moveTween.Kill(false);
                }

                moving = true;
                // Moves over 0.025 seconds and updates independently of time scale, so placement
                // still animates while the game is paused.
                moveTween = CursorObj.transform.DOMove(gridPos, .025f).SetEase(Ease.Linear).SetUpdate(UpdateType.Normal, true).OnComplete(delegate
                {
                    moving = false;

                    var o = CursorObj.GetComponent<Assets.Code.Interface.IOverlayUser>();
                    // Overlay users draw their overlay only if they ask for it while placing.
                    // Buildings that are not overlay users clear the terrain overlay instead.
                    if (o != null)
                    {
                        if (o.OverlayWhenPlacing)
                        {
                            o.DrawOverlay();
                        }
                    }
                    else
                    {
                        TerrainGen.inst.ClearOverlay();
                    }
                });

                lastPos = gridPos;
            }
        }

        //cancel move
        if (Input.GetMouseButtonUp(1))
        {
            CursorOffset = Vector3.zero;
            downOnCursorObj = false;
            FirstDropped = false;
            // Completing the tween snaps the object to its target and runs the completion
            // callback, which clears moving.
            moveTween.Complete();
        }
    }

    public virtual void AbortPlacement()
    {

    }
}
