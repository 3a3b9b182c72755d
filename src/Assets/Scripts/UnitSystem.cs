/*
 * Simulates and draws armies on the world grid. Each army is a general object plus blocks
 * ("groups") of up to sixteen pooled units. Every frame, Update advances generals, then groups
 * along their paths, then each allocated unit through its state machine, and LateUpdate turns unit
 * positions into instanced draw matrices. Mouse handlers change the selection and issue move
 * commands, which fill each group's path through UpdatePathing. The nested save class flattens
 * armies and units into serializable records and rebuilds them through MakeArmy and AddUnit. The
 * static inst is set in Start, and the nested save class and other systems reach the live instance
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assets;
using Assets.Code;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class UnitSystem : MonoBehaviour {
    /// <summary>
    /// Pack and Unpack are paired: Pack appends to the two lists without clearing them, so each
    /// instance should be packed once. Unpack must create armies before units, because each unit
    /// record finds its army by guid.
    /// </summary>
    [Serializable]
    public class UnitSystemSaveData : SaveClass<UnitSystem, UnitSystemSaveData> {
        /// <summary>
        /// One record per unit. armyId links it to an ArmySaveData.guid. Fields marked
        /// OptionalField let older serialized streams without them still load; a missing villagerId
        /// then reads as Guid.Empty.
        /// </summary>
        [Serializable]
        struct UnitSaveData {
            public SerializableVector3 position;
            public SerializableQuaternion quat;
            public Guid armyId;
            public int categoryNumber;
            public Unit.Type type;
            [OptionalField(VersionAdded=2)]
            public Guid villagerId;
            public float life;
            public Guid kidnapTargetGuid;
            public bool kidnapCompleted;
        }
        /// <summary>
        /// Flat list across all armies, written in army order, then group order, then unit order.
        /// </summary>
        List<UnitSystem.UnitSystemSaveData.UnitSaveData> units = new List<UnitSaveData>();
        List<ArmySaveData> armies = new List<ArmySaveData>();

        /// <summary>
        /// For each army, records the general's state and one move target, then one record per
        /// unit. The move target is the last waypoint of the first group's path, or that group's
        /// tile centre when the path is empty. Every army needs at least one group, because data[0]
        /// is read unconditionally.
        /// </summary>
        public override UnitSystemSaveData Pack(UnitSystem d) {
            for (int j = 0; j < d.armies.Count; j++) {
                ArmySaveData army = new ArmySaveData();
                army.teamId = d.armies[j].teamId;
                army.fwd = d.armies[j].fwd;
                army.right = d.armies[j].right;
                army.generalPos = d.armies[j].general.position;
                army.generalLife = d.armies[j].generalLife;
                army.generalName = d.armies[j].generalName;
                army.generalAngle = d.armies[j].generalAngle;
                army.guid = d.armies[j].guid;
                army.locked = d.armies[j].locked;

                // The first group's path end stands for the whole army's destination; Unpack
                // replays a single move to it.
                UnitGroup g = d.armies[j].groups.data[0];
                army.moveTarget = g.path.Count > 0 ? g.path[g.path.Count - 1] : g.tilePos;

                this.armies.Add(army);

                for (int i = 0; i < d.armies[j].groups.Count; i++) {
                    UnitGroup group = d.armies[j].groups.data[i];
                    for (int k = 0; k < group.units.Count; k++) {
                        Unit unit = group.units.data[k];
                        UnitSaveData data = new UnitSaveData();
                        data.position = unit.pos;
                        data.quat = unit.rot;
                        data.life = unit.life;
                        data.kidnapCompleted = unit.kidnapCompleted;
                        if (unit.kidnapTarget != null)
                            data.kidnapTargetGuid = unit.kidnapTarget.guid;
                        else
                            data.kidnapTargetGuid = Guid.Empty;

                        data.type = unit.type;
                        data.categoryNumber = unit.categoryIdx;
                        // this.armies[j] is the entry appended for army j only when the list
                        // started empty, which is why Pack expects a fresh instance.
                        data.armyId = this.armies[j].guid;
                        // villagerId carries the unit's guid; Unpack uses it to find a worker to
                        // rebind.
                        data.villagerId = unit.guid;
                        this.units.Add(data);
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// Runs in three passes: create every army, add every unit to the army found by guid, then
        /// reissue each army's move. The last pass pairs d.armies[j] with this.armies[j] by index,
        /// so it lines up only when d had no armies before unpacking.
        /// </summary>
        public override UnitSystem Unpack(UnitSystem d) {
            for (int j = 0; j < this.armies.Count; j++) {
                ArmySaveData arm = this.armies[j];

                // MakeArmy also creates one group, issues a move to the general's position, and
                // assigns a fresh name and guid; the lines below overwrite those.
                Army a = UnitSystem.inst.MakeArmy(arm.generalPos, arm.teamId);
                a.generalLife = arm.generalLife;
                a.generalAngle = arm.generalAngle;
                a.generalName = arm.generalName;
                // A name missing from an older stream comes back null or empty, so a new hero name
                // is drawn instead.
                if (string.IsNullOrEmpty(a.generalName)) {
                    a.generalName = Assets.NameList.GetHeroName();
                }

                a.fwd = arm.fwd;
                a.right = arm.right;
                // The guid must be restored here, before the unit pass, because FindArmyByGuid
                // matches on it.
                a.guid = arm.guid;
                a.locked = arm.locked;
            }
            for (int j = 0; j < this.units.Count; j++) {
                UnitSaveData save = this.units[j];

                // AddUnit fills the first group with fewer than sixteen units, so units are
                // repacked in save order; per-unit group membership is not stored. AddUnit also
                // sets life from the pool and team, which the saved life overwrites next.
                Unit unit = UnitSystem.inst.AddUnit(UnitSystem.inst.FindArmyByGuid(save.armyId), save.categoryNumber);
                unit.type = save.type;
                unit.life = save.life;
                unit.kidnapCompleted = save.kidnapCompleted;
                unit.pos = save.position;
                unit.rot = save.quat;
                unit.kidnapTarget = Player.inst.GetWorker(save.kidnapTargetGuid);
                // A unit bound to a villager that no longer exists gets life 0. Update then
                // switches it to Dying on the next frame, and it is released.
                if (save.villagerId != Guid.Empty) {
                    Villager worker = Player.inst.GetWorker(save.villagerId);
                    if (worker != null) {
                        worker.ArmyUnit = unit;
                    } else {
                        unit.life = 0;
                    }
                }
                // A unit that had a kidnap target keeps that villager paralyzed, as it was before
                // saving.
                if (unit.kidnapTarget) {
                    unit.kidnapTarget.paralyzed = true;
                }
            }
            // Moves are replayed only after all units exist, because UpdatePathing defragments
            // groups and paths every group.
            for (int j = 0; j < d.armies.Count; j++) {
                ArmySaveData arm = this.armies[j];
                UnitSystem.inst.MoveCommand(d.armies[j], arm.moveTarget);
            }
            return d;
        }
    }

    /// <summary>
    /// One army is a general transform plus a list of unit groups. As an IProjectileHitable, only
    /// the general can be hit, and damage lowers generalLife.
    /// </summary>
    public class Army : IProjectileHitable {
        public enum GeneralStatus {
            Idle,
            Following,
            AttackingUnit,
            AttackingGeneral,
            Dying,
        }

        /// <summary>
        /// Team 0 is the player's side: it gets selectors, banner material, unit healing, monster
        /// targeting and mouse selection. Team 1 moves slower and starts with less general life.
        /// MakeArmy also uses teamId as an index into unitCategories.
        /// </summary>
        internal int teamId;
        /// <summary>
        /// data[0] is the leading group. Facing, general movement, targeting and saving all read
        /// it, so an army must keep at least one group while alive.
        /// </summary>
        internal ArrayExt<UnitGroup> groups = new ArrayExt<UnitGroup>(20);
        internal Transform general;
        /// <summary>
        /// Phase in [0,1] into the walk-bounce curve; wraps to 0 past 1.
        /// </summary>
        internal float generalTotalTime;
        /// <summary>
        /// Yaw in degrees, eased toward the travel direction by RotateGeneralToFaceDir.
        /// </summary>
        internal float generalAngle;
        /// <summary>
        /// Starts at 50 for team 0 and 25 otherwise. At or below zero, UpdateGeneral switches to
        /// Dying, and the army is released two seconds later.
        /// </summary>
        internal float generalLife;

        internal string generalName;
        internal GeneralStatus generalStatus = GeneralStatus.Following;
        /// <summary>
        /// Seconds since the status last changed; SetStatus resets it only on a real change.
        /// </summary>
        internal float stateTime;
        /// <summary>
        /// Swing progress in the general's attack cycle; a hit lands when it passes 1.
        /// </summary>
        internal float generalAttackTime;

        /// <summary>
        /// Enemy unit the general is fighting. It is dropped when that unit's life is gone or it is
        /// more than 0.72 (sqrt of 0.5184) from the first group's tile.
        /// </summary>
        internal Unit generalTargetUnit;

        internal Army generalTargetArmy;

        /// <summary>
        /// World units per second for group centres and the general, and the scale on unit
        /// acceleration; MakeArmy sets 0.75 for team 1.
        /// </summary>
        internal float speed = 1.25f;

        /// <summary>
        /// Formation axes used by GetPositionsForGroups. SetArmyFacing derives them from the first
        /// group's tile and the move target.
        /// </summary>
        internal Vector3 fwd;

        internal Vector3 right;

        /// <summary>
        /// While set, groups neither move nor retarget, unit movement and states freeze, and the
        /// general is idle unless already Dying.
        /// </summary>
        internal bool locked;

        /// <summary>
        /// Multiplier on group and general movement time. UpdateGroup sets it to 1 each frame while
        /// a path is active, or to 0 when a team 1 leading group is within one unit of its target
        /// group.
        /// </summary>
        internal float speedMod;


        /// <summary>
        /// Collision radius projectiles use for the general.
        /// </summary>
        float IProjectileHitable.GetRadius() {
            return 0.5f;
        }

        /// <summary>
        /// Falls back to the origin after the general object has been destroyed.
        /// </summary>
        Vector3 IProjectileHitable.GetPosition() {
            return this.general != null ? this.general.position : Vector3.zero;
        }

        /// <summary>
        /// The general is aimed at as stationary, so predicted position equals current position.
        /// </summary>
        Vector3 IProjectileHitable.GetVelocity() {
            return Vector3.zero;
        }

        Vector3 IProjectileHitable.GetPredictedPosition(float time) {
            return this.general != null ? this.general.position : Vector3.zero;
        }

        void IProjectileHitable.TakeProjectileDamage(float dmg, Vector3 incomingVel) {
            this.generalLife -= dmg;
        }

        /// <summary>
        /// Position means moving to moveTargetPos. Army means following moveTargetArmy's first
        /// group, re-read at every repath.
        /// </summary>
        internal MoveTargetType moveTargetType;
        internal Vector3 moveTargetPos;
        internal UnitSystem.Army moveTargetArmy;
        internal System.Guid guid = System.Guid.NewGuid();
        /// <summary>
        /// While the general is Following, UpdateGeneral repaths whenever this 0.5-second timer's
        /// Update reports true, so Army-type targets are tracked as they move.
        /// </summary>
        internal Timer moveTimer = new Timer(0.5f);

    }

    /// <summary>
    /// Per-group progress of the last move: NotComplete while walking, Complete after the last
    /// waypoint, Failed when the path search returned no cells.
    /// </summary>
    public enum MoveStatus {
        NotComplete,
        Complete,
        Failed
    }
    public enum MoveTargetType {
        Position,
        Army
    }
    /// <summary>
    /// How a left click changes the selection; see TryHandleLeftMouseUp.
    /// </summary>
    enum SelectMode {
        Exclusive,
        Add,
        Toggle
    }
    /// <summary>
    /// One record per army. moveTarget is the first group's final waypoint, and Unpack replays it
    /// as a position move.
    /// </summary>
    [Serializable]
    struct ArmySaveData {
        public int teamId;
        public SerializableVector3 generalPos;
        public SerializableVector3 fwd;
        public SerializableVector3 right;
        public float generalLife;
        public float generalAngle;
        [OptionalField(VersionAdded = 2)]
        public string generalName;
        public Guid guid;
        public bool locked;
        public SerializableVector3 moveTarget;
    }

    /// <summary>
    /// Pooled soldier. inUse marks a pool slot as taken, and group is non-null only while the unit
    /// belongs to an army; Update skips units without a group. Only x and z of pos are integrated,
    /// and y is set from the bounce.
    /// </summary>
    public class Unit : IProjectileHitable {
        public enum Status {
            Following,
            Attacking,
            Dying,
            Kidnapping,
            AttackingGeneral,
            Burning,
            AttackingOgre
        }

        /// <summary>
        /// Kidnappers try to abduct nearby villagers while following. Torchers try to burn a nearby
        /// building and become Footman once they pick one.
        /// </summary>
        public enum Type {
            Footman,
            Kidnapper,
            Torcher
        }
        /// <summary>
        /// Local swing rotation, composed with rot for the weapon matrix in LateUpdate.
        /// </summary>
        public Quaternion weaponRot;
        public Quaternion rot;
        public Vector3 pos;
        /// <summary>
        /// Formation slot inside the group's current cell, with small random jitter.
        /// </summary>
        public Vector3 targetPos;
        public Vector3 velocity;
        public Type type;
        public Status status;
        /// <summary>
        /// Countdown that must reach zero before a following unit moves or an attacking unit
        /// advances its swing; attack states reset it after each swing.
        /// </summary>
        public float reactTime;
        public float totalTime;
        public UnitGroup group;
        public Unit attackTarget;
        public float stateTime;
        /// <summary>
        /// Reset sets 5, and team 1 units then get 2. Each point is one sword hit from a unit or
        /// part of a general's 3-damage blow.
        /// </summary>
        public float life;
        public bool inUse;
        /// <summary>
        /// Index of the pool the unit came from; saved so Unpack draws it from the same pool.
        /// </summary>
        public int categoryIdx;
        public Villager kidnapTarget;
        /// <summary>
        /// Set once the villager is abducted. The villager is then carried, and on release it is
        /// destroyed if the unit is alive or returned if the unit died.
        /// </summary>
        public bool kidnapCompleted;
        public Building burnTarget;
        /// <summary>
        /// Guid.Empty unless set elsewhere. Pack writes it as villagerId, and Unpack binds a worker
        /// only when it is non-empty.
        /// </summary>
        public Guid guid = Guid.Empty;

        public float GetRadius() {
            return 0.3f;
        }

        public Vector3 GetPosition() {
            return pos;
        }

        public Vector3 GetVelocity() {
            return velocity;
        }

        /// <summary>
        /// Linear extrapolation; for example pos (1,0,1), velocity (2,0,0) and time 0.5 give
        /// (2,0,1).
        /// </summary>
        public Vector3 GetPredictedPosition(float time) {
            return pos + velocity * time;
        }

        public void TakeProjectileDamage(float dmg, Vector3 incomingVel) {
            life -= dmg;
        }
    }

    /// <summary>
    /// A unit pool with its own mesh and material. The three arrays have 1023 slots, which matches
    /// the per-call instance limit of Graphics.DrawMeshInstanced. Slot i of matrices and weapons
    /// always belongs to units[i].
    /// </summary>
    [Serializable]
    public class UnitCategory {
        /// <summary>
        /// Weapon offset in the unit's local space, rotated by the unit's rot each LateUpdate.
        /// </summary>
        public Vector3 weaponLocalOffset;
        public Mesh mesh;
        public Mesh weaponMesh;
        public Material mat;
        internal Unit[] units = new Unit[1023];
        internal Matrix4x4[] matrices = new Matrix4x4[1023];
        internal Matrix4x4[] weapons = new Matrix4x4[1023];
        /// <summary>
        /// MakeArmy reads this from unitCategories[teamId], so categories 0 and 1 also provide the
        /// general prefabs for teams 0 and 1.
        /// </summary>
        public Transform generalPrefab;
    }

    /// <summary>
    /// A block of up to sixteen units that occupies one grid cell. Its centre, generalPos, walks
    /// along path, and its units steer toward slots in the current waypoint's cell.
    /// </summary>
    public class UnitGroup {
        internal Army army;
        /// <summary>
        /// Moving group centre. Units are placed here when added, and it is where
        /// UpdateUnitFollowPos aims once the path is finished.
        /// </summary>
        internal Vector3 generalPos;
        internal int teamId;
        internal ArrayExt<Unit> units = new ArrayExt<Unit>(10);
        /// <summary>
        /// Centre of the cell under generalPos, refreshed in each unlocked UpdateGroup and used for
        /// all range checks.
        /// </summary>
        internal Vector3 tilePos;
        internal Selector selector;
        /// <summary>
        /// Nearest enemy group within range, recomputed from scratch in each unlocked UpdateGroup.
        /// </summary>
        internal UnitGroup targetGroup;
        internal List<Vector3> path = new List<Vector3>();
        /// <summary>
        /// Index of the next waypoint. It reaching path.Count means the move finished.
        /// </summary>
        internal int pathIdx;
        /// <summary>
        /// Rebuilt every frame by Update's Populate calls; kidnappers and torchers take entries out
        /// of these lists as they claim them.
        /// </summary>
        internal ArrayExt<Villager> nearbyVillagers = new ArrayExt<Villager>(50);
        internal ArrayExt<Building> nearbyBuildings = new ArrayExt<Building>(9);
        internal ArrayExt<UnitGroup> neighborGroups = new ArrayExt<UnitGroup>(20);
        /// <summary>
        /// Nearest living siege monster within range; searched only for team 0 groups.
        /// </summary>
        internal SiegeMonster closestMonster;

        internal MoveStatus moveStatus = MoveStatus.Complete;
        /// <summary>
        /// Compared squared: 1.5 gives 2.25 against squared XZ distances.
        /// </summary>
        internal float range = 1.5f;
    }

    /// <summary>
    /// Groups hold a 4 x 4 grid of slots, so sixteen units per group.
    /// </summary>
    const int unitsPerTileDim = 4;
    public GameObject torchPrefab;
    internal static UnitSystem inst;
    public GameObject destClickMarker;
    public Transform selectorPrefab;
    SelectMode selectMode;
    float pathMarkerTime;
    Vector3 rightMouseDown;
    /// <summary>
    /// Start fills slot i*4+j with (i/4, 0, j/4). Slot 6, for example, is i=1, j=2, giving (0.25,
    /// 0, 0.5) inside the cell.
    /// </summary>
    Vector3[] tilePosOffsets = new Vector3[unitsPerTileDim*unitsPerTileDim];
    List<Army> armies = new List<Army>();
    public List<UnitCategory> unitCategories = new List<UnitCategory>();
    /// <summary>
    /// Reused output list for GetPositionsForGroups, to avoid allocating on every repath.
    /// </summary>
    List<Vector3> scratchPos = new List<Vector3>();
    /// <summary>
    /// Every group of every army, in the order Update processes them. Creation and release must
    /// keep it in step with each army's groups.
    /// </summary>
    ArrayExt<UnitGroup> groups = new ArrayExt<UnitGroup>(10);
    /// <summary>
    /// Compared with cell category hashes, so paths over water keep units from sinking.
    /// string.GetHashCode is stable within one run.
    /// </summary>
    int pathHash = "path".GetHashCode();
    internal List<Army> selection = new List<Army>();
    /// <summary>
    /// Velocity gained per second toward a unit's target, scaled by army speed.
    /// </summary>
    public float accel = 10;
    /// <summary>
    /// Fraction of velocity times dt removed each frame.
    /// </summary>
    public float drag = 1;
    public float dragInteg = 0.1f;
    /// <summary>
    /// Strength of the push between overlapping units in ApplySoftRepel.
    /// </summary>
    public float separationForce = 10;
    /// <summary>
    /// Seconds the path markers stay at full size after a right-click before shrinking.
    /// </summary>
    public float pathMarkerFullScaleTime = 0.5f;

    public float generalBounceSpeed = 5;
    public float generalBounceMagnitude = 0.03f;

    public float attackLungeScaleGeneral = 0.25f;
    /// <summary>
    /// Maps swing progress 0..1 to a blend between weapon angles 45 and -135 degrees.
    /// </summary>
    public AnimationCurve attackCurve;
    public AnimationCurve generalAttackLungeHeight;

    /// <summary>
    /// Resets the fields a pooled unit needs to start fresh; position, group, type, guid and inUse
    /// are left to the caller. A random bounce phase keeps units from bobbing in step.
    /// </summary>
    void ResetUnit(Unit unit) {
        unit.rot = Quaternion.identity;
        unit.weaponRot = Quaternion.identity;
        unit.totalTime = Random.Range(0f, 1f);
        unit.life = 5;
        unit.status = Unit.Status.Following;
        unit.kidnapCompleted = false;
        unit.kidnapTarget = null;
    }

    /// <summary>
    /// Sums each unit's life clamped to 0..5 and truncated, plus the general's life clamped to
    /// 0..50. For example, units at 5, 2.7 and -1 with a general at 60 give health 5+2+0+50 = 57
    /// and max 15+50 = 65.
    /// </summary>
    internal void CalculateMinMaxHealth(Army army, ref int armyHealth, ref int armyHealthMax) {
        armyHealth = 0;
        armyHealthMax = 0;
        for (int j = 0; j < army.groups.Count; j++) {
            for (int i = 0; i < army.groups.data[j].units.Count; i++) {
                armyHealth += (int)Mathff.Clamp(army.groups.data[j].units.data[i].life, 0, 5);
                armyHealthMax += 5;
            }
        }

        armyHealth += (int)Mathff.Clamp(army.generalLife, 0, 50f);
        armyHealthMax += 50;
    }

    /// <summary>
    /// Sets the singleton, then builds slot offsets and fills every pool slot with a fresh,
    /// unallocated unit. Code that reads UnitSystem.inst before this runs sees null.
    /// </summary>
    void Start() {
        inst = this;
        for (int i = 0; i < unitsPerTileDim; i++) {
            for (int j = 0; j < unitsPerTileDim; j++) {
                tilePosOffsets[i * unitsPerTileDim + j] =
                    new Vector3((i / (float)unitsPerTileDim), 0, j / (float)unitsPerTileDim);
            }
        }
        for (int k = 0; k < unitCategories.Count; k++) {
            for (int j = 0; j < unitCategories[k].units.Length; j++) {
                unitCategories[k].units[j] = new Unit();
                unitCategories[k].units[j].pos = new Vector3(Random.Range(5f, 15f), 0, Random.Range(5f, 15f));
                ResetUnit(unitCategories[k].units[j]);
            }
        }
        // The click marker is turned 45 degrees, as group selectors are, and shrunk to a half-unit
        // box.
        destClickMarker.transform.Rotate(0, 45, 0);
        destClickMarker.GetComponent<Selector>().SetTargetWorldBounds(Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f));
    }

    /// <summary>
    /// Creates an army with one group and a settled move to its own position. AddGroup must come
    /// first, because MoveCommand reads groups.data[0]. The army joins the update list only after
    /// that move is issued.
    /// </summary>
    public Army MakeArmy(Vector3 pos, int teamId) {
        Army newArmy = new Army();
        newArmy.generalName = Assets.NameList.GetHeroName();
        newArmy.teamId = teamId;
        if (newArmy.teamId == 1) {
            newArmy.speed = 0.75f;
        }
        // The teamId indexes unitCategories, so each team in use needs a category at that index.
        newArmy.general = GameObject.Instantiate(unitCategories[newArmy.teamId].generalPrefab);
        if (newArmy.teamId == 0) {
            // Player generals' banner cloths take the player's banner material.
            foreach (var cloth in Util.ComponentsInNodeAndAllDescendants<Cloth>(newArmy.general.gameObject)) {
                cloth.GetComponent<SkinnedMeshRenderer>().material = Player.inst.GetBannerMaterial();
            }
        }
        newArmy.general.position = pos;
        // Player generals start at 50 life, others at 25; CalculateMinMaxHealth treats 50 as the
        // maximum.
        newArmy.generalLife = teamId == 0 ? 50 : 25;
        newArmy.fwd = new Vector3(0, 0, 1);
        newArmy.right = new Vector3(1, 0, 0);
        AddGroup(newArmy, pos);
        MoveCommand(newArmy, pos);
        armies.Add(newArmy);
        return newArmy;
    }

    /// <summary>
    /// Finds the nearest hittable object of the given team by squared XZ distance, skipping dying
    /// armies. An army's general is considered only when none of its units beat the best distance
    /// so far, so an army with units is usually hit through them. Returns null if no army of that
    /// team exists.
    /// </summary>
    internal IProjectileHitable GetClosestDamageable(Vector3 pos, int teamId) {
        IProjectileHitable closestHitable = null;
        float closestDist = float.MaxValue;
        for (int j = 0; j < armies.Count; j++) {
            if (armies[j].teamId != teamId)
                continue;
            if (armies[j].generalStatus == Army.GeneralStatus.Dying)
                continue;

            bool groupCloser = false;
            for (int h = 0, hn = armies[j].groups.Count; h < hn; h++) {
                UnitGroup group = armies[j].groups.data[h];
                for (int i = 0, n = group.units.Count; i < n; i++) {
                    float sqrDist = group.units.data[i].pos.DistSqrdXZ(pos);
                    if (sqrDist < closestDist) {
                        closestDist = sqrDist;
                        closestHitable = group.units.data[i];
                        groupCloser = true;
                    }
                }
            }
            if (!groupCloser) {
                float sqrDist = armies[j].general.position.DistSqrdXZ(pos);
                if (sqrDist < closestDist) {
                    closestDist = sqrDist;
                    closestHitable = armies[j];
                }
            }
        }

        return closestHitable;
    }

    /// <summary>
    /// Returns all of the army's units to their pools, drops its groups from the global list, and
    /// destroys the general. Setting groups to null marks the army as gone; Update's marker loop
    /// checks for that. Callers iterating armies must adjust their index, as Update does with j--.
    /// </summary>
    public void ReleaseArmy(Army army) {
        if (army.groups != null) {
            for (int j = 0; j < army.groups.Count; j++) {
                ReleaseGroup(army.groups.data[j]);
                groups.Remove(army.groups.data[j]);
            }
            army.groups.Clear();
            army.groups = null;
        }
        if (army.general) {
            GameObject.Destroy(army.general.gameObject);
            army.general = null;
        }
        army.generalTargetUnit = null;
        selection.Remove(army);
        armies.Remove(army);
    }

    /// <summary>
    /// Returns each unit to its pool and destroys the selector. Removing the group from the lists
    /// is the caller's job.
    /// </summary>
    void ReleaseGroup(UnitGroup group) {
        // The i--, i++ step leaves i at 0. Each pass releases whatever unit is now first, relying
        // on ReleaseUnit to remove it from group.units.
        for (int i = 0; i < group.units.Count; i--, i++) {
            ReleaseUnit(group.units.data[i]);
        }
        if (group.selector) {
            GameObject.Destroy(group.selector.gameObject);
        }

        group.targetGroup = null;
        group.army = null;
        group.nearbyBuildings.Clear();
        group.nearbyVillagers.Clear();
        group.neighborGroups.Clear();
        group.units.Clear();
    }

    /// <summary>
    /// Creates a group centred at pos and registers it in both the global list and the army's list.
    /// Player groups get a selection ring turned 45 degrees.
    /// </summary>
    UnitGroup AddGroup(Army army, Vector3 pos) {
        UnitGroup group = new UnitGroup();
        group.generalPos = pos;
        if (army.teamId == 0) {
            group.selector = GameObject.Instantiate<Transform>(selectorPrefab).GetComponent<Selector>();
            group.selector.transform.Rotate(0, 45, 0);
            group.selector.SetTargetWorldBounds(group.generalPos, new Vector3(1, 1, 1));
        }
        group.teamId = army.teamId;
        group.army = army;
        groups.Add(group);
        army.groups.Add(group);
        return group;
    }

    /// <summary>
    /// Places the new unit in the first group with a free slot, creating a group otherwise. The
    /// army must already have a group, because a new group is offset from group 0. For example,
    /// with two full groups the third is centred at groups[0].generalPos + (2,0,0).
    /// </summary>
    public Unit AddUnit(Army army, int category) {
        UnitGroup group = null;
        for (int i = 0; i < army.groups.Count; i++) {
            if (army.groups.data[i].units.Count < unitsPerTileDim * unitsPerTileDim) {
                group = army.groups.data[i];
                break;
            }
        }
        if (group == null) {
            group = AddGroup(army, army.groups.data[0].generalPos + new Vector3(army.groups.Count, 0, 0));
        }
        if (group != null) {
            Unit unit = GetUnitFromCategory(category);
            AddUnit(unit, group);
            // Team 1 units start with 2 life instead of 5.
            if (army.teamId == 1)
                unit.life = 2;
            unit.categoryIdx = category;
            return unit;
        }
        return null;
    }

    /// <summary>
    /// Linear scan for the first free slot; marks it taken and resets it. Returns null once all
    /// 1023 slots are in use.
    /// </summary>
    public Unit GetUnitFromCategory(int catIdx) {
        UnitCategory cat = unitCategories[catIdx];
        for (int j = 0; j < cat.units.Length; j++) {
            if (!cat.units[j].inUse) {
                cat.units[j].inUse = true;
                ResetUnit(cat.units[j]);
                return cat.units[j];
            }
        }
        return null;
    }

    public int ArmyCount() {
        return armies.Count;
    }

    public Army GetAmry(int idx) {
        return armies[idx];
    }


    internal void LockArmy(Army army) {
        army.locked = true;
    }
    /// <summary>
    /// Reissues a move to the leading group's current centre, so groups repath from where they
    /// stood while locked.
    /// </summary>
    internal void UnlockArmy(Army army) {
        army.locked = false;
        MoveCommand(army, army.groups.data[0].generalPos);
    }

    internal bool IsLocked(Army army) {
        return army.locked;
    }
    /// <summary>
    /// By default, snaps the unit and its target to the group centre. DefragGroups passes true so
    /// units moved between groups keep their place.
    /// </summary>
    void AddUnit(Unit unit, UnitGroup group, bool keepWorldPos = false) {
        unit.group = group;
        if (!keepWorldPos) {
            unit.pos = unit.targetPos = group.generalPos;
        }
        group.units.Add(unit);
    }
    void RemoveUnit(Unit unit, UnitGroup group) {
        unit.group = null;
        group.units.Remove(unit);
    }
    /// <summary>
    /// Frees the pool slot and detaches the unit. A completed kidnap ends with the villager
    /// destroyed if the unit still lives, or returned if it died; in every case with a kidnap
    /// target, the target's raid mark is cleared.
    /// </summary>
    void ReleaseUnit(Unit unit) {
        Army army = unit.group.army;
        unit.group.units.Remove(unit);
        unit.group = null;
        unit.inUse = false;

        if (unit.kidnapTarget) {
            if (unit.kidnapCompleted) {
                if (unit.life > 0) {
                    Player.inst.DestroyPerson(unit.kidnapTarget);
                } else {
                    Player.inst.ReturnPerson(unit.kidnapTarget);
                }
                
            }
            RaiderSystem.inst.RemoveMark(unit.kidnapTarget.gameObject);
        }
        unit.kidnapTarget = null;
    }

    /// <summary>
    /// Recomputes one unit's formation slot from its index in the group: the current waypoint's
    /// cell position, or the group centre once the path is done, plus the slot offset and up to 0.1
    /// of jitter. The unit is turned to face the new target.
    /// </summary>
    void UpdateUnitFollowPos(Unit unit) {
        Vector3 gPos = unit.group.generalPos;
        if (unit.group.pathIdx < unit.group.path.Count && unit.group.path.Count > 0) {
            gPos = unit.group.path[unit.group.pathIdx];
        }
        Vector3 groupTilePos = World.inst.GetCellData(gPos).Position;

        for (int i = 0, n = unit.group.units.Count; i < n; i++) {
            if (unit.group.units.data[i] == unit) {
                unit.targetPos = groupTilePos + tilePosOffsets[i % (unitsPerTileDim * unitsPerTileDim)]
                    + new Vector3(Random.Range(-0.1f, 0.1f), 0, Random.Range(-0.1f, 0.1f));
                Vector3 dir = unit.targetPos - unit.pos;
                // The negated atan2 gives the Y-axis angle in radians for Mathff.SetRotationY.
                float angle = -Mathf.Atan2(dir.z, dir.x);
                Mathff.SetRotationY(ref unit.rot, angle);
                break;
            }
        }
    }
    /// <summary>
    /// Same slot assignment as UpdateUnitFollowPos, for every unit in the group, against the
    /// current waypoint.
    /// </summary>
    void UpdateUnitsTargetPos(UnitGroup group) {
        if (group.pathIdx >= group.path.Count && group.path.Count > 0) {
            return;
        }
        Vector3 gPos = group.path[group.pathIdx];
        Vector3 groupTilePos = World.inst.GetCellData(gPos).Position;

        for (int i = 0, n = group.units.Count; i < n; i++) {
            Unit unit = group.units.data[i];
            unit.targetPos = groupTilePos + tilePosOffsets[i % (unitsPerTileDim * unitsPerTileDim)]
                + new Vector3(Random.Range(-0.1f, 0.1f), 0, Random.Range(-0.1f, 0.1f));
            Vector3 dir = unit.targetPos - unit.pos;
            float angle = -Mathf.Atan2(dir.z, dir.x);
            Mathff.SetRotationY(ref unit.rot, angle);
        }
    }

    /// <summary>
    /// Fills positions with one cell centre per group, at most count entries. If pos is off the
    /// grid, every entry is pos itself. Otherwise it steps sideways from the last accepted cell,
    /// flipping direction each try and growing the step, until it reaches a cell that doesn't block
    /// viking foot paths and holds no structure other than a path. It starts a new row one step
    /// further along fwd after six sideways steps or two blocked ones.
    /// </summary>
    void GetPositionsForGroups(Army army, Vector3 pos, int count, ref List<Vector3> positions) {
        positions.Clear();
        var cellData = World.inst.GetCellData(pos);
        if (cellData == null) {
            for (int i = 0; i < count; i++) {
                positions.Add(pos);
            }
            return;
        }
        Vector3 fwd = army.fwd;
        Vector3 right = army.right;
        float xScale = 1;
        float rowIdx = 0;
        float xPosOffset = 0;
        // Once a blocked cell is hit, direction stops flipping and steps shrink to one cell in the
        // current direction.
        int blockedCount = 0;
        // Not reset between groups. With no obstacles, groups land at x0, x0-1, x0+1, x0-2, x0+2,
        // and the sixth starts a new row along fwd.
        int xIters = 0;
        for (int i = 0; i < army.groups.Count; i++) {
            // Caps the search per group; after 100 tries the current cell is taken even if
            // unsuitable.
            int triesLeft = 100;
            do {
                cellData = World.inst.GetCellDataClamped(cellData.Center + right * xPosOffset * xScale);
                if (blockedCount <= 0) {
                    xScale *= -1;
                }


                if (blockedCount > 0) {
                    xPosOffset = 0;
                }
                xIters++;

                xPosOffset++;
                if (xIters >= 6 || blockedCount >= 2) {
                    xPosOffset = 1;
                    rowIdx++;
                    cellData = World.inst.GetCellData(pos + fwd * rowIdx);
                    blockedCount = 0;
                    xIters = 0;
                }
                triesLeft--;
                if (triesLeft <= 0)
                    break;
                if (World.BlocksFootPathForVikings(cellData)) {
                    blockedCount++;
                }
            } while (World.BlocksFootPathForVikings(cellData) || (cellData.OccupyingStructure.Count > 0 && !cellData.StructureCompareCategory("path")));

            positions.Add(cellData.Center);
            if (positions.Count == count) {
                break;
            }
        }
    }

    /// <summary>
    /// Reports the leading group's status, or Failed for an army without groups.
    /// </summary>
    public MoveStatus MoveCommandStatus(Army army) {
        var arr = army.groups;
        if (arr.Count > 0) {
            return arr.data[0].moveStatus;
        }
        else return MoveStatus.Failed;
    }
    /// <summary>
    /// Computes a fresh path for every group toward its formation slot around the move target. A
    /// followed army that is dying turns the order into a position move to its general, which
    /// re-enters this method as a Position move. Groups whose search returns no cells are marked
    /// Failed.
    /// </summary>
    void UpdatePathing(Army army) {
        if (army.generalStatus == Army.GeneralStatus.Dying)
            return;

        Vector3 loc = army.moveTargetPos;
        if (army.moveTargetType == MoveTargetType.Army && army.moveTargetArmy != null) {
            if (army.moveTargetArmy.generalStatus == Army.GeneralStatus.Dying) {
                MoveCommand(army, army.moveTargetArmy.general.position);
                return;
            }
            loc = army.moveTargetArmy.groups.data[0].generalPos;
        }

        // Compacting first puts units in the lowest-numbered groups before slots are assigned.
        DefragGroups(army);
        Cell cellData = World.inst.GetCellData(loc);
        if (cellData != null) {
            GetPositionsForGroups(army, loc, groups.Count, ref scratchPos);
            for (int i = 0; i < army.groups.Count; i++) {
                var group = army.groups.data[i];
                Vector3 moveTargetPos = scratchPos[i];
                // Player and viking armies use different blocking rules for the foot-path search.
                if (army.teamId == 0) {
                    World.inst.FindFootPath(group.generalPos, moveTargetPos, ref group.path, World.GetBlocksFootPathForPlayerArmies, World.GetFootPathCost);
                } else {
                    World.inst.FindFootPath(group.generalPos, moveTargetPos, ref group.path, World.GetBlocksFootPathForVikings, World.GetFootPathCost);
                }
                group.pathIdx = 0;
                if (group.path.Count > 0) {
                    UpdateUnitsTargetPos(group);
                    group.moveStatus = MoveStatus.NotComplete;
                }
                else group.moveStatus = MoveStatus.Failed;
            }
            SetStatus(army, Army.GeneralStatus.Following);
        }
    }

    /// <summary>
    /// fwd becomes the normalized main axis of the vector from the target back to the first group's
    /// tile, so extra rows in GetPositionsForGroups stack on that side. right is (|fwd.z|, 0,
    /// -|fwd.x|): (1,0,0) for a z axis and (0,0,-1) for an x axis. A target on the current tile
    /// swaps the two axes instead, turning the formation 90 degrees.
    /// </summary>
    void SetArmyFacing(Army army, Vector3 newPos) {
        var delta = army.groups.data[0].tilePos - newPos;
        if (delta.magnitude > 0) {
            army.fwd = Mathff.GetPrimaryAxis(delta);
            army.fwd.y = 0;
            army.fwd.Normalize();
            army.right = new Vector3(Mathf.Abs(army.fwd.z), 0, -Mathf.Abs(army.fwd.x));
        } else {
            var tmp = army.fwd;
            army.fwd = army.right;
            army.right = tmp;
        }
    }

    public void MoveCommand(Army army, Vector3 pos) {
        army.moveTargetPos = pos;
        army.moveTargetType = MoveTargetType.Position;
        SetArmyFacing(army, pos);
        UpdatePathing(army);
    }

    /// <summary>
    /// Later repaths re-read the target army's first group, so the chase follows it as it moves.
    /// </summary>
    public void MoveCommand(Army army, Army targetArmy) {
        army.moveTargetArmy = targetArmy;
        army.moveTargetType = MoveTargetType.Army;

        SetArmyFacing(army, targetArmy.groups.data[0].generalPos);
        UpdatePathing(army);
    }

    /// <summary>
    /// stateTime restarts only when the status actually changes.
    /// </summary>
    void SetStatus(Army army, Army.GeneralStatus newStatus) {
        if (newStatus != army.generalStatus) {
            army.stateTime = 0;
            army.generalStatus = newStatus;
        }
    }

    /// <summary>
    /// Moves the general and its groups' centres to formation slots around the new spot, without
    /// repathing. Does nothing once the general's life is gone.
    /// </summary>
    internal void SetGeneralPos(UnitSystem.Army army, Vector3 position) {
        if (army.generalLife > 0) {
            army.general.transform.position = position;
            GetPositionsForGroups(army, position, army.groups.Count, ref scratchPos);
            for (int i = 0; i < army.groups.Count; i++) {
                army.groups.data[i].generalPos = scratchPos[i];
            }
        }
    }

    /// <summary>
    /// Tests the ray against four stacked spheres, of radius 0.5, 0.45, 0.4 and 0.35, centred 0,
    /// 0.5, 0.9 and 1.2 above the general's feet. Team 1 armies can be picked only in the editor.
    /// </summary>
    bool WillSelect(Army army, Ray ray) {
        float sRad = 0.5f;
        Vector3 genPos = army.general.position;
        if (army.teamId == 1 && !Application.isEditor) {
            return false;
        }
        if (Mathff.RaySphereIntersect(ray, genPos, sRad)
            || Mathff.RaySphereIntersect(ray, genPos + new Vector3(0, sRad, 0), sRad * 0.9f)
            || Mathff.RaySphereIntersect(ray, genPos + new Vector3(0, sRad * 0.9f * 2, 0), sRad * 0.8f)
            || Mathff.RaySphereIntersect(ray, genPos + new Vector3(0, sRad * 0.8f * 3, 0), sRad * 0.7f)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first army under the cursor in list order, or null.
    /// </summary>
    internal Army WillSelectAnArmy() {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        for (int i = 0; i < armies.Count; i++) {
            if (WillSelect(armies[i], ray)) {
                return armies[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Finds the floor point under the cursor, runs editor-only spawn and kill keys, then updates
    /// the selection from player armies under the cursor. A click that hits no player army clears
    /// the selection. Returns whether an army was hit.
    /// </summary>
    internal bool TryHandleLeftMouseUp() {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        Plane floorPlane = new Plane(new Vector3(0, 1, 0), new Vector3(0,0,0));
        float hitDist;
        floorPlane.Raycast(ray, out hitDist);        
        var pos = ray.GetPoint(hitDist);
        if (Application.isEditor) {
            // Editor G spawns a player army with 50 units (groups of 16, 16, 16 and 2) and, three
            // units along +x, an enemy army of 16 torchers.
            if (Input.GetKey(KeyCode.G)) {
                Army mine = MakeArmy(pos, 0);
                for (int a = 0; a < 50; a++) {
                    AddUnit(mine, 0);
                }
            
                Army theirs = MakeArmy(pos + new Vector3(3, 0, 0), 1);
                for (int a = 0; a < 16; a++) {
                    var unit = AddUnit(theirs, 1);
                    unit.type = Unit.Type.Torcher;
                }
            }
            if (Input.GetKey(KeyCode.Period) && armies.Count > 0) {
                for (int j = 0; j < 10; j++) {
                    AddUnit(armies[0], 0);
                }
            }
            // Editor M gives each unit of a random group of the second army a 49 in 100 chance to
            // die, and kills that army's general.
            if (Input.GetKey(KeyCode.M) && armies.Count > 1) {
                UnitGroup group = armies[1].groups.RandomElement();
                ArrayExt<Unit> units = group.units;
                for (int j = 0; j < units.Count; j++) {
                    if (Random.Range(0, 100) > 50)
                        units.data[j].life = 0;
                }
                armies[1].generalLife = 0;
            }
        }

        bool changedSel = false;
        bool playSelectSfx = false;
        for (int i = 0; i < armies.Count; i++) {
            if (armies[i].teamId != 0)
                continue;
            if (WillSelect(armies[i], ray)) {
                if (selectMode == SelectMode.Add) {
                    if (!selection.Contains(armies[i])) {
                        playSelectSfx = true;
                        selection.Add(armies[i]);
                    }
                    changedSel = true;
                }
                else if (selectMode == SelectMode.Toggle) {
                    if (selection.Contains(armies[i])) {
                        selection.Remove(armies[i]);
                    } else {
                        selection.Add(armies[i]);
                        playSelectSfx = true;
                    }
                    changedSel = true;
                }
                else if (selectMode == SelectMode.Exclusive) {
                    if (!selection.Contains(armies[i])) {
                        selection.Clear();
                        selection.Add(armies[i]);
                        playSelectSfx = true;
                    }
                    changedSel = true;
                }
            }
        }
        if (!changedSel) {
            selection.Clear();
        }
        if (playSelectSfx) {
            // The sound plays at the most recently added army's general.
            SfxSystem.inst.PlayFromBank("Soldier_Select_V2", selection[selection.Count - 1].general.position);
        }
        return changedSel;
    }

    public void SelectSingleArmy(Army army) {
        selection.Clear();
        selection.Add(army);
    }
    /// <summary>
    /// Records the press position so the release can tell a click from a drag; returns false so the
    /// press stays available to other handlers.
    /// </summary>
    internal bool TryHandleRightMouseDown() {
        rightMouseDown = Input.mousePosition;
        return false;

    }



    /// <summary>
    /// Counts as a command only if the mouse moved less than three pixels. An unselected army under
    /// the cursor becomes the chase target; otherwise every selected army moves to the floor point.
    /// The click marker turns red and doubles in size for an army target. Returns false when off
    /// the grid or nothing is selected.
    /// </summary>
    internal bool TryHandleRightMouseUp() {
        if ((Input.mousePosition - rightMouseDown).magnitude < 3) {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            Plane floorPlane = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float hitDist;
            floorPlane.Raycast(ray, out hitDist);
            var pos = ray.GetPoint(hitDist);
            var cData = World.inst.GetCellData(pos);
            if (cData == null) {
                return false;
            }
            if (selection.Count > 0) {
                SfxSystem.inst.PlayFromBank("GeneralTrainingComplete", selection[0].general.position);
                Army targetArmy = null;
                for (int i = 0; i < armies.Count; i++) {
                    if (selection.Contains(armies[i]))
                        continue;
                    if (WillSelect(armies[i], ray)) {
                        targetArmy = armies[i];
                        break;
                    }
                }

                for (int i = 0; i < selection.Count; i++) {
                    if (targetArmy != null) {
                        MoveCommand(selection[i], targetArmy);
                        destClickMarker.transform.localScale = new Vector3(2, 2, 2);
                        currMarkerMaterial = pathMarkerMaterialArmyTarget;
                        destClickMarker.GetComponent<Selector>().SetColor(Color.red);
                    } else {
                        MoveCommand(selection[i], pos);
                        destClickMarker.transform.localScale = new Vector3(1, 1, 1);
                        currMarkerMaterial = pathMarkerMaterial;
                        destClickMarker.GetComponent<Selector>().SetColor(Color.white);
                    }
                    destClickMarker.GetComponent<Selector>().SetTargetWorldBounds(cData.Center, new Vector3(0.75f, 0.75f, 0.75f));
                }
                // Path markers start small and stay that size for pathMarkerFullScaleTime before
                // Update shrinks them away.
                pathMarkerScale = new Vector3(0.2f, 0.2f, 0.2f);
                pathMarkerTime = pathMarkerFullScaleTime;
                return true;
            }
        }
        return false;

    }

    private bool InSelection(Army army) {
        return selection.Contains(army);
    }

    /// <summary>
    /// Exit work runs only on a real change. Leaving an attack state for Following re-slots the
    /// unit, lowers its weapon and forgets its target. Leaving an unfinished kidnap, or a burn,
    /// clears the target's raid mark so other raiders can claim it.
    /// </summary>
    void SetStatus(Unit unit, Unit.Status newStatus) {
        if (newStatus != unit.status) {
            if (unit.status == Unit.Status.Attacking || unit.status == Unit.Status.AttackingGeneral) {
                if (newStatus == Unit.Status.Following) {
                    UpdateUnitFollowPos(unit);
                    unit.weaponRot = Quaternion.Euler(0, 0, 0);
                    unit.attackTarget = null;
                }
            }

            if (unit.status == Unit.Status.Kidnapping && unit.kidnapTarget && !unit.kidnapCompleted) {
                RaiderSystem.inst.RemoveMark(unit.kidnapTarget.gameObject);
            }

            if (unit.status == Unit.Status.Burning && unit.burnTarget) {
                RaiderSystem.inst.RemoveMark(unit.burnTarget.gameObject);
            }
            unit.status = newStatus;
            unit.stateTime = 0;
        }
    }

    /// <summary>
    /// Turns and moves the general at army speed along XZ, with a walk bounce; on water cells
    /// without a path it sinks 0.4 and bobs smaller and slower. The arrival test uses the distance
    /// from before this step. For example, with arrivalRad 0.05, a general 0.04 away reports
    /// arrival.
    /// </summary>
    bool MoveGeneralTo(Army army, Vector3 targetPos, float dt, float arrivalRad = 0.05f) {
        var dir = targetPos - army.general.position;
        RotateGeneralToFaceDir(army, dir, dt);

        Vector3 generalPos = army.general.position;

        float bounce = Player.inst.walkBounce.Evaluate(army.generalTotalTime);
        generalPos = Mathff.MoveTowards(generalPos, targetPos, dt * army.speed);

        float yOffset = 0;
        float bounceMul = 1;
        float tTimeSpd = 1;

        var cell = World.inst.GetCellDataClamped(generalPos);
        if (cell != null && cell.Type == ResourceType.Water && cell.StructureGetCategoryHash() != pathHash) {
            yOffset = -0.4f;
            bounceMul = 0.35f;
            tTimeSpd = 0.5f;
        }

        army.generalTotalTime += dt * generalBounceSpeed * tTimeSpd;
        if (army.generalTotalTime > 1) {
            army.generalTotalTime = 0;
        }

        yOffset += bounce * generalBounceMagnitude * bounceMul;
        // Height eases toward the bounce target instead of jumping, which smooths entering and
        // leaving water.
        generalPos.y = Mathf.Lerp(generalPos.y, yOffset, dt * 30);

        army.general.position = generalPos;
        float thresh = arrivalRad;
        thresh *= thresh;
        if (dir.x * dir.x + dir.z * dir.z < thresh) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves the group centre straight toward the waypoint. Callers fold speedMod into dt, so a
    /// zero modifier holds the group still.
    /// </summary>
    bool MoveTo(UnitGroup group, Vector3 targetPos, float dt, float arrivalRad = 0.05f) {
        group.generalPos = Vector3.MoveTowards(group.generalPos, targetPos, group.army.speed * dt);
        Vector3 dist = targetPos - group.generalPos;
        float thresh = arrivalRad;
        thresh *= thresh;
        if (dist.x * dist.x + dist.z * dist.z < thresh) {
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Turns the unit toward the target and adds acceleration, accel times army speed times dt,
    /// along the unit direction; Update integrates pos. For example, accel 10, speed 1.25 and dt
    /// 0.02 add 0.25 to velocity per frame. Returns true inside arrivalRad without pushing.
    /// </summary>
    bool MoveTo(Unit unit, Vector3 targetPos, float dt, float arrivalRad) {
        Vector3 dir = targetPos - unit.pos;
        float angle = -Mathf.Atan2(dir.z, dir.x);
        Mathff.SetRotationY(ref unit.rot, angle);
        float sqrDist = targetPos.DistSqrdXZ(unit.pos);
        if (sqrDist > arrivalRad*arrivalRad) {
            float dist = Mathf.Sqrt(sqrDist);
            float amt = dt * accel * unit.group.army.speed;
            unit.velocity.x += dir.x / dist * amt;
            unit.velocity.z += dir.z / dist * amt;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Walks the general to within 0.5 of the target, then swings. In reach the timer gains dt
    /// twice per frame, so a blow lands roughly every half second. Returns true only on the frame a
    /// blow lands.
    /// </summary>
    bool GeneralAttack(Army army, Vector3 targetPos, float dt) {
        bool didAttack = false;
        army.generalAttackTime += dt;
        if (MoveGeneralTo(army, targetPos, dt, 0.50f)) {
            RotateGeneralToFaceDir(army, targetPos - army.general.position, dt*5);
            army.generalAttackTime += dt;
            if (army.generalAttackTime > 1) {
                army.generalAttackTime = 0;
                didAttack = true;
            }
            // Child 0 holds the weapon; its swing follows attackCurve from 45 to -135 degrees.
            army.general.GetChild(0).localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(45, -135, attackCurve.Evaluate(army.generalAttackTime)));
        }
        else {
            RotateGeneralToFaceDir(army, targetPos - army.general.position, dt * 3);
        }
        return didAttack;
    }
    /// <summary>
    /// Each blow removes 3 life, so a full unit (5) falls in two blows and a team 1 unit (2) in
    /// one.
    /// </summary>
    void AttackUnit(Army army, float dt) {
        if (GeneralAttack(army, army.generalTargetUnit.pos, dt)) {
            army.generalTargetUnit.life -= 3;
        }
    }

    void AttackGeneral(Army army, float dt) {
        if (GeneralAttack(army, army.generalTargetArmy.general.position, dt)) {
            army.generalTargetArmy.generalLife -= 3;
        }
    }

    /// <summary>
    /// Ignores directions shorter than 0.01 to avoid jitter near the goal. Otherwise eases
    /// generalAngle by up to 180 degrees times dt; callers multiply dt to turn faster in combat.
    /// </summary>
    void RotateGeneralToFaceDir(Army army, Vector3 dir, float dt) {
        if (dir.x * dir.x + dir.z * dir.z > 0.0001f) {
            float targAngle = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
            army.generalAngle = Mathf.MoveTowardsAngle(army.generalAngle, targAngle, dt * 180);
            army.general.transform.rotation = Quaternion.Euler(0, army.generalAngle, 0);
        }
    }

    /// <summary>
    /// Returns false once the general has been Dying for two seconds, and Update then releases the
    /// army. A living general picks an enemy unit near the leading group's tile, or the general of
    /// an emptied enemy group, fights it, and otherwise repaths on the move timer and follows the
    /// leading group.
    /// </summary>
    bool UpdateGeneral(Army army, float dt) {
        if (army.generalLife <= 0) {
            SetStatus(army, Army.GeneralStatus.Dying);
        }

        if (army.generalStatus != Army.GeneralStatus.Dying && army.locked) {
            return true;
        }

        UnitGroup firstGroup = army.groups.data[0];
        if (army.generalStatus != Army.GeneralStatus.Dying) {

            // 0.5184 is 0.72 squared, the reach for the general's own targets.
            float closeThresh = 0.5184f;
            if (army.generalTargetUnit != null) {
                if (army.generalTargetUnit.life <= 0 || army.generalTargetUnit.pos.DistSqrdXZ(army.groups.data[0].tilePos) > closeThresh) {
                    army.generalTargetUnit = null;
                    army.generalTargetArmy = null;
                }
            }

            if (army.groups.data[0].targetGroup != null && army.generalTargetUnit == null) {
                UnitGroup group = army.groups.data[0].targetGroup;
                float closestDist = float.MaxValue;
                for (int i = 0; i < group.units.Count; i++) {
                    float dist = group.units.data[i].pos.DistSqrdXZ(army.groups.data[0].tilePos);
                    if (dist < closestDist && dist < closeThresh) {
                        closestDist = dist;
                        army.generalTargetUnit = group.units.data[i];
                    }
                }
                // An enemy general is chosen only after its group has no units left.
                if (group.units.Count <= 0 && group.army != null && group.army.general.position.DistSqrdXZ(army.groups.data[0].generalPos) < closeThresh && group.army.generalStatus != Army.GeneralStatus.Dying) {
                    army.generalTargetArmy = group.army;
                }

            } else {
                army.generalTargetArmy = null;
                army.generalTargetUnit = null;
            }

            if (army.generalTargetUnit != null) {
                AttackUnit(army, dt);
            } else if (army.generalTargetArmy != null) {
                AttackGeneral(army, dt);
            }


        }

        army.stateTime += dt;

        switch (army.generalStatus) {
            case Army.GeneralStatus.Following:
                if (army.moveTimer.Update(dt)) {
                    UpdatePathing(army);
                }
                // While fighting a unit, the general stays at the fight instead of following its
                // group.
                if (army.generalTargetUnit == null) {
                    MoveGeneralTo(army, firstGroup.generalPos, dt * firstGroup.army.speedMod);
                }
                break;
            case Army.GeneralStatus.AttackingGeneral:
                break;
            case Army.GeneralStatus.Dying:
                // Dying generals tip over at 45 degrees per second.
                army.general.Rotate(45 * dt, 0, 0);
                if (army.stateTime > 2) {
                    return false;
                }
                break;
        }
        return true;

    }
    /// <summary>
    /// Picks the nearest in-range enemy group by tile-centre distance, ignoring same-team, locked
    /// and dying armies. It then advances along the path, re-slotting units at each waypoint.
    /// Returns false when the group is empty and its army has other groups, so an army's last group
    /// survives even when empty.
    /// </summary>
    bool UpdateGroup(UnitGroup group, float dt) {
        if (!group.army.locked) {
            float closestDist = float.MaxValue;
            group.targetGroup = null;
            for (int i = 0; i < groups.Count; i++) {
                UnitGroup newGroup = groups.data[i];

                if (newGroup.teamId == group.teamId)
                    continue;
                if (newGroup.army.locked)
                    continue;
                if (newGroup.army.generalStatus == Army.GeneralStatus.Dying)
                    continue;

                if (!TargetGroupInRange(group, newGroup))
                    continue;

                float dist = Vector3.Distance(group.tilePos, newGroup.tilePos);
                if (dist < closestDist) {
                    closestDist = dist;
                    group.targetGroup = newGroup;
                }
            }


            if (group.path.Count > 0 && group.pathIdx < group.path.Count) {
                group.army.speedMod = 1;
                var targetPos = group.path[group.pathIdx];
                // A team 1 army halts while its leading group is within one unit of its target
                // group, so raiders stop to fight instead of walking through.
                if (group.army.groups.IndexOf(group) == 0 && group.targetGroup != null && group.army.teamId == 1 && Mathff.DistSqrdXZ(group.tilePos, group.targetGroup.tilePos) < 1) {
                    group.army.speedMod = 0;
                }

                if (MoveTo(group, targetPos, dt * group.army.speedMod)) {
                    group.pathIdx++;
                    if (group.pathIdx >= group.path.Count) { 
                        group.moveStatus = MoveStatus.Complete;
                    }
                    UpdateUnitsTargetPos(group);
                }
            }

            // Refreshed even when not walking, because range checks use tilePos.
            group.tilePos = World.inst.GetCellData(group.generalPos).Center;

            DebugEx.DrawCircle(group.generalPos, 0.3f, Color.red, new Vector3(0, 1, 0), new Vector3(1, 0, 0), 4);
        }
        if (group.units.Count == 0 && group.army.groups.Count > 1) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Moves units from the last groups into free slots of earlier ones, keeping world positions.
    /// For example, counts 16, 10, 5 become 16, 15, 0; the emptied group is removed later when
    /// UpdateGroup returns false.
    /// </summary>
    void DefragGroups(Army army) {
        if (army.groups.Count == 1)
            return;
        for (int i = 0; i < army.groups.Count - 1; i++) {
            UnitGroup firstGrp = army.groups.data[i];
            int spaceFree = 16 - firstGrp.units.Count;
            int targetIdx = army.groups.Count - 1;
            UnitGroup lastGrp = army.groups.data[targetIdx];
            while (spaceFree > 0 && lastGrp != firstGrp) {
                if (lastGrp.units.Count > 0) {
                    Unit unit = lastGrp.units.data[lastGrp.units.Count - 1];
                    RemoveUnit(unit, lastGrp);
                    AddUnit(unit, firstGrp, true);
                    spaceFree--;
                }
                else {
                    targetIdx--;
                    lastGrp = army.groups.data[targetIdx];
                }
            }
        }
    }

    /// <summary>
    /// True when the enemy general is within range of any tile of this group's army, not only this
    /// group's tile.
    /// </summary>
    bool TargetGeneralInRange(Army targetGeneral, UnitGroup myGroup) {
        Vector3 posDif = targetGeneral.general.position;
        float range = myGroup.range * myGroup.range;
        for (int i = 0, n = myGroup.army.groups.Count; i < n; i++) {
            UnitGroup myGrp = myGroup.army.groups.data[i];
            float dist = posDif.DistSqrdXZ(myGrp.tilePos);
            if (dist < range) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any group of the attacker's army being close enough counts, so a group can target enemies
    /// near a sibling group. The second bound caps the distance at 1.5 even if range grows.
    /// </summary>
    bool TargetGroupInRange(UnitGroup myGroup, UnitGroup targetGroup) {
        float range = myGroup.range * myGroup.range;
        for (int i = 0, n = myGroup.army.groups.Count; i < n; i++) {
            UnitGroup myGrp = myGroup.army.groups.data[i];
            float dist = targetGroup.tilePos.DistSqrdXZ(myGrp.tilePos);
            if (dist < range && dist < 1.5f*1.5f) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Chooses the nearest non-dying enemy unit that no other unit in this group is already
    /// attacking, spreading attackers one per target. With no such unit, an empty enemy group and
    /// its living general in range, the unit goes for the general. If all enemies are claimed, the
    /// unit keeps Following.
    /// </summary>
    void TryAttackingUnitsOrGeneral(Unit unit) {
        if (unit.group.targetGroup != null) {
            UnitGroup targetGroup = unit.group.targetGroup;
            float closestDist = float.MaxValue;
            unit.attackTarget = null;
            for (int i = 0; i < targetGroup.units.Count; i++) {
                Unit other = targetGroup.units.data[i];
                if (other.status == Unit.Status.Dying)
                    continue;

                bool validTarget = true;
                for (int j = 0; j < unit.group.units.Count; j++) {
                    if (unit.group.units.data[j].attackTarget == other && unit.group.units.data[j] != unit) {
                        validTarget = false;
                        break;
                    }
                }
                if (!validTarget)
                    continue;


                float sqrDist = Mathff.DistSqrdXZ(other.pos, unit.pos);
                if (sqrDist < closestDist) {
                    closestDist = sqrDist;
                    unit.attackTarget = other;
                }
            }
            if (unit.attackTarget == null && targetGroup.units.Count <= 0 && targetGroup.army.generalStatus != Army.GeneralStatus.Dying && TargetGeneralInRange(targetGroup.army, unit.group)) {
                SetStatus(unit, Unit.Status.AttackingGeneral);
            } else if (unit.attackTarget != null) {
                SetStatus(unit, Unit.Status.Attacking);
            }
        }
    }

    /// <summary>
    /// Takes a random nearby villager and marks it for raiders. Removing it from the group's list
    /// keeps other units of the same group from taking it later in this frame.
    /// </summary>
    void TryKidnapping(Unit unit) {
        unit.kidnapCompleted = false;
        if (unit.group.nearbyVillagers.Count > 0) {
            int idx = unit.group.nearbyVillagers.RandomIdx();
            unit.kidnapTarget = unit.group.nearbyVillagers.data[idx];
            RaiderSystem.inst.MarkTarget(unit.kidnapTarget.gameObject);
            unit.group.nearbyVillagers.RemoveAt(idx);
            SetStatus(unit, Unit.Status.Kidnapping);
        }
    }

    /// <summary>
    /// Per-unit state machine. Locked armies freeze every state except Dying. In Following, later
    /// checks override earlier ones in the same frame: monster, then kidnap, then torch. A
    /// kidnapper with both enemies in range and villagers nearby, for example, ends the frame
    /// Kidnapping.
    /// </summary>
    void UpdateUnitState(Unit unit, float dt) {
        if (unit.status != Unit.Status.Dying && unit.group.army.locked) {
            return;
        }
        
        // Squared distance to the group's tile; only the AttackingGeneral case uses it.
        float sqrDistGroup = unit.group.tilePos.DistSqrdXZ(unit.pos);
        switch (unit.status) {
            case Unit.Status.Following:
                unit.stateTime += dt;
                unit.reactTime -= dt;
                if (unit.reactTime <= 0) {
                    MoveTo(unit, unit.targetPos, dt, 0.05f);
                }

                TryAttackingUnitsOrGeneral(unit);
                if (unit.group.closestMonster != null) {
                    SetStatus(unit, Unit.Status.AttackingOgre);
                }
                if (unit.type == Unit.Type.Kidnapper && !unit.kidnapCompleted) {
                    TryKidnapping(unit);
                }

                if (unit.type == Unit.Type.Torcher) {
                    TryBurningBuilding(unit);
                }
                break;
            case Unit.Status.Kidnapping:
                // The kidnap is dropped if the villager is gone or has moved more than 1.5 away.
                if (!unit.kidnapTarget || unit.kidnapTarget.pos.DistSqrdXZ(unit.pos) > 1.5f.Sqr()) {
                    SetStatus(unit, Unit.Status.Following);
                }

                else if (MoveTo(unit, unit.kidnapTarget.pos, dt * 2, 0.05f)) {

                    Player.inst.AbductPerson(unit.kidnapTarget);
                    unit.kidnapCompleted = true;
                    SetStatus(unit, Unit.Status.Following);
                    if (Random.Range(0, 2) == 0) {
                        SfxSystem.inst.PlayFromBank("VillagerKidnapMale", unit.pos);
                    } else {
                        SfxSystem.inst.PlayFromBank("VillagerKidnapFemale", unit.pos);
                    }
                }
                break;
            case Unit.Status.Burning:
                if (!unit.burnTarget) {
                    SetStatus(unit, Unit.Status.Following);
                }
                else if (MoveTo(unit, unit.burnTarget.cachedPos, dt * 2, 1f)) {
                    var torch = GameObject.Instantiate(torchPrefab).GetComponent<Torch>();
                    torch.transform.position = unit.pos;
                    torch.velocity = (unit.burnTarget.cachedPos + new Vector3(0.5f, 0, 0.5f) - unit.pos).normalized * 0.75f;
                    torch.velocity.y += 2f;
                    Assets.Code.FireManager.inst.StartFireAt(unit.burnTarget.GetCell());
                    SetStatus(unit, Unit.Status.Following);
                    SfxSystem.inst.PlayFromBank("Viking_Torch_Throw", unit.pos);
                }
                break;
            case Unit.Status.Attacking:
                unit.reactTime -= dt;
                // Reach is the separation radius plus 0.03, 0.25 in all. Swing progress runs at
                // twice real time, so a swing lasts half a second; then a 0.25 to 0.3 second pause
                // follows.
                if (unit.reactTime < 0 && MoveTo(unit, unit.attackTarget.pos, dt, unitSeparationRad + 0.03f)) {
                    unit.stateTime += dt * 2;
                    if (unit.stateTime > 1) {
                        unit.stateTime = 0;
                        // Random.Range over integers excludes 100, so 74 of 100 swings land, each
                        // removing one life.
                        if (Random.Range(0, 100) > 25) {
                            unit.attackTarget.life--;
                            if (Random.Range(0, 100) > 50)
                                SfxSystem.inst.PlayFromBank("Soldier_SwordImpact_Random", unit.attackTarget.pos);
                        }
                        unit.reactTime = Random.Range(0.25f, 0.3f);
                    }
                    unit.weaponRot = Quaternion.Euler(0, 0, Mathf.Lerp(45, -135, attackCurve.Evaluate(unit.stateTime)));
                }
                // The fight ends when the target is dying or the group lost its target group.
                if (unit.attackTarget.status == Unit.Status.Dying || unit.group.targetGroup == null) {
                    SetStatus(unit, Unit.Status.Following);
                }
                break;
            case Unit.Status.AttackingGeneral:
                UnitGroup targGrp = unit.group.targetGroup;
                // Leaves when the enemy group has units again, its general is dying or gone, or
                // this unit drifted beyond range from its own tile.
                if (targGrp == null || targGrp.army == null || targGrp.units.Count > 0 || targGrp.army.generalStatus == Army.GeneralStatus.Dying || sqrDistGroup > unit.group.range*unit.group.range) {
                    SetStatus(unit, Unit.Status.Following);
                } else {
                    var targetPos = targGrp.army.general.position;
                    if (MoveTo(unit, targetPos, dt, 0.4f)) {
                        unit.reactTime -= dt;
                        if (unit.reactTime < 0) {
                            // Swings at three times real time, a third of a second each, with 0.1
                            // to 0.2 second pauses; 74 of 100 swings remove one general life.
                            unit.stateTime += dt * 3;
                            if (unit.stateTime > 1) {
                                unit.stateTime = 0;
                                if (Random.Range(0, 100) > 25) {
                                    SfxSystem.inst.PlayFromBank("Soldier_SwordImpact_Random", targGrp.generalPos);
                                    targGrp.army.generalLife--;
                                }
                                unit.reactTime = Random.Range(0.1f, 0.2f);
                            }
                            unit.weaponRot = Quaternion.Euler(0, 0, Mathf.Lerp(45, -135, attackCurve.Evaluate(unit.stateTime)));
                        }
                    }
                    break;
                }
                break;
            case Unit.Status.AttackingOgre:
                var mon = unit.group.closestMonster;
                // Same swing rhythm as against a general, but each hit deals 0.25 to the monster;
                // the fight ends when the monster is gone or out of range.
                if (mon == null || mon.lastPos.DistSqrdXZ(unit.pos) > unit.group.range * unit.group.range) {
                    SetStatus(unit, Unit.Status.Following);
                } else {
                    var targetPos = mon.lastPos;
                    if (MoveTo(unit, targetPos, dt, 0.4f)) {
                        unit.reactTime -= dt;
                        if (unit.reactTime < 0) {
                            unit.stateTime += dt * 3;
                            if (unit.stateTime > 1) {
                                unit.stateTime = 0;
                                if (Random.Range(0, 100) > 25) {
                                    SfxSystem.inst.PlayFromBank("Soldier_SwordImpact_Random", mon.transform.position);
                                    mon.TakeDamage(0.25f);
                                }
                                unit.reactTime = Random.Range(0.1f, 0.2f);
                            }
                            unit.weaponRot = Quaternion.Euler(0, 0, Mathf.Lerp(45, -135, attackCurve.Evaluate(unit.stateTime)));
                        }
                    }
                    break;
                }
                break;
            case Unit.Status.Dying:
                unit.stateTime += dt;
                // Tips over at 90 degrees per second and returns to the pool after one second.
                unit.rot = Quaternion.Euler(unit.stateTime * 90, 0, 0);
                if (unit.stateTime > 1) {
                    ReleaseUnit(unit);
                }
                break;
        }
        // Living player units heal 0.05 life per second while following, capped at 5; going from 1
        // to 5 takes 80 seconds.
        if (unit.status == Unit.Status.Following && unit.life > 0 && unit.group.army.teamId == 0) {
            unit.life += dt * 1 / 20f;
            if (unit.life > 5) {
                unit.life = 5;
            }
        }
    }

    /// <summary>
    /// Rebuilds the group's kidnap candidates from a clamped square of grid cells around its tile.
    /// The half-width is sqrRange (2.25), so tile x 10.5 spans cells 8 to 13. Villagers with no
    /// cell, on castle blocks or gates, or already marked are skipped. The break takes at most one
    /// villager per cell.
    /// </summary>
    void PopulateNearbyVillagers(UnitGroup group, ArrayExt<Villager> villagers) {
        group.nearbyVillagers.Clear();
        float range = 1.5f;
        float sqrRange = range.Sqr();

        int xL = (int)Mathff.Clamp((int)(group.tilePos.x - sqrRange), 0, World.inst.GridWidth - 1);
        int zL = (int)Mathff.Clamp((int)(group.tilePos.z - sqrRange), 0, World.inst.GridHeight - 1);
        int xH = (int)Mathff.Clamp(Mathf.CeilToInt(group.tilePos.x + sqrRange), 0, World.inst.GridWidth - 1);
        int zH = (int)Mathff.Clamp(Mathf.CeilToInt(group.tilePos.z + sqrRange), 0, World.inst.GridHeight - 1);
        for (int i = xL; i <= xH; i++) {
            for (int j = zL; j <= zH; j++) {
                var arr = World.inst.GetVillagersAt(i, j);
                for (int k = 0, n = arr.Count; k < n; k++) {
                    var vill = arr.data[k];
                    if (vill.cell == null)
                        continue;
                    int stucHash = vill.cell.StructureGetUniqueNameHash();
                    if (stucHash == castleblockHash || stucHash == gateHash)
                        continue;
                    if (RaiderSystem.inst.IsTargetMarked(vill.gameObject))
                        continue;
                    group.nearbyVillagers.Add(vill);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Collects every group of any army, this one included, whose centre's integer cell lies within
    /// one cell in x and z of this group's centre. For example, a centre at (5.3, 0, 7.8) accepts
    /// cells x 4..6 and z 6..8. ApplySoftRepel uses the result.
    /// </summary>
    void PopulateNeighborGroups(UnitGroup group) {
        group.neighborGroups.ClearFast();
        var gPos = group.generalPos;
        int xL = (int)Mathff.Clamp(gPos.x - 1, 0, World.inst.GridWidth);
        int xH = (int)Mathff.Clamp(gPos.x + 1, 0, World.inst.GridWidth);
        int zL = (int)Mathff.Clamp(gPos.z - 1, 0, World.inst.GridHeight);
        int zH = (int)Mathff.Clamp(gPos.z + 1, 0, World.inst.GridHeight);
        for (int i = 0; i < armies.Count; i++) {
            for (int j = 0; j < armies[i].groups.Count; j++) {
                var grp = armies[i].groups.data[j];
                int x = (int)grp.generalPos.x;
                int z = (int)grp.generalPos.z;
                if (xL <= x && x <= xH && zL <= z && z <= zH) {
                    group.neighborGroups.Add(grp);
                }
            }
        }
    }

    /// <summary>
    /// Picks one random nearby building. It is claimed only if its cell is not busy and no other
    /// raider marked it; claiming turns the torcher into a Footman, so each torcher burns one
    /// building.
    /// </summary>
    private void TryBurningBuilding(Unit unit) {
        float range = 1.5f;
        float sqrRange = range.Sqr();

        var buildings = unit.group.nearbyBuildings;
        if (buildings.Count > 0) {
            Building building = buildings.data[Random.Range(0, buildings.Count)];
            if (!building.GetCell().Busy && !RaiderSystem.inst.IsTargetMarked(building.gameObject)) {
                unit.burnTarget = building;
                RaiderSystem.inst.MarkTarget(unit.burnTarget.gameObject);
                unit.group.nearbyBuildings.Remove(building);
                unit.type = Unit.Type.Footman;
                SetStatus(unit, Unit.Status.Burning);
            }
        }
    }

    /// <summary>
    /// Reused buffer filled by GetNeighborCellsExtended; null entries are skipped.
    /// </summary>
    Cell[] scratchNeighbors = new Cell[8];

    /// <summary>
    /// Hashes of unique building names checked by PopulateNearbyBuildings and
    /// PopulateNearbyVillagers.
    /// </summary>
    int castleblockHash = "castleblock".GetHashCode();
    int gateHash = "gate".GetHashCode();
    int rubbleHash = "rubble".GetHashCode();


    /// <summary>
    /// Rebuilds burnable targets from the first structure in each neighbouring cell. It excludes
    /// castle blocks, gates, rubble, paths, anything World.IsBurnable rejects, and buildings
    /// already marked. A centre off the grid leaves the list empty.
    /// </summary>
    void PopulateNearbyBuildings(UnitGroup group) {
        group.nearbyBuildings.Clear();
        Cell cell = World.inst.GetCellData(group.generalPos);
        if (cell == null) {
            return;
        }


        World.inst.GetNeighborCellsExtended(cell, ref scratchNeighbors);
        for (int i = 0, n = scratchNeighbors.Length; i < n; i++) {
            if (scratchNeighbors[i] == null)
                continue;
            List<Building> arr = scratchNeighbors[i].OccupyingStructure;
            if (arr.Count > 0) {
                var building = arr[0];
                if (building == null)
                    continue;
                var hash = building.uniqueNameHash;
                if (hash == castleblockHash || hash == gateHash || hash == rubbleHash || building.categoryHash == pathHash || !World.IsBurnable(building.uniqueNameHash)) {
                    continue;
                }
                if (RaiderSystem.inst.IsTargetMarked(building.gameObject))
                    continue;
                group.nearbyBuildings.Add(building);

            }
        }
    }
   
    /// <summary>
    /// Units closer than this push each other apart; attack reach is derived from it.
    /// </summary>
    float unitSeparationRad = 0.22f;
    /// <summary>
    /// Pushes apart units in neighbouring groups closer than the separation radius, with force
    /// falling linearly to zero at the edge. Opposite impulses go to both units, and each pair is
    /// seen from both sides, so it is pushed twice per frame. For example, at distance 0.11 with
    /// force 10 and dt 0.02 the impulse is about 0.099.
    /// </summary>
    void ApplySoftRepel(Unit unit, float dt) {
        float thresh = unitSeparationRad;
        float sqrThresh = thresh * thresh;
        float invThresh = 1 / thresh;
        Vector3 unitPos = unit.pos;
        float moveAmt = separationForce * dt;
        for (int j = 0, jn = unit.group.neighborGroups.Count; j < jn; j++) {
            UnitGroup group = unit.group.neighborGroups.data[j];
            for (int i = 0, n = group.units.Count; i < n; i++) {
                Unit unit2 = group.units.data[i];
                float dx = unitPos.x - unit2.pos.x;
                float dz = unitPos.z - unit2.pos.z;
                float sqrDist = dx * dx + dz * dz;
                if (sqrDist > sqrThresh)
                    continue;
                float dist = (float)Math.Sqrt(sqrDist);
                // The offset avoids dividing by zero for coincident units; a unit paired with
                // itself gets zero direction and no push.
                dist += 0.001f;
                float ndx = dx / dist;
                float ndz = dz / dist;

                float mag = (thresh - dist) * invThresh;
                float forceMag = mag * moveAmt;
                float impX = ndx * forceMag;
                float impZ = ndz * forceMag;
                unit.velocity.x += impX;
                unit.velocity.z += impZ;
                unit2.velocity.x -= impX;
                unit2.velocity.z -= impZ;
            }
        }
    }

    /// <summary>
    /// Linear search by guid; null when none matches.
    /// </summary>
    public Army FindArmyByGuid(Guid id) {
        for (int i = 0; i < armies.Count; i++) {
            if (armies[i].guid == id)
                return armies[i];
        }
        return null;
    }

    ArrayExt<Villager> availableVillagers = new ArrayExt<Villager>(1000);
    void UpdateAvailableVillagers() {

    }

    /// <summary>
    /// Releases every army, then clears the selection. ReleaseArmy removes the army from the list,
    /// and i--, i++ keeps i at 0 until the list empties.
    /// </summary>
    public void Reset() {
        for (int i = 0; i < armies.Count; i--, i++) {
            ReleaseArmy(armies[i]);
        }
        selection.Clear();
    }

    /// <summary>
    /// Holds up to 500 path markers per frame across all selected armies; extra waypoints are not
    /// drawn.
    /// </summary>
    Matrix4x4[] pathMarkers = new Matrix4x4[500];

    /// <summary>
    /// Chosen by the last right-click (army target or ground); Update falls back to the ground
    /// material while unset.
    /// </summary>
    Material currMarkerMaterial;
    public Material pathMarkerMaterial;
    public Material pathMarkerMaterialArmyTarget;
    Vector3 pathMarkerScale;
    public Mesh pathMarkerMesh;

    /// <summary>
    /// Draws path markers for the selection, then updates generals, groups and pooled units in that
    /// order. Released armies and groups are removed mid-loop with index decrements. dt is capped
    /// at about 1/15 second, so a slow frame cannot carry units too far in one step.
    /// </summary>
    void Update() {
        int curMarker = 0;
        for (int i = 0; i < selection.Count; i++) {
            Army army = selection[i];
            if (army.groups != null && army.groups.Count > 0) {
                var path = army.groups.data[0].path;
                // Only the leading group's path is shown for each selected army.
                for (int k = 0; k < path.Count && curMarker < pathMarkers.Length; k++) {
                    var pos = World.inst.GetCellData(path[k]).Center;
                    Mathff.SetTS(ref pathMarkers[curMarker++], pos, pathMarkerScale);
                }
            }
        }
        if (currMarkerMaterial == null) {
            currMarkerMaterial = pathMarkerMaterial;
        }
        if (SystemInfo.supportsInstancing) {
            Graphics.DrawMeshInstanced(
                pathMarkerMesh, 0, currMarkerMaterial, pathMarkers, curMarker
            );
        }
        else {
            for (int i = 0; i < curMarker; i++) {
                Graphics.DrawMesh(pathMarkerMesh, pathMarkers[i], currMarkerMaterial, 0);
            }

        }
        // Markers use unscaled time, so they still fade while game time is paused. After the
        // full-size delay they shrink at 2 per second, the click marker at 2.1.
        pathMarkerTime -= Time.unscaledDeltaTime;
        if (pathMarkerTime < 0) {
            pathMarkerScale = Vector3.MoveTowards(pathMarkerScale, Vector3.zero, 2 * Time.unscaledDeltaTime);
            destClickMarker.transform.localScale = Vector3.MoveTowards(destClickMarker.transform.localScale, Vector3.zero, 2.1f * Time.unscaledDeltaTime);
        }

        // For a chase order, the click marker follows the target army's general.
        if (selection.Count > 0 && selection[0].moveTargetArmy != null && selection[0].moveTargetType == MoveTargetType.Army) {
            destClickMarker.transform.position = selection[0].moveTargetArmy.general.position;
        }

        float dt = Time.deltaTime;
        dt = Mathf.Clamp(dt, 0, 0.06666f);
        for (int j = 0; j < armies.Count; j++) {
            bool stillAlive = UpdateGeneral(armies[j], dt);
            if (!stillAlive) {
                ReleaseArmy(armies[j]);
                j--;
            }
        }
        UpdateAvailableVillagers();
        // Hover is found once per frame and shared by every group's selector.
        var hoveredAnArmy = WillSelectAnArmy();
        for (int i = 0; i < groups.Count; i++) {
            UnitGroup group = groups.data[i];
            bool stillAlive = UpdateGroup(group, dt);
            if (!stillAlive) {
                // The index and army are taken before ReleaseGroup clears group.army.
                int groupIdx = group.army.groups.IndexOf(group);
                Army army = group.army;
                ReleaseGroup(group);
                army.groups.RemoveAt(groupIdx);
                groups.RemoveAt(i);
                i--;
                // When the leading group goes, the army repaths from the new leading group's
                // centre. A group exists there, because UpdateGroup removes groups only while the
                // army has more than one.
                if (groupIdx == 0) {
                    MoveCommand(army, army.groups.data[0].generalPos);
                }
            }
            else {
                PopulateNearbyBuildings(group);
                PopulateNearbyVillagers(group, availableVillagers);
                PopulateNeighborGroups(group);

                // Only player groups look for monsters; nearest living one within range.
                if (group.army.teamId == 0) {
                    var gRange = group.range.Sqr();
                    group.closestMonster = null;
                    float closestDist = float.MaxValue;
                    for (int k = 0, n = SiegeMonster.monsters.Count; k < n; k++) {
                        if (SiegeMonster.monsters[k].IsDead())
                            continue;
                        var dist = Mathff.DistSqrdXZ(SiegeMonster.monsters[k].lastPos, group.tilePos);
                        if (dist < closestDist && dist < gRange) {
                            closestDist = dist;
                            group.closestMonster = SiegeMonster.monsters[k];
                        }
                    }

                }

                if (group.selector) {
                    var scale = group.selector.transform.localScale;
                    var inSelection = InSelection(group.army);
                    var hovered = hoveredAnArmy == group.army;
                    // Rings grow at 25 per second while selected or hovered and shrink otherwise;
                    // Selecting mode wins over Highlighting when both hold.
                    if (inSelection || hovered) {
                        scale = Vector3.MoveTowards(scale, new Vector3(1, 1, 1), dt * 25);
                    } else {
                        scale = Vector3.MoveTowards(scale, new Vector3(0, 0, 0), dt * 25);
                    }
                    if (hovered) {
                        group.selector.mode = Selector.Mode.Highlighting;
                    }
                    if (inSelection) {
                        group.selector.mode = Selector.Mode.Selecting;
                    }
                    group.selector.transform.localScale = scale;
                    group.selector.transform.position = group.generalPos.xz();
                }

            }
        }
        for (int j = 0; j < unitCategories.Count; j++) {
            UnitCategory category = unitCategories[j];
            // Walks the whole pool, 1023 slots matching the array size, and skips units not in an
            // army.
            for (int i = 0, n = 1023; i < n; i++) {
                Unit unit = category.units[i];
                if (unit.group == null)
                    continue;

                float yOffset = 0;
                float stepOffset = 1;
                float tTimeSpd = 1;
                float spd = 5;
                float bounceAmt = 0.03f;

                Cell unitCell = World.inst.GetCellDataClamped(unit.pos);
                // Units on water without a path sink 0.4 and bob smaller and at half speed, as the
                // general does.
                if (unitCell != null && unitCell.Type == ResourceType.Water && unitCell.StructureGetCategoryHash() != pathHash) {
                    yOffset = -0.4f;
                    stepOffset = 0.35f;
                    tTimeSpd = 0.5f;
                }

                var bounce = Player.inst.walkBounce.Evaluate(unit.totalTime);
                yOffset += bounce * bounceAmt * stepOffset;

                unit.totalTime += dt * spd * tTimeSpd;
                if (unit.totalTime > 1) {
                    unit.totalTime = 0;
                }

                
                // Explicit Euler step on XZ: the position advances by the velocity from before
                // drag. For example, velocity 2, dt 0.02 and drag 1 move the unit 0.04 and leave
                // velocity 1.96.
                if (!unit.group.army.locked) {
                    ApplySoftRepel(unit, dt);

                    var velX = unit.velocity.x * dt;
                    var velZ = unit.velocity.z * dt;
                    unit.velocity.x += -velX * drag;
                    unit.velocity.z += -velZ * drag;

                    unit.pos.x += velX;
                    unit.pos.z += velZ;
                    unit.pos.y = yOffset;

                }

                // A carried villager rides at a fixed offset turned with the unit and is laid
                // sideways by 90 degrees about z.
                if (unit.kidnapCompleted && unit.kidnapTarget) {
                    Vector3 offset = unit.rot * new Vector3(0.1f, 0.2f, -0.06f);
                    unit.kidnapTarget.transform.localPosition = unit.pos + offset;
                    unit.kidnapTarget.transform.localRotation = unit.rot * Quaternion.Euler(0, 0, 90);
                }

                // The death sound plays only on the first frame of dying, since SetStatus ignores
                // repeats.
                if (unit.life <= 0) {
                    if (unit.status != Unit.Status.Dying) {
                        SfxSystem.inst.PlayFromBank("vikingdeath", unit.pos);
                    }
                    SetStatus(unit, Unit.Status.Dying);
                }
                // Last step for this unit, because a Dying unit past one second is released here
                // and loses its group.
                UpdateUnitState(unit, dt);

            }
        }

    }

    /// <summary>
    /// Runs after Update has moved every unit. It writes a matrix for each slot, then submits the
    /// whole pool per category. Free slots get m33 zeroed, a degenerate matrix, since every slot is
    /// drawn.
    /// </summary>
    void LateUpdate() {
        for (int j = 0; j < unitCategories.Count; j++) {
            UnitCategory category = unitCategories[j];
            for (int i = 0, n = unitCategories[j].matrices.Length; i < n; i++) {


                if (category.units[i].inUse) {

                    Mathff.SetTR(ref category.matrices[i], category.units[i].pos, category.units[i].rot);
                    // Weapon offset is turned with the body; the weapon's rotation adds the swing
                    // on top of body facing.
                    var weapPos = category.units[i].rot * unitCategories[j].weaponLocalOffset;
                    Mathff.SetTR(ref category.weapons[i], category.units[i].pos + weapPos,
                        category.units[i].rot * category.units[i].weaponRot);
                }
                else {
                    category.weapons[i].m33 = 0;
                    category.matrices[i].m33 = 0;
                }
            }
            if (SystemInfo.supportsInstancing) {
                // Without a count argument, each call submits the full array length, 1023
                // instances.
                Graphics.DrawMeshInstanced(
                    category.mesh, 0, category.mat, category.matrices
                );
                Graphics.DrawMeshInstanced(
                    category.weaponMesh, 0, category.mat, category.weapons
                );
            }
            else {
                for (int i = 0; i < category.matrices.Length; i++) {
                    Graphics.DrawMesh(category.mesh, category.matrices[i], category.mat, 0);
                }
                for (int i = 0; i < category.weapons.Length; i++) {
                    Graphics.DrawMesh(category.weaponMesh, category.weapons[i], category.mat, 0);
                }
            }
        }
    }
}
