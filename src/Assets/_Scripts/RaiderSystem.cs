/*
 * Plans and runs viking raids. OnNewYear asks SpawnDecider, which uses the year, the difficulty
 * and the worker count to decide whether a raid is due; if so it picks a random rim cell, finds
 * reachable water landings and fills spawns with delayed ogre and army entries at separate
 * landings. Update then moves each SpawnInfo through its RaidState: launch the boat after its
 * delay, sail to the landing, unload the army toward a target found by flood fill (or let the ogre
 * work), reboard, sail out, and release. A non-empty spawns list is what counts as a raid in
 * progress, and DangerViewer and the camera read it. The save class packs each spawn, and Unpack
 * rebuilds the boats and reissues their movement.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.Serialization;

public class RaiderSystem : MonoBehaviour, ICamTrackable
{
    /// <summary>
    /// The camera follows the first ogre that is still working. If there is none, it follows the
    /// first boat that has an active ship, and if there is no such boat it falls back to the
    /// player's keep.
    /// </summary>
    Vector3 ICamTrackable.GetDesiredTrackingPos()
    {
        for (int i = 0; i < spawns.Count; i++)
        {
            if (spawns[i].boat != null && spawns[i].boat.activeShip != null && spawns[i].boat.ogre && !spawns[i].boat.ogre.IsWaitingOnEnd())
            {
                return spawns[i].boat.ogre.transform.position;
            }
        }
        for (int i = 0; i < spawns.Count; i++)
        {
            if (spawns[i].boat != null && spawns[i].boat.activeShip != null)
            {
                return (spawns[i].boat as ICamTrackable).GetDesiredTrackingPos();
            }
        }

        return Player.inst.keep.transform.position;
    }
    void Start()
    {
        inst = this;
    }

    /// <summary>
    /// Pack turns each spawn into a SpawnSave, and Unpack rebuilds the spawns in the same order.
    /// Unpack finds armies by guid in UnitSystem, so those armies must already exist there when it
    /// runs.
    /// </summary>
    [System.Serializable]
    public class RaiderSystemSaveData : SaveClass<RaiderSystem, RaiderSystemSaveData>
    {
        /// <summary>
        /// The boat and ogre transforms and boatState are filled only when a boat exists. For a
        /// spawn that is still waiting, they keep their default values.
        /// </summary>
        [System.Serializable]
        struct SpawnSave
        {
            public System.Guid armyGuid;
            public RaiderBoatLanding landing;
            public bool hasOgre;
            public int startCellX;
            public int startCellZ;
            public RaiderSystem.SpawnInfo.RaidState state;            
            public SerializableVector3 boatPos;
            public SerializableQuaternion boatRot;
            public SerializableVector3 ogrePos;
            public SerializableQuaternion ogreRot;
            public float spawnDelay;
            public RaiderSpawn.RaidState boatState;
            /// <summary>
            /// Marked optional so that saves written before this field existed still deserialize;
            /// in that case armyTarget keeps its default zero vector.
            /// </summary>
            [OptionalField(VersionAdded = 2)]
            public SerializableVector3 armyTarget;
        }

        List<SpawnSave> spawnSaves = new List<SpawnSave>();

        public override RaiderSystemSaveData Pack(RaiderSystem d)
        {
            // Entries are appended to spawnSaves and the list is not cleared here, so each save
            // object gets one Pack.
            for (int i = 0; i < d.spawns.Count; i++)
            {                
                SpawnSave s = new SpawnSave();
                s.landing = d.spawns[i].landing;
                s.hasOgre = d.spawns[i].ogre;
                s.startCellX = d.spawns[i].startCell.x;
                s.startCellZ = d.spawns[i].startCell.z;
                s.state = d.spawns[i].state;
                s.spawnDelay = d.spawns[i].spawnDelay;
                s.armyTarget = d.spawns[i].armyTarget;
                if (d.spawns[i].boat != null &&  d.spawns[i].boat.activeShip != null)
                {
                    s.boatState = d.spawns[i].boat.state;
                    
                    s.boatPos = d.spawns[i].boat.activeShip.transform.position;
                    s.boatRot = d.spawns[i].boat.activeShip.transform.rotation;
                    // With no army, armyGuid stays Guid.Empty, and Unpack relies on that to skip
                    // the army lookup.
                    if (d.spawns[i].army != null)
                    {
                        s.armyGuid = d.spawns[i].army.guid;
                    }
                    if (d.spawns[i].boat.ogre != null)
                    {
                        s.ogrePos = d.spawns[i].boat.ogre.transform.position;
                        s.ogreRot = d.spawns[i].boat.ogre.transform.rotation;
                    }

                }
                spawnSaves.Add(s);
            }
            return this;
        }

        public override RaiderSystem Unpack(RaiderSystem d)
        {
            
            for (int i = 0; i < spawnSaves.Count; i++)
            {
                // The start cell is looked up again from its saved grid coordinates rather than
                // stored as an object.
                RaiderSystem.SpawnInfo info = new SpawnInfo(World.inst.GetCellData(spawnSaves[i].startCellX, spawnSaves[i].startCellZ), spawnSaves[i].landing);
                info.state = spawnSaves[i].state;
                info.spawnDelay = spawnSaves[i].spawnDelay;
                info.ogre = spawnSaves[i].hasOgre;
                info.landing = spawnSaves[i].landing;
                info.armyTarget = spawnSaves[i].armyTarget;
                // A saved entry with no landing is dropped completely and never added back to
                // spawns.
                if (spawnSaves[i].landing != null)
                {
                    // A boat is rebuilt for every state except WaitingToSpawnBoat. The branches
                    // below then restart whatever motion that state needs.
                    if (info.state != RaiderSystem.SpawnInfo.RaidState.WaitingToSpawnBoat)
                    {
                        info.boat = UnityEngine.Object.Instantiate(d.spawnPrefab);
                        info.boat.SetupBoat(d.largeBoatPrefab);
                        info.boat.SetPosition(spawnSaves[i].boatPos);
                        info.boat.SetRotation(spawnSaves[i].boatRot);
                        info.boat.state = spawnSaves[i].boatState;
                        if (spawnSaves[i].hasOgre)
                        {
                            info.boat.AddOgre();
                            info.boat.ogre.transform.position = spawnSaves[i].ogrePos;
                            info.boat.ogre.transform.rotation = spawnSaves[i].ogreRot;
                        }
                        if (spawnSaves[i].armyGuid != System.Guid.Empty)
                        {
                            info.army = UnitSystem.inst.FindArmyByGuid(spawnSaves[i].armyGuid);
                            info.boat.PlaceArmyOnBoat(info.army);
                        }                       
                    }
                    // GoingToTarget, ReturningToBoat and ArmyWait get no command here. Update
                    // picks them up again through the army's move status.
                    if (info.state == RaiderSystem.SpawnInfo.RaidState.SailingToLanding)
                    {
                        info.boat.MoveCommand(info.landing);
                    }
                    else if (info.state == RaiderSystem.SpawnInfo.RaidState.SailingToExit)
                    {
                        // The exit point lies 10 units outward from the grid centre, past the
                        // start cell. For example, with the grid centre at (50,0,50) and the start
                        // cell at (0,0,50), the direction is (-1,0,0), so the exit is (-10,0,50).
                        Vector3 exitPos = info.startCell.Center + ((info.startCell.Center - World.inst.GridCenter()).normalized * (10));
                        info.boat.MoveCommand(exitPos);
                    }
                    else if (info.state == RaiderSystem.SpawnInfo.RaidState.WaitingOnOgre)
                    {
                        // The ogre is unparented while keeping its world pose, then woken so it
                        // acts on land again.
                        info.boat.ogre.transform.SetParent(null, true);
                        info.boat.ogre.Wake();
                    }
                    d.spawns.Add(info);
                }
            }
            return d;
        }
    }

    /// <summary>
    /// When set, SpawnDecider adds ogre boats regardless of the random roll. Reset clears it.
    /// </summary>
    internal bool spawnSiegeWeapons = false;
    public List<SpawnInfo> spawns = new List<SpawnInfo>();
    public GameObject largeBoatPrefab;
    public RaiderSpawn spawnPrefab;
    public static RaiderSystem inst;
    /// <summary>
    /// Holds targets that have been marked. Update drops entries that are null or inactive.
    /// </summary>
    ArrayExt<GameObject> markedTargets = new ArrayExt<GameObject>(10);
    /// <summary>
    /// The flood-fill buffer has one flag per grid cell. It is allocated on first use and set back
    /// to null by Reset.
    /// </summary>
    bool[] visited;
    float spawnTimeInterval = 0;
    /// <summary>
    /// These hashes are compared against the category hashes of cell structures to detect castle
    /// blocks and gates.
    /// </summary>
    private int castleblockHash = "castleblock".GetHashCode();
    private int gateHash = "gate".GetHashCode();
    private ArrayExt<Building> scratchBuildings = new ArrayExt<Building>(100);
    /// <summary>
    /// Starting far in the past makes yearsSinceLastRaid huge, so the first year that falls into a
    /// population tier triggers a raid at once.
    /// </summary>
    private int lastSpawnYear = -999;
    /// <summary>
    /// Describes one boat's raid: where it starts and lands, what it carries, how long it waits
    /// before launching, and its current RaidState.
    /// </summary>
    public class SpawnInfo
    {
        [System.Serializable]
        public enum RaidState
        {
            WaitingToSpawnBoat,
            SailingToLanding,
            GoingToTarget,
            ReturningToBoat,
            SailingToExit,
            WaitingOnOgre,
            ArmyWait,
        }

        public Vector3 armyTarget;
        public bool ogre;
        public Cell startCell;
        public RaiderBoatLanding landing;
        public RaiderSpawn boat;
        public UnitSystem.Army army;
        public float spawnDelay;
        public RaidState state;
        /// <summary>
        /// Limits path retries in GoingToTarget to one every 0.3 seconds of scaled time.
        /// </summary>
        public Timer pathTimer = new Timer(0.3f);
        public int squadSize = 5;

        public SpawnInfo(Cell start, RaiderBoatLanding _landing)
        {
            this.startCell = start;
            this.landing = _landing;
        }
    }

    /// <summary>
    /// Deletes and destroys the boat and returns the army to UnitSystem. Both fields are then
    /// nulled, so a second call does nothing.
    /// </summary>
    public void ReleaseSpawn(SpawnInfo raid)
    {
        if (raid.boat != null)
        {
            raid.boat.Delete();
            Destroy(raid.boat.gameObject);
            raid.boat = null;
        }
        if (raid.army != null)
        {
            UnitSystem.inst.ReleaseArmy(raid.army);
            raid.army = null;
        }
    }

    /// <summary>
    /// Releases every spawn before the list is cleared, so no boats or armies are left behind, and
    /// hides the warning widget.
    /// </summary>
    public void Reset()
    {
        markedTargets.Clear();
        lastSpawnYear = -999;
        spawnSiegeWeapons = false;
        visited = null;
        DangerViewer.inst.SetVisible(false);
        for (var i = 0; i < spawns.Count; i++)
            ReleaseSpawn(spawns[i]);
        spawns.Clear();
    }

    public void MarkTarget(GameObject v)
    {
        markedTargets.Add(v);
    }

    public bool IsTargetMarked(GameObject v)
    {
        return markedTargets.Contains(v);
    }

    public void RemoveMark(GameObject v)
    {
        markedTargets.Remove(v);
    }

    /// <summary>
    /// A spawn still counting down its delay also counts, so the warning appears as soon as
    /// SpawnDecider queues a raid.
    /// </summary>
    internal bool IsRaidInProgress()
    {
        return spawns.Count > 0;
    }

    /// <summary>
    /// Returns true while any boat's ogre is not done. GoingToTarget uses this to decide between
    /// retrying a failed path and giving up.
    /// </summary>
    bool OgresActive()
    {
        for (int i = 0; i < spawns.Count; i++)
        {
            if (spawns[i].boat != null && !spawns[i].boat.IsOgreDone())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A path buffer shared by all GetLandings calls. Only whether it is empty is read.
    /// </summary>
    private static List<Vector3> scratchPath = new List<Vector3>();


    /// <summary>
    /// Runs a depth-first fill, taking the last queued cell first, outward from the crew landing
    /// cell over the four grid neighbours. Castle blocks and gates, including a gate stored as a
    /// cell's second structure, stop the fill. Every other cell is queued, and the first structure
    /// on it is collected. A building that covers several cells is added once per cell, which
    /// weights the random pick toward larger footprints. If nothing was collected, the army targets
    /// the keep.
    /// </summary>
    void FindTargetForRaid(SpawnInfo raid)
    {
        if (visited == null)
        {
            visited = new bool[World.inst.GridWidth * World.inst.GridHeight];
        }

        for (int i = 0; i < visited.Length; i++)
        {
            visited[i] = false;
        }

        scratchBuildings.Clear();

        Vector3 foot = raid.landing.CrewLanding;
        var queue = new ArrayExt<Cell>(1000);
        queue.Add(World.inst.GetCellData(foot));
        var neighborOffsets = new[]
        {
            new Vector3(1,0,0),
            new Vector3(-1,0,0),
            new Vector3(0,0,1),
            new Vector3(0,0,-1)
        };
        while (queue.Count > 0)
        {
            var cell = queue.data[queue.Count - 1];
            queue.RemoveAt(queue.Count - 1);
            for (int i = 0; i < 4; i++)
            {
                var nx = (int)(cell.x + neighborOffsets[i].x);
                var ny = (int)(cell.z + neighborOffsets[i].z);
                // idx is used only after the neighbour null check, so a missing neighbour never
                // indexes visited.
                var idx = ny * World.inst.GridWidth + nx;

                var neighbor = World.inst.GetCellData(nx, ny);


                if (neighbor == null)
                    continue;

                if (visited[idx])
                    continue;

                bool canWalkHere = neighbor.StructureGetCategoryHash() == castleblockHash || neighbor.StructureGetCategoryHash() == gateHash || (neighbor.OccupyingStructure.Count >= 2 && neighbor.OccupyingStructure[1].categoryHash == gateHash);

                if (!canWalkHere)
                {
                    queue.Add(neighbor);
                    if (neighbor.OccupyingStructure.Count > 0)
                    {
                        scratchBuildings.Add(neighbor.OccupyingStructure[0]);
                    }
                }
                // Blocking cells are marked visited as well, so each cell is considered only once
                // per fill.
                visited[idx] = true;

            }

        }

        if (scratchBuildings.Count > 0)
        {
            var building = scratchBuildings.RandomElement();
            raid.armyTarget = building.transform.position;
        }
        else
        {
            raid.armyTarget = Player.inst.keep.transform.position;
        }
    }

    private void Update()
    {
        // Raid timing follows the player's game speed, unlike the unscaled time DangerViewer uses.
        float delta = Time.deltaTime * Player.inst.timeScale;
        for (int i = 0; i < markedTargets.Count; i++)
        {
            if (markedTargets.data[i] == null || markedTargets.data[i].gameObject.activeSelf == false)
            {
                markedTargets.RemoveAt(i);
                // The index is stepped back after RemoveAt so the element shifted into this slot
                // is still checked.
                i--;
            }
        }

        // Pressing L picks a random rim cell, draws it, and runs the landing search, which draws a
        // red circle at each landing it finds.
        if (Input.GetKeyDown(KeyCode.L))
        {
            var c = World.inst.rimCells[UnityEngine.Random.Range(0, World.inst.rimCells.Length)];
            DebugEx.DrawCircle(c.Center, 0.4f, Color.yellow, new Vector3(0, 1, 0), new Vector3(1, 0, 0), 8, 3);

            var landings = GetLandings(c);

        }
        for (int i = 0; i < spawns.Count; i++)
        {
            SpawnInfo spawn = spawns[i];
            // A sunk boat ends its spawn immediately, whatever state the spawn is in.
            if (spawn.boat != null && spawn.boat.state == RaiderSpawn.RaidState.Sunk)
            {
                ReleaseSpawn(spawns[i]);
                spawns.RemoveAt(i);
                i--;
                continue;
            }

            // A spawn whose army has no groups is skipped for this frame.
            if (spawn.army != null && spawn.army.groups == null)
                continue;

            switch (spawn.state)
            {
                case SpawnInfo.RaidState.WaitingToSpawnBoat:
                    spawn.spawnDelay -= delta;
                    if (spawn.spawnDelay <= 0)
                    {
                        // Only the first spawn in the list resets the game speed to 1, so the
                        // raid's arrival plays at normal speed.
                        if (i == 0)
                            SpeedControlUI.inst.SetSpeed(1, true);

                        spawn.boat = Instantiate<RaiderSpawn>(spawnPrefab);
                        spawn.boat.SetupBoat(largeBoatPrefab);
                        // The boat starts 10 units outward from the start cell, up to 2 units off
                        // along this object's right and forward axes, and faces the grid centre.
                        Vector3 pos = spawn.startCell.Center + ((spawn.startCell.Center - World.inst.GridCenter()).normalized * (10));
                        pos += transform.right * UnityEngine.Random.value * 2 + transform.forward * UnityEngine.Random.value * 2;
                        spawn.boat.SetPosition(pos);
                        spawn.boat.SetRotation(Quaternion.LookRotation(World.inst.GridCenter() - spawn.startCell.Center));
                        if (spawn.ogre)
                        {
                            spawn.boat.AddOgre();
                        }
                        else
                        {
                            spawn.army = UnitSystem.inst.MakeArmy(spawns[i].startCell.Center, 1);
                            for (int j = 0; j < spawn.squadSize; j++)
                            {
                                UnitSystem.Unit unit = UnitSystem.inst.AddUnit(spawn.army, 1);
                                // Each raider starts one point below the life it was created with.
                                unit.life -= 1;
                                if (j == 0)
                                {
                                    unit.type = UnitSystem.Unit.Type.Torcher;
                                }
                                else
                                {
                                    // Random.Range with integer bounds excludes 3, so each of
                                    // Footman, Kidnapper and Torcher has a one-in-three chance.
                                    // The first unit is always a Torcher.
                                    int rand = UnityEngine.Random.Range(0, 3);
                                    unit.type = UnitSystem.Unit.Type.Footman;
                                    if (rand == 1)
                                    {
                                        unit.type = UnitSystem.Unit.Type.Kidnapper;
                                    }
                                    if(rand == 2)
                                    {
                                        unit.type = UnitSystem.Unit.Type.Torcher;
                                    }

                                }
                            }

                            // The army is locked while it rides the boat and unlocked when the
                            // boat lands.
                            UnitSystem.inst.LockArmy(spawn.army);
                            spawn.boat.PlaceArmyOnBoat(spawn.army);
                        }
                        spawn.boat.MoveCommand(spawns[i].landing);
                        spawn.state = SpawnInfo.RaidState.SailingToLanding;
                    }

                    break;
                case SpawnInfo.RaidState.SailingToLanding:
                    if (spawn.boat.MoveFinished())
                    {
                        if (spawn.army != null)
                        {
                            UnitSystem.inst.UnlockArmy(spawn.army);
                            FindTargetForRaid(spawn);

                            UnitSystem.inst.MoveCommand(spawn.army, spawn.armyTarget);
                            // If the first path fails, the army walks back to the crew landing and
                            // waits in ArmyWait before trying the target again.
                            if (UnitSystem.inst.MoveCommandStatus(spawn.army) == UnitSystem.MoveStatus.Failed)
                            {
                                UnitSystem.inst.MoveCommand(spawn.army, spawn.landing.CrewLanding);
                                spawn.state = SpawnInfo.RaidState.ArmyWait;
                                break;
                            }
                            spawn.state = SpawnInfo.RaidState.GoingToTarget;
                        }
                        else if (spawn.ogre)
                        {
                            spawn.state = SpawnInfo.RaidState.WaitingOnOgre;

                        }
                    }
                    else if (spawn.boat.MoveFailed() || World.BlocksFootPathForVikings(World.inst.GetCellData(spawn.boat.landing.BoatLanding)) || World.BlocksFootPathForVikings(World.inst.GetCellData(spawn.boat.landing.CrewLanding)))
                    {
                        spawn.state = SpawnInfo.RaidState.SailingToExit;
                        spawn.boat.MoveCommand(spawn.startCell.Center + ((spawn.startCell.Center - World.inst.GridCenter()).normalized * (10)));
                    }
                    break;
                case SpawnInfo.RaidState.ArmyWait:
                    var status = UnitSystem.inst.MoveCommandStatus(spawn.army);
                    // Once the walk back finishes or fails, the army is sent to the target again
                    // and moves to GoingToTarget whatever the outcome.
                    if (status == UnitSystem.MoveStatus.Failed || status == UnitSystem.MoveStatus.Complete)
                    {
                        UnitSystem.inst.MoveCommand(spawn.army, spawn.armyTarget);
                        spawn.state = SpawnInfo.RaidState.GoingToTarget;
                    }
                    break;
                case SpawnInfo.RaidState.GoingToTarget:
                    var status2 = UnitSystem.inst.MoveCommandStatus(spawn.army);
                    // The army turns back when it arrives, or when its path fails and no ogre is
                    // still working. While an ogre works, a failed path is retried each time
                    // pathTimer elapses.
                    if ((status2 == UnitSystem.MoveStatus.Failed && !OgresActive()) || status2 == UnitSystem.MoveStatus.Complete)
                    {
                        spawn.state = SpawnInfo.RaidState.ReturningToBoat;
                        UnitSystem.inst.MoveCommand(spawn.army, spawn.boat.activeShip.transform.position);
                    }
                    else if (status2 == UnitSystem.MoveStatus.Failed && OgresActive() && spawn.pathTimer.Update(delta))
                    {
                        UnitSystem.inst.MoveCommand(spawn.army, spawn.armyTarget);
                    }
                    break;
                case SpawnInfo.RaidState.ReturningToBoat:
                    var status3 = UnitSystem.inst.MoveCommandStatus(spawn.army);
                    // The army reboards only after its walk back completes; a failed walk leaves
                    // the spawn in this state.
                    if (status3 == UnitSystem.MoveStatus.Complete)
                    {
                        UnitSystem.inst.LockArmy(spawn.army);
                        spawn.boat.PlaceArmyOnBoat(spawn.army);                        
                        spawn.state = SpawnInfo.RaidState.SailingToExit;
                        SfxSystem.inst.PlayFromBank("VikingShipClose", spawn.boat.transform.position);
                        Vector3 exitPos = spawn.startCell.Center + ((spawn.startCell.Center - World.inst.GridCenter()).normalized * (10));
                        spawn.boat.MoveCommand(exitPos);
                    }
                    break;
                case SpawnInfo.RaidState.WaitingOnOgre:
                    if (spawn.boat.IsOgreDone())
                    {
                        spawn.boat.AttachOgre();
                        spawn.state = SpawnInfo.RaidState.SailingToExit;
                        SfxSystem.inst.PlayFromBank("VikingShipClose", spawn.boat.transform.position);
                        Vector3 exitPos = spawn.startCell.Center + ((spawn.startCell.Center - World.inst.GridCenter()).normalized * (10));
                        spawn.boat.MoveCommand(exitPos);
                    }
                    break;
                case SpawnInfo.RaidState.SailingToExit:
                    // Leaving the map counts against the player through SetDespairForVikings
                    // before the spawn is released. The index is stepped back because the entry is
                    // removed.
                    if (spawn.boat.MoveFinished())
                    {
                        Player.inst.SetDespairForVikings();
                        ReleaseSpawn(spawns[i]);
                        spawns.RemoveAt(i);
                        i--;

                    }
                    break;
            }
        }
    }

    public void OnNewYear()
    {
        // No raid is planned while one is already active, while the SafeYear bonus is active, or
        // on Peaceful difficulty.
        if (!IsRaidInProgress() && StreamerUI.inst.activeBonus != TwitchBonuses.SafeYear && Player.inst.difficulty != Player.Difficulty.Peaceful)
        {
            var yearsUntilRaid = SpawnDecider();
            // SpawnDecider may already have queued the raid, in which case it returns zero or
            // less; either way the keep warns about vikings when at most one year remains.
            if (yearsUntilRaid <= 1)
            {
                Player.inst.keep.AdviseVikings();
            }
        }        
    }

    /// <summary>
    /// Asks each boat for its closest raider and keeps the nearest of those answers. Returns null
    /// when no boat reports one.
    /// </summary>
    public GameObject ClosestRaider(Vector3 pos, bool ignoreOgres = false)
    {
        GameObject victim = null;
        float closestSpotted = float.PositiveInfinity;
        for (int i = 0; i < spawns.Count; i++)
        {
            if (spawns[i].boat != null)
            {
                var target = spawns[i].boat.ClosestRaider(pos, ignoreOgres);

                if (target == null)
                {
                    continue;
                }

                var targetDist = Vector3.Distance(target.transform.position, pos);

                if (targetDist < closestSpotted)
                {
                    closestSpotted = targetDist;
                    victim = target;
                }
            }
        }
        return victim;
    }

    /// <summary>
    /// A landing is a water cell with no substructure that does not block water paths and sits next
    /// to a land cell vikings can walk on that has building access. The neighbours at indices i-1
    /// and i+1 (wrapping, so i=0 checks 3 and 1) must be water, and so must the next cell beyond
    /// each in the same index direction. Finally a boat path from the start cell must exist. One
    /// water cell can yield a landing for each neighbour that qualifies.
    /// </summary>
    public static List<RaiderBoatLanding> GetLandings(Cell startCell)
    {
        var result = new List<RaiderBoatLanding>();
        // Without a keep there is nothing to raid, so the list comes back empty.
        if (Player.inst.keep == null)
        {
            return result;
        }

        var neighbors = new Cell[4];
        foreach (var cell in World.inst.GetCellsData())
        {
            if (cell.Type != ResourceType.Water)
                continue;

            if (cell.TopSubStructure != null)
                continue;

            if (World.BlocksWaterPath(cell))
                continue;

            World.inst.GetNeighborCells(cell, ref neighbors);
            for (int i = 0; i < neighbors.Length; i++)
            {
                var neighbor = neighbors[i];
                if (neighbor == null)
                    continue;

                if (World.BlocksFootPathForVikings(neighbor))
                    continue;

                int eastIdx = i - 1;
                if (eastIdx < 0)
                    eastIdx = 4 + eastIdx;
                int westIdx = (i + 1) % 4;
                var east = neighbors[eastIdx];
                var west = neighbors[westIdx];

                bool giveUp = true;
                var cornerEast = east;
                var cornerWest = west;
                // giveUp ends true only if both checks find water on both flanks. The first
                // non-water flank sets it false, and the candidate is skipped.
                for (int x = 0; x < 2; x++)
                {
                    if (east != null && east.Type == ResourceType.Water)
                    {
                        if (west != null && west.Type == ResourceType.Water)
                        {
                            east = World.inst.GetNeighborCells(east)[eastIdx];
                            west = World.inst.GetNeighborCells(west)[westIdx];
                        }
                        else
                        {
                            giveUp = false;
                        }
                    }
                    else
                    {
                        giveUp = false;
                    }
                }

                if (giveUp == false)
                    continue;
                if (neighbor.buildingAccess == false)
                    continue;

                World.inst.FindBoatPath(startCell, cell, ref scratchPath);

                if (scratchPath.Count > 0)
                {
                    result.Add(new RaiderBoatLanding(cell, neighbor, cornerEast, cornerWest));
                    DebugEx.DrawCircle(cell.Center, 0.4f, Color.red, new Vector3(0, 1, 0), new Vector3(1, 0, 0), 6, 3);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the number of years until the next raid, and queues the raid when it is due. For
    /// example, on Normal with 100 workers, lastSpawnYear 30 and the year 45, the 61–150 tier gives
    /// an interval of 14; 15 years have passed, so 2 armies of 7 are queued, and the method returns
    /// -1. Overrides skip the start-year wait and force a raid.
    /// </summary>
    public int SpawnDecider(int overrideArmies = -1, int overrideOgre = -1)
    {
        bool hard = Player.inst.difficulty == Player.Difficulty.Hard;
        int startYear = hard ? 25 : 40;
        if (Player.inst.CurrYear < startYear && overrideArmies == -1 && overrideOgre == -1)
            return startYear - Player.inst.CurrYear;

        int armies = 0;
        int squadSize = 5;
        int yearsSinceLastRaid = Player.inst.CurrYear - lastSpawnYear;
        int nextSpawnYear = 99999;
        int peopleCount = Player.inst.TotalWorkers();
        // With 45 or fewer workers, or 46–60 workers without more than 5 stone, nextSpawnYear
        // stays 99999 and no raid is queued.
        if (peopleCount > 45 && peopleCount <= 60 && Player.inst.Resources.Get(FreeResourceType.Stone) > 5)
        {
            nextSpawnYear = 12;
            armies = hard ? 2 : 1;
            squadSize = hard ? 9 : 6;
        }
        else if (peopleCount > 60 && peopleCount <= 150)
        {
            nextSpawnYear = hard ? 12 : 14;
            armies = hard ? 4 : 2;
            squadSize = hard ? 11 : 7;
        }
        else if (peopleCount > 150 && peopleCount <= 300)
        {
            nextSpawnYear = 18;
            armies = hard ? 9 : 5;
            squadSize = hard ? 14 : 9;
        }
        else if (peopleCount > 300 && peopleCount <= 500)
        {
            nextSpawnYear = 22;
            armies = hard ? 10 : 7;
            squadSize = hard ? 16 : 11;
        }
        else if (peopleCount > 500)
        {
            nextSpawnYear = hard ? 25 : 30;
            armies = hard ? 12 : 9;
            squadSize = 16;
        }

        if (overrideArmies >= 0)
            armies = overrideArmies;

        if (yearsSinceLastRaid >= nextSpawnYear || overrideArmies >= 0 || overrideOgre >= 0)
        {
            var artillerySpawnDelay = 0f;
            var startCell = World.inst.rimCells[UnityEngine.Random.Range(0, World.inst.rimCells.Length)];
            spawns.Clear();
            var landings = GetLandings(startCell);

            // Without landings nothing is queued and lastSpawnYear is left unchanged, so the raid
            // is tried again the next year. The returned 1000 keeps the keep from warning.
            if (landings.Count == 0)
            {
                Debug.LogError("船只没有靠岸点");
                return 1000;
            }

            var landingsInUse = new List<RaiderBoatLanding>();

            bool desiredOgre = false;
            // && binds tighter than ||, so the condition is more than 100 workers on Hard or more
            // than 150 otherwise; the roll then gives ogres 70% of the time.
            if (hard && peopleCount > 100 || (!hard && peopleCount > 150))
            {
                desiredOgre = UnityEngine.Random.Range(0f, 1f) > 0.3f;
            }

            if (spawnSiegeWeapons || overrideOgre > 0 || desiredOgre)
            {
                // For example, 350 workers gives (350-100)/100 = 2 ogres, or 3 on Hard after the
                // truncating 1.5 multiplier. Fewer than 200 workers still gives 1.
                int ogreCount = Mathf.Clamp((peopleCount - 100) / 100, 1, 8);
                if (hard) ogreCount = (int)(ogreCount * 1.5f);
                if (overrideOgre > 0) ogreCount = overrideOgre;
                for (int i = 0; i < ogreCount; i++)
                {
                    var landing = RemoveNearestLanding(landings, startCell.Center, landingsInUse);
                    if (landing != null)
                    {
                        SpawnInfo spawn = new SpawnInfo(startCell, landing);
                        spawn.spawnDelay = artillerySpawnDelay;
                        // Boats launch 3 seconds apart. Ogre boats take the first delays, and army
                        // boats continue the same sequence.
                        artillerySpawnDelay += 3;
                        spawn.ogre = true;
                        spawns.Add(spawn);
                    }
                }
            }
            for (; armies > 0; armies--)
            {
                var landing = RemoveNearestLanding(landings, startCell.Center, landingsInUse);
                // When the landings run out, this returns null and the boat is skipped, so a raid
                // can be smaller than planned.
                if (landing != null)
                {
                    SpawnInfo spawn = new SpawnInfo(startCell, landing);
                    spawn.spawnDelay = artillerySpawnDelay;
                    artillerySpawnDelay += 3;
                    spawn.squadSize = squadSize;
                    spawns.Add(spawn);
                }
            }

            lastSpawnYear = Player.inst.CurrYear;
        }
        return nextSpawnYear - yearsSinceLastRaid;
    }

    /// <summary>
    /// Picks the landing whose boat point is nearest to pos on the XZ plane, skipping any landing
    /// within 4 units (squared distance below 16) of a landing already in use. The pick is removed
    /// from landings and recorded as in use. Returns null when nothing qualifies.
    /// </summary>
    RaiderBoatLanding RemoveNearestLanding(List<RaiderBoatLanding> landings, Vector3 pos, List<RaiderBoatLanding> landingsInUse)
    {
        RaiderBoatLanding closest = null;
        var closestDist = float.MaxValue;
        for (var j = 0; j < landings.Count; j++)
        {
            bool tooClose = false;
            for (int i = 0; i < landingsInUse.Count; i++)
            {
                if ((landingsInUse[i].BoatLanding - landings[j].BoatLanding).sqrMagnitude < 16)
                {
                    tooClose = true;
                    break;
                }
            }
            if (tooClose) continue;
            var dist = Mathff.DistSqrdXZ(landings[j].BoatLanding, pos);
            if (dist < closestDist)
            {
                closestDist = dist;
                closest = landings[j];
            }
        }
        if (closest != null)
        {
            landings.Remove(closest);
            landingsInUse.Add(closest);
        }
        return closest;
    }
}
