/*
 * Picks the mesh and orientation of a road or bridge tile from its four grid neighbours. A
 * neighbour counts as road if the building there is in the "path" category or is named "gate", or
 * if the road select mode reports a road at that cell. UpdateRotation chooses a Straight, Elbow,
 * Intersection3 or Intersection4 mesh and rotates child 0. Building, enabling and disabling a road
 * make every path tile in the surrounding 3x3 block re-evaluate, and built roads drop out of the
 * tickable list. The worker-UI members offer only a demolish button.
 */
using UnityEngine;

public class Road : MonoBehaviour, IWorkerUIDisplay
{
    public Transform Straight;
    public Transform Elbow;
    public Transform Intersection3;
    public Transform Intersection4;
    public bool isBridge;

    /// <summary>
    /// Set in Start: Random.Range(0, 100) returns 0 to 99, so values 51 to 99 make this true in 49
    /// of 100 cases.
    /// </summary>
    private bool doRandom180 = false;
    private Transform curr;
    static World.EvaluateCell eb;


    #region Work UI Interaction

    public bool ShowCustomButton()
    {
        return false;
    }

    public bool ShowOpenClose()
    {
        return false;
    }

    public bool ShowDemolish()
    {
        return true;
    }

    public string CustomButtonTitle()
    {
        return string.Empty;
    }

    public string CustomButtonText()
    {
        return string.Empty;
    }

    public Sprite CustomButtonImage()
    {
        return null;
    }

    public void CustomButtonClicked()
    {
    }
    #endregion

    // Use this for initialization
    void Start ()
    {
        curr = Straight;
        doRandom180 = (Random.Range(0, 100) > 50);
    }

    public bool IsBridge() {
        return isBridge;
    }

    /// <summary>
    /// Resets both the mesh and curr together so that TrySetMesh's cached value matches what is
    /// shown.
    /// </summary>
    void OnInit() 
    {
        Util.SetMesh(transform, Straight);
        curr = Straight;
    }

    /// <summary>
    /// The 3x3 block includes this tile. Every path cell there must carry a Road component on its
    /// BottomStructure, and the method does nothing when this building has no cell.
    /// </summary>
    void RefreshSurroundingRotation() 
    {
        Building building = GetComponent<Building>();
        Cell baseCell = building.GetCell();
        if(baseCell == null) 
        {
            return;
        }
        int centerX, centerZ;
        World.inst.ToGridCoord(baseCell.Center, out centerX, out centerZ);
        World.inst.ForEachTile(centerX-1, centerZ-1, centerX+1, centerZ+1, (tx, tz, c) => {
            if(c.StructureCompareCategory("path")) {
                c.BottomStructure.GetComponent<Road>().UpdateRotation();
            }
        });
    }

    void OnBuilt()
    {
        RefreshSurroundingRotation();
        Building building = GetComponent<Building>();
        // Once a road is built it stops ticking; on load, only roads that are already built are
        // removed.
        building.RemoveFromTickablesDeferred();
    }

    void OnFinishedLoad() 
    {
        Building building = GetComponent<Building>();
        if( building.IsBuilt() ) {
            building.RemoveFromTickablesDeferred();
        }
    }

    /// <summary>
    /// Enabling and disabling both refresh the neighbourhood so adjacent tiles reshape when a road
    /// appears or disappears.
    /// </summary>
    void OnEnable() 
    {
        RefreshSurroundingRotation();
    }

    void OnDisable() 
    {
        RefreshSurroundingRotation();
    }

    bool IsRoad(Building b) {
        return b != null && (b.CategoryName == "path" || b.UniqueName == "gate");
    }

    void TrySetMesh(Transform prefab) {
        // The mesh is swapped only when the choice changes; curr must match the mesh actually
        // shown, or a needed swap would be skipped.
        if(curr != prefab) 
        {
            curr = prefab;
            transform.GetComponentInChildren<MeshFilter>().mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
        }
    }

    public void UpdateRotation() {
        UpdateRotationForRoad();
        GetComponent<Building>().UpdateShaderHeight();
    }

    void GetAdjacencyInfo( out bool north, out bool south, out bool east, out bool west, out int count )
    {
        int x, z;
        // "North" and "south" are the x+1 and x-1 cells, and "east" and "west" are z+1 and z-1.
        World.inst.ToGridCoord(transform.position, out x, out z);
        north = IsRoad( World.inst.GetBuildingAt(x+1, z ) ) || GameUI.inst.RoadSelectMode.RoadAt( x+1, z );
        south = IsRoad( World.inst.GetBuildingAt(x-1, z ) ) || GameUI.inst.RoadSelectMode.RoadAt( x-1, z );
        east = IsRoad( World.inst.GetBuildingAt(x, z+1 ) ) || GameUI.inst.RoadSelectMode.RoadAt( x, z+1 );
        west = IsRoad( World.inst.GetBuildingAt(x, z-1 ) ) || GameUI.inst.RoadSelectMode.RoadAt( x, z-1 );

        count = 0;
        if(north){count++;}
        if(south){count++;}
        if(east){count++;}
        if(west){count++;}
    }

    void UpdateRotationForRoad() 
    {
        // Check for neighboring roads, and set curvature and rotation appropriately.
        int roadCount;
        bool fromNorth, fromSouth, fromEast, fromWest;
        GetAdjacencyInfo(out fromNorth, out fromSouth, out fromEast, out fromWest, out roadCount);

        // Scale is reset first so a mirror applied in the one-neighbour case does not stay after
        // the neighbour count changes.
        transform.GetChild(0).localScale = Vector3.one;

        // road has no surrounding neighbors
        if( roadCount == 0 ) 
        {
            TrySetMesh(Straight);
        }

        // road has one neighbor
        else if( roadCount == 1 ) 
        {
            TrySetMesh(Straight);
            // A single neighbour along x turns the straight piece 90 degrees; one along z leaves
            // it at 0. doRandom180 mirrors it on x.
            transform.GetChild(0).rotation = Quaternion.Euler(0, ( ( fromNorth || fromSouth ) ? 90 : 0 ), 0);
            if(doRandom180) {
                var scale = transform.GetChild(0).localScale;
                scale.x = -1;
                transform.GetChild(0).localScale = scale;
            }
        }

        // road has two neighbors
        else if( roadCount == 2 ) 
        {
            // check if we are a straight path
            if( (fromNorth && fromSouth) || (fromEast && fromWest) ) {
                TrySetMesh(Straight);
                transform.GetChild(0).rotation = Quaternion.Euler(0, ( (fromNorth && fromSouth ) ? 90 : 0 ), 0);
                
            } else {
                TrySetMesh(Elbow);

                // Each of the four corner pairs maps to a fixed turn of the elbow mesh.
                if(fromNorth && fromEast) {
                    transform.GetChild(0).rotation = Quaternion.Euler(0, 90, 0);
                } else if(fromEast && fromSouth) {
                    transform.GetChild(0).rotation = Quaternion.Euler(0, 0, 0);
                } else if(fromSouth && fromWest) {
                    transform.GetChild(0).rotation = Quaternion.Euler(0, 270, 0);
                } else if(fromWest && fromNorth) {
                    transform.GetChild(0).rotation = Quaternion.Euler(0, 180, 0);
                }
            }
        }

        // road has three neighbors
        else if( roadCount == 3 ) 
        {
            TrySetMesh(Intersection3);
            // These are separate ifs, but with exactly three flags true only one condition can
            // hold. The rotation is set by the side that has no road.
            if(fromNorth && fromEast && fromSouth) {
                transform.GetChild(0).rotation = Quaternion.Euler(0, 90, 0);
            } if(fromEast && fromSouth && fromWest) {
                transform.GetChild(0).rotation = Quaternion.Euler(0, 0, 0);
            } if(fromSouth && fromWest && fromNorth) {
                transform.GetChild(0).rotation = Quaternion.Euler(0, 270, 0);
            } if(fromWest && fromNorth && fromEast) {
                transform.GetChild(0).rotation = Quaternion.Euler(0, 180, 0);
            }
        }
        else 
        {
            // Only a count of four reaches here, giving the four-way piece with no rotation
            // change.
            TrySetMesh(Intersection4);
        }

        // The child is centred at 0.5 within the cell; bridges sit lower, at -0.4, against -0.075
        // for roads.
        if( isBridge ) {
            transform.GetChild(0).localPosition = new Vector3(0.5f, -0.4f, 0.5f);
        } else {
            transform.GetChild(0).localPosition = new Vector3(0.5f, -0.075f, 0.5f);
        }
    }
}
