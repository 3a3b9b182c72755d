/*
 * Runs one placed structure through placement, construction, worker-driven yield, damage and
 * repair, and save/load. Init must run before OnPlacement. After placement, Tick calls
 * UpdateConstruction until built. That step creates builder jobs and moves constructionProgress
 * toward resourceProgress, which AddBuildResource sets from deliveries. CompleteBuild runs when
 * progress reaches 1, and from then on UpdateYieldAndWorkers builds up yield and fires DoYield.
 * Materials that use the "Custom/Building" shader are kept in two parallel lists whose properties
 * show progress, open state, validity and damage. Other components on the same object hook in by
 * SendMessage names, and BuildingSaveData restores in two calls: Unpack, then UnpackStage2.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Assets;
using Assets.Code;
using Assets.Code.Interface;
using Assets.Code.Jobs;
using DG.Tweening;

/// <summary>
/// Overrides Tick to drive construction and yield, and implements IEmployer so
/// JobSystem.AddNewJob(this) can create jobs that belong to this building.
/// </summary>
public class Building : Tickable, IEmployer {
    /// <summary>
    /// Init gives this a new value and Unpack overwrites it with the saved one.
    /// GetPositionForPerson compares villager guids, not this one.
    /// </summary>
    public Guid guid;
    public string UniqueName = "<INSERT UNIQUE NAME>";
    public string CategoryName = "<INSERT CATEGORY, IF ANY>";
    public string FriendlyName = "<INSERT FRIENDLY NAME>";
    public string Description = "<INSERT DESCRIPTION HERE>";
    public string[] placementSounds;
    public string[] SelectionSounds;

    /// <summary>
    /// These hashes are cached from the strings in Init and are stale until Init runs.
    /// skillUsedHash is the key GetAvgSkill passes to FindSkill.
    /// </summary>
    internal int uniqueNameHash;
    internal int categoryHash;
    public GameObject DisplayModel;
    [HideInInspector]
    public bool StartedNewYieldThisFrame = true;

    public bool SubStructure;

    public string skillUsed = string.Empty;
    internal int skillUsedHash;
    public string thoughtOnBuilt = string.Empty;
    /// <summary>
    /// Cost is the build target. AddBuildResource compares CollectedForBuild against it per
    /// resource type to get resourceProgress.
    /// </summary>
    public Assets.Code.ResourceAmount Cost;
    public Assets.Code.ResourceAmount CollectedForBuild;
    public Vector3 size = new Vector3(1, 1, 1);
    /// <summary>
    /// Running sum of every entry in PromisedBuildResources: amounts villagers have pledged but not
    /// yet delivered. ResourcesNeededToFinishConstruction subtracts it from Cost.
    /// </summary>
    public ResourceAmount TotalPromisedBuildResources;
    /// <summary>
    /// One entry per PromiseResources call, keyed by villager. EndPromise removes all entries for a
    /// villager at once.
    /// </summary>
    List<PromisedBuildResource> PromisedBuildResources = new List<PromisedBuildResource>();


    public bool Stackable = false;
    public int StackHeight = 0;
    /// <summary>
    /// Only GruesomeVillagerDeath uses this, as a flat xz distance from the building's position.
    /// </summary>
    float maxDamageRadius = 1.5f;
    /// <summary>
    /// OnPlacement sets this to Time.time, so it holds the placement time, not the completion time.
    /// </summary>
    public float builtTime = float.NegativeInfinity;

    #region BUILD_SHADER_MAYBE_REMOVE

    public float BuildShaderMinYAdjustment = 0;
    public float BuildShaderMaxYAdjustment = 0;

    /// <summary>
    /// Parallel to fullMaterial: fullMaterial[i] is the per-renderer material of
    /// renderersWithBuildingShader[i]. Several loops index fullMaterial by this list's Count, so
    /// the two lists must stay the same length.
    /// </summary>
    internal List<Renderer> renderersWithBuildingShader = new List<Renderer>();
    internal List<Material> fullMaterial = new List<Material>();
    #endregion
    /// <summary>
    /// built is set only by CompleteBuild or Unpack. placed is set by OnPlacement or Unpack. Tick
    /// branches on both.
    /// </summary>
    bool built = false;
    bool placed = false;
    public Transform[] personPositions;
    public bool useSharedMaterialIfPossible = false;
    public bool showHappinessOverlay = false;
    /// <summary>
    /// Use the Open property to change this so the broadcast, the _Disabled value and the material
    /// choice stay in sync.
    /// </summary>
    bool open = true;
    public bool doBuildAnimation = true;

    /// <summary>
    /// RefreshCachedValues fills these. They are empty before placement, which is why GetCell and
    /// GetPositionForPerson fall back to a live World lookup.
    /// </summary>
    internal Cell cachedCell;
    internal Vector3 cachedPos;
    List<OneOffEffect> buildEffects = new List<OneOffEffect>(10);
    public float fireChance = 0.5f;

    /// <summary>
    /// Freezes only the constructionProgress update; builder jobs are still created and the visuals
    /// still refresh while paused.
    /// </summary>
    internal bool constructionPaused = false;

    public float BuildTimeAtMax = 5; //how many seconds construction takes with all allowed workers on it
    public int BuildAllowedWorkers = 5; //how many villagers can work on construction

    /// <summary>
    /// When set, UpdateConstruction counts only employees standing within 0.25 of their assigned
    /// position, and nobody counts while walking there.
    /// </summary>
    public bool BuildersRequiredOnLocation = false;

    /// <summary>
    /// Yield is scaled by actualYieldPercentage when sent with OnYieldResources, so partial
    /// staffing gives a partial payout.
    /// </summary>
    public ResourceAmount Yield;
    public float YieldInterval = 5;
	public int WorkersForFullYield = 1;
    public float YieldIntervalMod = 1f;
    /// <summary>
    /// Grows by dt / interval * worker percent each unpaused, open tick, and returns to 0 on every
    /// DoYield or ResetYield.
    /// </summary>
    internal float actualYieldPercentage = 0;
    /// <summary>
    /// Changed only by OnAssigned and OnUnAssigned. It feeds GetWorkerPercent and, during
    /// construction, the build speed.
    /// </summary>
    internal int WorkersAllocated = 0;


    /// <summary>
    /// During construction this also holds the BuilderJobs UpdateConstruction makes. It is emptied
    /// when construction finishes and in Shutdown.
    /// </summary>
    internal List<Job> jobs = new List<Job>();  //filled out by jobSystem
    SfxHandle buildSound = new SfxHandle(null);
    private float YieldTimer;
    /// <summary>
    /// Average delivered fraction of the non-gold cost types. It caps how far constructionProgress
    /// may move, so deliveries gate building speed.
    /// </summary>
    private float resourceProgress;
    [HideInInspector]
    public float constructionProgress;

	public bool PauseYield = false;

    List<OneOffEffect> upgradeFX = new List<OneOffEffect>();

	/// <summary>
	/// Init sets Life and ModifiedMaxLife to MaxLife. Damage lowers Life, and repair raises it but
	/// clamps it to ModifiedMaxLife.
	/// </summary>
	public float Life = 1;
	public float ModifiedMaxLife = 1;
	public float MaxLife = 1;

	/// <summary>
	/// xyz holds the first damage position. w grows by 0.25 per hit and falls by 0.25 per repair.
	/// The whole vector is tweened into _BreakPoint, and zero means no damage is recorded.
	/// </summary>
	Vector4 firstHit = Vector4.zero;


    /// <summary>
    /// Forwards the click to every component on this GameObject. No receiver is required, so
    /// buildings without a handler ignore it.
    /// </summary>
    internal void OnClickedIssue() {
        SendMessage("OnBuildingIssueClicked", SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Resets runtime state and caches the name hashes, so this must run before OnPlacement. Lists
    /// are cleared here so nothing from an earlier use of the object is kept.
    /// </summary>
    public void Init() {
        uniqueNameHash = UniqueName.GetHashCode();
        categoryHash = CategoryName.GetHashCode();
        skillUsedHash = skillUsed.GetHashCode();
        guid = Guid.NewGuid();

        Life = ModifiedMaxLife = MaxLife;
        showHappinessOverlay = false;
        built = false;
        placed = false;
        open = true;
        constructionPaused = false;
        constructionProgress = 0;
        resourceProgress = 0;
		firstHit = Vector4.zero;
        jobs.Clear();

        CollectedForBuild = default(ResourceAmount);
        TotalPromisedBuildResources = default(ResourceAmount);
        PromisedBuildResources.Clear();

        // The renderer scan happens only once per object, so later Init calls reuse the same
        // material instances and only reset the other state.
        if (renderersWithBuildingShader.Count == 0) {
            Renderer[] rends = transform.GetComponentsInChildren<Renderer>(true);

            for (int i = 0; i < rends.Length; i++) {

                Renderer rend = rends[i];
                // Reading rend.material makes a per-renderer copy in Unity, so the property
                // changes below affect only this building and not the shared asset.
                if (rend.material.shader.name == "Custom/Building") {
                    Material mat = rend.material;
                    mat.SetFloat("_Disabled", 0);
                    mat.SetFloat("_Invalid", 0);
                    mat.SetFloat("_WallProgress", 1);

                    // Extreme height limits stand in until OnPlacement or UpdateShaderHeight
                    // writes the real renderer bounds.
                    mat.SetFloat("_MinHeight", float.MinValue);
                    mat.SetFloat("_MaxHeight", float.MaxValue);
                    mat.SetVector("_BreakPoint", Vector4.zero);
                    mat.SetVector("_BreakOffset", Vector4.zero);
                    mat.SetFloat("_MinYAdjustment", BuildShaderMinYAdjustment);
                    mat.SetFloat("_MaxYAdjustment", BuildShaderMaxYAdjustment);

                    renderersWithBuildingShader.Add(rend);
                    fullMaterial.Add(mat);
                }
            }
        }

        // built was just reset to false, so this always picks the full per-renderer materials
        // here.
        UpdateMaterialSelection();
		
		SendMessage ("OnInit", SendMessageOptions.DontRequireReceiver);
    }

    public override void OnDisableInternal() {
        Shutdown();
        base.OnDisableInternal();
    }

    /// <summary>
    /// OnShutdown goes out first, so receivers still see the registered provider and jobs.
    /// Afterwards every job is removed from JobSystem and effects are stopped immediately.
    /// </summary>
    public void Shutdown() {
		
		SendMessage ("OnShutdown", SendMessageOptions.DontRequireReceiver);

        IResourceProvider prov = GetComponent<IResourceProvider>();
        if (prov != null) FreeResourceManager.inst.RemoveResourceProvider(prov);

        for (int i = 0; i < jobs.Count; i++) {
            JobSystem.inst.RemoveJob(jobs[i]);
        }
        jobs.Clear();

        KillEffects();
    }

    void OnDestroy() {
        KillEffects();
    }

    /// <summary>
    /// Whole yield cycles in one summer plus easy winter. For example, 60 + 30 seconds over an
    /// interval of 5 * 1 gives 18; any fraction is truncated.
    /// </summary>
    public int CyclesPerYear() {
        return (int)((Weather.inst.SummerTime + Weather.inst.WinterTimeEasy) / (GetTotalYieldInterval()));
    }

    /// <summary>
    /// A villager's slot is the index of their job in jobs. Slot 2 uses personPositions[2]. A
    /// missing job, an index past the array or a null slot falls back to the cell centre.
    /// </summary>
    public Vector3 GetPositionForPerson(Villager person) {
        int index = -1;
        for (int i = 0; i < jobs.Count; i++) {
            if (jobs[i].employee != null && jobs[i].employee.guid == person.guid) {
                index = i;
                break;
            }
        }

        Vector3 position = cachedCell != null ? cachedCell.Center : World.inst.GetCellData(transform.position).Center;
        if (index >= 0 && index < personPositions.Length && personPositions[index] != null) {
            position = personPositions[index].position;
        }

        return position;
    }

    //interface func
    string IEmployer.GetUsedSkill() { return skillUsed; }

    #region Open Close
    public bool IsBuilt() { return built; }
    public bool IsPlaced() { return placed; }

    /// <summary>
    /// Only a real change does anything. The broadcast goes out before open is updated, so
    /// listeners calling IsOpen during OnAnyBuildingOpenClose still read the old value.
    /// </summary>
    public bool Open {
        get {
            return open;
        }
        set {
            if (value != open) {
                Player.inst.buildingContainer.BroadcastMessage("OnAnyBuildingOpenClose", this, SendMessageOptions.DontRequireReceiver);
                open = value;
                for (int i = 0; i < fullMaterial.Count; i++) {
                    fullMaterial[i].SetFloat("_Disabled", open ? 0 : 1);
                }
                UpdateMaterialSelection();
            }
        }
    }

    /// <summary>
    /// Switches every shader renderer between the world's single shared material and its own
    /// material. The shared one cannot show per-building properties such as progress, damage or the
    /// disabled state.
    /// </summary>
    public void UpdateMaterialSelection() {
        for (int i = 0; i < renderersWithBuildingShader.Count; i++) {
            if (CanUseUniMaterial()) {
                renderersWithBuildingShader[i].material = World.inst.uniMaterial;
            } else {
                renderersWithBuildingShader[i].material = fullMaterial[i];
            }
        }
    }

    /// <summary>
    /// The shared material is allowed only for an open, built, undamaged building with no happiness
    /// overlay that has opted in through useSharedMaterialIfPossible.
    /// </summary>
    bool CanUseUniMaterial() {
        return open && built && Life >= ModifiedMaxLife && !showHappinessOverlay && useSharedMaterialIfPossible;
    }

    public bool IsOpen() { return open; }
    #endregion

    /// <summary>
    /// The work position depends on finding this villager as a job's employee. If no job lists them
    /// yet, SetWorkPosition gets the cell centre.
    /// </summary>
    public void OnAssigned(Villager p) {
        WorkersAllocated++;
        p.SetWorkPosition(GetPositionForPerson(p));
    }

    public void OnUnAssigned() {
        WorkersAllocated--;
    }

    /// <summary>
    /// Writes each renderer's world-space vertical bounds to its material; OnPlacement does the
    /// same on placement.
    /// </summary>
    public void UpdateShaderHeight() {
        for (int i = 0; i < renderersWithBuildingShader.Count; i++) {
            fullMaterial[i].SetFloat("_MinHeight", renderersWithBuildingShader[i].bounds.min.y);
            fullMaterial[i].SetFloat("_MaxHeight", renderersWithBuildingShader[i].bounds.max.y);
        }
    }

    public void SetScaffoldOverride(bool on) {
        for (int i = 0; i < fullMaterial.Count; i++) {
            fullMaterial[i].SetFloat("_ScaffoldMaxOverride", on ? 1 : 0);
        }
    }

    public void SetValid(bool valid) {
        for (int i = 0; i < fullMaterial.Count; i++) {
            fullMaterial[i].SetFloat("_Invalid", valid ? 0 : 1);
        }
    }

    /// <summary>
    /// Compares the x and z footprint with a 0.001 tolerance, since the sizes are floats set in the
    /// inspector.
    /// </summary>
    public bool IsSquare() {
        return Mathf.Abs(size.x - size.z) < .001f;
    }

    public delegate void EvaluateCell(int x, int z, Cell cell);
    /// <summary>
    /// Calls Func for each grid cell under the footprint, starting at the snapped position. Square
    /// footprints are not rotated and always extend toward +x and +z. Cells for which GetCellData
    /// returns null are skipped.
    /// </summary>
    public void ForEachTileInBounds(EvaluateCell Func) {
		Vector3 pos = World.inst.SnapToGrid2DR(transform.position);
		Transform offset = transform.GetChild(0);
		int sizeX = Mathf.RoundToInt(size.x);
		int sizeZ = Mathf.RoundToInt(size.z);
		for(int x = 0; x < sizeX; ++x) {
		for(int z = 0; z < sizeZ; ++z) {
			Vector3 cPos = new Vector3(x, 0, z);
			// Rotation follows the first child. With a 90 degree yaw, offset (1,0,0) becomes about
			// (0,0,-1), so the tiles run toward -z.
			if (!IsSquare()) cPos = offset.transform.rotation * cPos;
			int cx = Mathf.RoundToInt(pos.x+cPos.x);
			int cz = Mathf.RoundToInt(pos.z+cPos.z);
			Cell cell = World.inst.GetCellData(cx,cz);
			if(cell != null)
				Func(cx, cz, cell);
		}}
    }

    /// <summary>
    /// The absolute value keeps a rotated size positive. A (2,1,3) size under a 90 degree yaw gives
    /// about (3,1,2).
    /// </summary>
    public Vector3 GetBounds() {
		Vector3 val = transform.GetChild(0).transform.rotation * size;
		return new Vector3(
			Mathf.Abs(val.x),
			Mathf.Abs(val.y),
			Mathf.Abs(val.z));
    }

    /// <summary>
    /// Gives the inclusive grid rectangle covered by the footprint, clamped to the world grid.
    /// </summary>
    public void GetBoundingFootprint(out int minX, out int minZ, out int maxX, out int maxZ) {
		// The far-corner offset is size minus 1 because the anchor cell is itself part of the
		// footprint.
		Vector3 bounds = IsSquare() ?
            new Vector3(size.x - 1,0,size.z - 1) :
            transform.GetChild(0).transform.rotation * new Vector3(size.x - 1,0,size.z - 1);
        
		int x,z;
		World.inst.ToGridCoord(transform.position,out x,out z);
		
        // Example: anchor (10,10), size (2,1,3) with a 90 degree yaw. (1,0,2) rotates to (2,0,-1),
        // so the corner is (12,9). That gives min (10,9) and max (12,10). RoundToInt absorbs float
        // error from the rotation.
        int cornerX = x+Mathf.RoundToInt(bounds.x);
        int cornerZ = z+Mathf.RoundToInt(bounds.z);

        int minXBounds = (x > cornerX) ? cornerX : x;
        int minZBounds = (z > cornerZ) ? cornerZ : z;
        int maxXBounds = (x < cornerX) ? cornerX : x;
        int maxZBounds = (z < cornerZ) ? cornerZ : z;

        minX = Mathf.Max(minXBounds,0);
        minZ = Mathf.Max(minZBounds,0);
        maxX = Mathf.Min(maxXBounds,World.inst.GridWidth-1);
        maxZ = Mathf.Min(maxZBounds,World.inst.GridHeight- 1);
    }

    /// <summary>
    /// Must run again after the transform moves, as Unpack does after setting positions; otherwise
    /// GetCell keeps returning the old cell.
    /// </summary>
    internal void RefreshCachedValues() {
        cachedPos = transform.position;
        cachedCell = World.inst.GetCellData(cachedPos);
    }

    /// <summary>
    /// Marks the building placed and sets up the construction visuals. Construction itself advances
    /// in Tick.
    /// </summary>
    public void OnPlacement() {
        RefreshCachedValues();

        placed = true;
        builtTime = Time.time;

        SendMessage("OnBuildingPlacement", SendMessageOptions.DontRequireReceiver);

        for (int i = 0; i < renderersWithBuildingShader.Count; i++) {
            fullMaterial[i].SetFloat("_WallProgress", constructionProgress);
            fullMaterial[i].SetFloat("_MinHeight", renderersWithBuildingShader[i].bounds.min.y);
            fullMaterial[i].SetFloat("_MaxHeight", renderersWithBuildingShader[i].bounds.max.y);
        }
        // Dust effects start only for a fresh build; a restored partial build with progress above
        // zero gets none.
        if (constructionProgress <= 0) {
            ForEachTileInBounds((x, z, cell) => {
                OneOffEffect ef = EffectsMan.inst.BuildEffect.CreateAndPlay(new Vector3(x, transform.position.y, z));
                ef.AllowRelease = true;
                buildEffects.Add(ef);
            });
        }

        // If the cost holds neither Stone nor Tree, the resource cap is fully open at 1 until
        // AddBuildResource recomputes it.
        if (Cost.Get(FreeResourceType.Stone) == 0 && Cost.Get(FreeResourceType.Tree) == 0) {
            resourceProgress = 1;
        }

        if (Application.isEditor) {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                AddBuildResource(Cost);//instabuild in the editor for convenience
            }
        }

        // Without the build animation, construction finishes at once, whatever resources have been
        // delivered.
        if (!doBuildAnimation) {
            for (int i = 0; i < fullMaterial.Count; i++) {
                fullMaterial[i].SetFloat("_WallProgress", 1);
            }
            CompleteBuild();
            KillEffects();
        } else {
            GameUI.inst.UpdateVisibilityForSelectedCellUI();
        }
    }

    public Cell GetCell() {
        return cachedCell == null ? World.inst.GetCellData(transform.position) : cachedCell;
    }

    public float GetTotalYieldInterval() {
        return YieldInterval * YieldIntervalMod;
    }

	/// <summary>
	/// Example: 2 allocated of 4 wanted gives 0.5, and extra workers push it above 1. Tick runs the
	/// yield update only when WorkersForFullYield is above 0.
	/// </summary>
	public float GetWorkerPercent() {
		return WorkersAllocated/(float)WorkersForFullYield;
    }

	/// <summary>
	/// Averages the skill of filled jobs only. Skills 0.4 and 0.8 give 0.6, so DoSkillBonus returns
	/// true; with no employees the result is 0.
	/// </summary>
	public float GetAvgSkill() {
        float skill = 0;
        int skillwork = 0;
        for (int i = 0; i < jobs.Count; i++) {
            if (jobs[i].employee != null) {

                skill += jobs[i].employee.FindSkill(skillUsedHash);
                skillwork++;
            }
        }

        if (skillwork > 0) //don't divide by 0
            skill /= skillwork;
        return skill;
    }

	public bool DoSkillBonus() {
        return GetAvgSkill() > 0.5f;
    }

    /// <summary>
    /// Adds the delivery, then recomputes resourceProgress from the running total. Example: cost
    /// Tree 10, Stone 4; delivered Tree 5, Stone 4 gives (0.5 + 1) / 2 = 0.75. Gold is left out,
    /// and a cost with no non-gold types counts as 1.
    /// </summary>
    public void AddBuildResource(ResourceAmount amount) {
        CollectedForBuild.Add(amount);
        ResourceAmount cost = Cost;

        ResourceAmount delivered = CollectedForBuild;
        int divideby = 0;

        resourceProgress = 0;
        // Walks resource types 0 through 7 by enum value; only types with a positive cost take
        // part in the average.
        for (int i = 0; i < 8; i++) {
            FreeResourceType t = (FreeResourceType)i;
            if (cost.Get(t) > 0) {
                if (t != FreeResourceType.Gold) {
                    resourceProgress += delivered.Get(t) / (float)cost.Get(t);
                    divideby++;
                }
            }
        }
        resourceProgress = divideby > 0 ? resourceProgress / divideby : 1;
    }

    public bool HasEnoughToBuild() {
        return CollectedForBuild >= Cost;
    }

    /// <summary>
    /// Every call adds a new entry, so several promises from the same villager pile up until
    /// EndPromise clears them together.
    /// </summary>
    public void PromiseResources(FreeResourceType type, int num, Villager villager) {
            ResourceAmount thisPromise = ResourceAmount.Make(type, num);
            PromisedBuildResources.Add(new PromisedBuildResource { promiser = villager, amount = thisPromise });
            TotalPromisedBuildResources.Add(thisPromise);
    }

    /// <summary>
    /// Sums all of this villager's promise entries, takes the sum off the running total, then
    /// removes those entries. A villager with no promises subtracts an empty amount.
    /// </summary>
    public void EndPromise(Villager villager) {
        // Find all promises by villager in PromisedBuildResources
        List<PromisedBuildResource> promises = (from x in PromisedBuildResources where x.promiser == villager select x).ToList();
        TotalPromisedBuildResources.TrySubtract(promises.Aggregate(new ResourceAmount(), (sum, next) => { sum.Add(next.amount); return sum; }));

        //Okay so it's not an elegant solution
        //but we don't need to use the array version again
        for (int i = 0; i < promises.Count; i++) {
            PromisedBuildResources.Remove(promises[i]);
        }
    }

    /// <summary>
    /// Example: Cost Tree 10, collected 4 and promised 3 gives Tree 3 still to request. The gold
    /// entry is forced to 0 whatever was owed.
    /// </summary>
    public ResourceAmount ResourcesNeededToFinishConstruction() {
        ResourceAmount total = new ResourceAmount();
        total.Add(TotalPromisedBuildResources);
        total.Add(CollectedForBuild);
        ResourceAmount difference = Cost - total;
        //Assume villagers always have enough gold to fix the problem.
        difference.Set(FreeResourceType.Gold, 0);
        return difference;
    }

    //Used when issuing "collection calls"
    //Silly to subtract so many things from the promise/collected
    //Instead we want to account for all the resources that have not been collected yet.
    //so we also keep track of the total resources that have not been collected.
    //This amount is equal to the Cost - TotalCollected
    public ResourceAmount ResourcesNotCollected() {
        return Cost - CollectedForBuild;
    }

    /// <summary>
    /// Fraction of the current yield cycle gone by. With an interval of 5 and a timer of 2, this is
    /// 0.4.
    /// </summary>
    public float GetYieldProgress() {
        return YieldTimer / GetTotalYieldInterval();
    }

    /// <summary>
    /// A placed, unbuilt building only advances construction. A built building with a nonzero
    /// worker need advances yield, and one that is neither does nothing beyond the snow update.
    /// </summary>
    public override void Tick(float dt) {
        base.Tick(dt);

        if (placed && !built) {
            UpdateConstruction(dt);
        } else if (built && WorkersForFullYield > 0) {
            UpdateYieldAndWorkers(dt);
        }

        // Snow is written only while the building's own materials are on screen; the shared
        // material is left alone.
        if (!CanUseUniMaterial()) {
            for (int i = 0; i < renderersWithBuildingShader.Count; i++) {
                fullMaterial[i].SetFloat("_Snow", TerrainGen.inst.GetSnowFade());
            }
        }
    }

    void UpdateConstruction(float dt) {
        // A negative build time means the building finishes on its first construction tick.
        if (BuildTimeAtMax < 0) {
            CompleteBuild();
            KillEffects();
        } else {
            // Builder jobs are added only after the structure below is built. Each time the check
            // passes, BuildAllowedWorkers BuilderJobs are registered with JobSystem and kept in
            // jobs.
            if (jobs.Count < BuildAllowedWorkers && World.inst.BuildingBelowIsBuilt(this)) {
                for (int i = 0; i < BuildAllowedWorkers; i++) {
                    BuilderJob newJob = new BuilderJob(this);
                    JobSystem.inst.AddNewJob(newJob);
                    jobs.Add(newJob);
                }
            }

            float workerCount;
            if (BuildersRequiredOnLocation) {
                workerCount = 0;
                foreach (Job j in jobs) {
					if (j.employee != null && Vector3.Distance(j.employee.pos, GetPositionForPerson(j.employee)) < 0.25f)
                        workerCount++;
                }
            } else {
                // At least one worker is always counted here, so construction moves even when
                // nobody is assigned.
                workerCount = Mathf.Max(WorkersAllocated, 1);
            }

            // Example: dt 0.1, BuildTimeAtMax 5, 5 allowed, 2 working gives 0.1 / 5 * 0.4 = 0.008
            // per tick. A full crew finishes in 5 seconds and a single worker in 25.
            float progressStep = dt / BuildTimeAtMax * (workerCount / BuildAllowedWorkers);

            if (!constructionPaused) {
                // MoveTowards stops at resourceProgress, so construction cannot outrun deliveries.
                // At 0.75 delivered it stalls at 0.75.
                constructionProgress = Mathf.MoveTowards(constructionProgress, resourceProgress, progressStep);
            }
            if (doBuildAnimation) {
                for (int i = 0; i < renderersWithBuildingShader.Count; i++) {
                    // The walls never show below 0.2, so a just-started site is still visible.
                    fullMaterial[i].SetFloat("_WallProgress", Mathf.Clamp(constructionProgress, 0.2f, 1));
                }
                MeshRenderer rend = transform.GetComponentInChildren<MeshRenderer>();
                for (int i = 0; i < buildEffects.Count; i++) {
                    Vector3 pos = buildEffects[i].transform.position;
                    // Build dust rises with progress between the bottom and top of the first
                    // MeshRenderer found.
                    pos.y = Mathf.Lerp(rend.bounds.min.y, rend.bounds.max.y, constructionProgress);
                    buildEffects[i].transform.position = pos;
                }
            }

            // On completion, builder jobs are dropped before CompleteBuild runs. That leaves jobs
            // empty, so the first yield update fills it with generic jobs through TryAddJobs.
            if (constructionProgress >= 1) {
                for (int i = 0; i < renderersWithBuildingShader.Count; i++) {
                    fullMaterial[i].SetFloat("_WallProgress", 1);




                }
                KillEffects();
                for (int i = 0; i < jobs.Count; i++) {
                    JobSystem.inst.RemoveJob(jobs[i]);
                }
                jobs.Clear();
                CompleteBuild();
                Player.inst.buildingContainer.BroadcastMessage("OnAnyBuildingFinishedBuilt", this, SendMessageOptions.DontRequireReceiver);
                if (GetCell() == GameUI.inst.GetCellSelected()) {
                    GameUI.inst.UpdateVisibilityForSelectedCellUI();
                }
            }
        }
    }

    /// <summary>
    /// Sets built, tells components with OnBuilt, and may switch to the shared material. It
    /// registers the resource provider only if it is not already registered, so calling it twice
    /// does not add the provider twice.
    /// </summary>
    public void CompleteBuild() {
        built = true;
        SendMessage("OnBuilt", SendMessageOptions.DontRequireReceiver);
        UpdateMaterialSelection();

        IResourceProvider prov = GetComponent<IResourceProvider>();
        if (prov != null && !FreeResourceManager.inst.Contains(prov)) FreeResourceManager.inst.AddResourceProvider(prov);
        Player.inst.CalcMaxResources();
    }

    /// <summary>
    /// A coroutine: it hides the given object, stops and forgets the upgrade effects, and finishes
    /// after one frame.
    /// </summary>
    public IEnumerator AnimateUpgrade(float time, GameObject ObjToDisable) {
        ObjToDisable.SetActive(false);
        for (int i = 0; i < upgradeFX.Count; i++) {
            upgradeFX[i].Stop();
        }
        upgradeFX.Clear();
        yield return null;
    }

	public int GetDesiredWorkerCount() {
        return WorkersForFullYield;
    }

    /// <summary>
    /// Components get OnAddJobs first, and any jobs they add count toward the target. The loop then
    /// adds generic jobs from JobSystem until there are WorkersForFullYield of them.
    /// </summary>
    void TryAddJobs() {
        if (WorkersForFullYield > jobs.Count) {
			SendMessage ("OnAddJobs",this,SendMessageOptions.DontRequireReceiver);
            while (WorkersForFullYield > jobs.Count) {
                jobs.Add(JobSystem.inst.AddNewJob(this));
            }
        }
    }

	/// <summary>
	/// Example: interval 5 with 1 of 2 workers adds 0.1 per second to actualYieldPercentage. After
	/// just over 5 seconds, DoYield sends about half of Yield. While paused or closed, the timer
	/// does not advance.
	/// </summary>
	void UpdateYieldAndWorkers(float dt){
		StartedNewYieldThisFrame = false;
        TryAddJobs();

        
        if(!PauseYield && open) {
            actualYieldPercentage += dt / GetTotalYieldInterval() * GetWorkerPercent();
            YieldTimer += dt;

            if (YieldTimer > GetTotalYieldInterval()) {
                DoYield();
            }
        }
	}

    /// <summary>
    /// Starts a build effect on each footprint cell and keeps it in upgradeFX so AnimateUpgrade or
    /// KillEffects can stop it.
    /// </summary>
    void UpgradeTo() {
        ForEachTileInBounds((x, z, c) => {
            OneOffEffect ef = EffectsMan.inst.BuildEffect.CreateAndPlay(c.Position);
            ef.AllowRelease = true;
            upgradeFX.Add(ef);
        });
    }

    /// <summary>
    /// Sends the scaled Yield to components through OnYieldResources, then starts a new cycle from
    /// zero.
    /// </summary>
    public void DoYield() {
        StartedNewYieldThisFrame = true;
        SendMessage("OnYieldResources", Yield * actualYieldPercentage, SendMessageOptions.DontRequireReceiver);
        YieldTimer = 0;
        actualYieldPercentage = 0;
    }
    public void ResetYield() {
        YieldTimer = 0;
        actualYieldPercentage = 0;
    }

    /// <summary>
    /// Build effects are null-checked with Unity's destroyed-object test before stopping; upgrade
    /// effects are stopped directly.
    /// </summary>
    private void KillEffects() {
        for (int i = 0; i < buildEffects.Count; i++) {
            if (buildEffects[i]) {
                buildEffects[i].StopImmediately();
            }
        }
        buildEffects.Clear();
        for (int i = 0; i < upgradeFX.Count; i++) {
            upgradeFX[i].StopImmediately();
        }
        upgradeFX.Clear();
    }

    /// <summary>
    /// Uses the first child, the same transform that holds rotation and takes the damage punch.
    /// </summary>
    public Vector3 Center() {
        return transform.GetChild(0).position;
    }

    public bool IsDestroyed(){ 
		return Life <= 0;
	}
	
	public float GetDamage(){ 
		return ModifiedMaxLife - Life;
	}
	
	/// <summary>
	/// Shrinks the break radius in w by 0.25 and tweens it back to the materials. At full life the
	/// break point is cleared so the next hit starts fresh.
	/// </summary>
	void RepairInternal(float amount){
		Life+=amount;
		Life = Mathf.Clamp(Life, 0, ModifiedMaxLife);
        firstHit.w -= .25f;
        for (int i = 0; i < fullMaterial.Count; i++) {
            fullMaterial[i].DOVector(firstHit, "_BreakPoint", .2f);
		}
		if (Life == ModifiedMaxLife) {
            firstHit = Vector4.zero;
        }
		
		UpdateMaterialSelection();
	}
	
	/// <summary>
	/// Repairs this building and every other "castleblock" on the same cell by the same amount,
	/// with one puff at this building's centre.
	/// </summary>
	public void Repair(float amount){
		RepairInternal(amount);
		
		EffectsMan.inst.BuildPuff.CreateAndPlay(Center());
		
		List<Building> bldgs = GetCell().OccupyingStructure;
        //get all the building underneath this one
        for (int i = 0; i < bldgs.Count; i++) {
            Building b = bldgs[i];
            
            if (b != this && b.UniqueName == "castleblock") {
                b.RepairInternal(amount);
            }
        }
	}

	/// <summary>
	/// Applies the damage with propagation, then plays a hit sound. The listed stone-type names get
	/// the stone bank, and all other buildings get the wood bank.
	/// </summary>
	public void TakeDamage(float dmg, Vector3 pos, string attackerName) {
        TakeDamageInternal(dmg, pos, true, attackerName);

        if (UniqueName == "castleblock" || UniqueName == "church" || UniqueName == "throneroom" || UniqueName == "chamberofwar" || UniqueName == "greathall" || UniqueName == "hospital" || UniqueName == "library") {
            SfxSystem.inst.PlayFromBank("OgreStrikeStone", transform.position, null);
        } else if (UniqueName == "well") {
            SfxSystem.inst.PlayFromBank("OgreStrikeWood", transform.position, null);
        } else {
            SfxSystem.inst.PlayFromBank("OgreStrikeWood", transform.position, null);
        }
	}
	
	/// <summary>
	/// Buildings already at zero life ignore further hits. Each hit widens the break radius by
	/// 0.25, flashes three times (0.3 seconds in all), and nudges the model 0.3 units away from the
	/// hit while it still has life.
	/// </summary>
	void TakeDamageInternal(float dmg, Vector3 damagePos, bool updateBrothers, string attackerName){
		if(Life <= 0) return; 
		
		Life-=dmg;
		
		UpdateMaterialSelection();

        // Only the first hit position is kept, so later hits grow the break around that point
        // instead of moving it.
        if (firstHit == Vector4.zero) {
            firstHit = damagePos;
        }
        firstHit.w += .25f;
        for (int i = 0; i < fullMaterial.Count; i++) {
            fullMaterial[i].DOVector(firstHit, "_BreakPoint", 0.2f);

            Sequence damageFlash = DOTween.Sequence();
            for (int flash = 0; flash < 3; flash++) {
                damageFlash.Append(fullMaterial[i].DOFloat(1, "_DamageFlash", 0.05f));
                damageFlash.Append(fullMaterial[i].DOFloat(0, "_DamageFlash", 0.05f));
            }

            var offset = transform.GetChild(0);
            Vector3 oldPostionOffset = offset.position;	
			// The push is flattened to the ground plane so the model slides sideways and never
			// lifts.
			Vector3 away = (oldPostionOffset - damagePos).normalized*0.3f;
			away.y = 0;
			
			if(Life > 0) {
				Material mat = fullMaterial[i];
				Sequence punch = DOTween.Sequence();
				punch.Append(offset.DOMove(oldPostionOffset+away, 0.075f));
				punch.Append(offset.DOMove(oldPostionOffset, 0.075f));
				punch.OnUpdate(() => {
				 	// The shader gets the model's current displacement so the break pattern moves
				 	// with the punch.
				 	mat.SetVector("_BreakOffset", oldPostionOffset-offset.position);
				});
			}
        }

        // Only the outer call passes updateBrothers as true. Castleblocks on the cell are damaged
        // with false, so they do not pass damage on again, log, or start their own collapse.
        if (updateBrothers) {
            List<Building> bldgs = GetCell().OccupyingStructure;
            //get all the building underneath this one
            for (int i = 0; i < bldgs.Count; i++) {
                Building b = bldgs[i];

                if (b != this && b.UniqueName == "castleblock") {
                    b.TakeDamageInternal(dmg, damagePos, false, attackerName);
                }
            }
			
			// Destruction is logged and a collapse is started only from the outer call, naming the
			// cell's topmost structure rather than this one.
			if(Life <= 0){
				KingdomLog.TryLog("buildingbreak", attackerName + " has destroyed a " + GetCell().TopMostStructure.FriendlyName, KingdomLog.LogStatus.Warning, 0f, Center().xz());				
				BuildingStackCollapse bsc = gameObject.AddComponent<BuildingStackCollapse>();
				bsc.Collapse(GetCell());
			}
        }
    }

    /// <summary>
    /// Kills employees whose flat xz distance from the building position is under maxDamageRadius
    /// (1.5 by default); employees farther away survive.
    /// </summary>
    public void GruesomeVillagerDeath() {
        for (int i = 0; i < jobs.Count; i++) {
            if (jobs[i].employee != null) {
                float distance = Vector3.Distance(transform.position.xz(), jobs[i].employee.pos.xz());
                if (distance < maxDamageRadius)
                    Player.inst.DestroyPerson(jobs[i].employee);
            }
        }
    }

    /// <summary>
    /// Saved form of a Building. Unpack restores its core fields, and UnpackStage2 then restores
    /// component data and jobs.
    /// </summary>
    [Serializable]
    public class BuildingSaveData : SaveClass<Building, BuildingSaveData> {
        public Guid guid;
        public string uniqueName;

        public SerializableVector3 globalPosition;
        public SerializableVector3 localPosition;
        public SerializableQuaternion rotation;

        public ResourceAmount CollectForBuild;

        public bool built;
        public bool placed;
        public bool open;
        public bool doBuildAnimation = true;
        public bool constructionPaused;
        public float constructionProgress;
        public float actualYieldPercentage;
        public float yieldTimer;
        public float life;
        public float ModifiedMaxLife;

        /// <summary>
        /// Stored as objects and sorted back by runtime type checks in UnpackStage2, so each type
        /// tested in Pack needs a matching branch there.
        /// </summary>
        public List<object> components = new List<object>();
        public List<object> jobs = new List<object>();

		public BuildingSaveData(){}
        /// <summary>
        /// Packs data for each listed component type found on the building. Jobs are packed by
        /// concrete type, and any other job falls back to the generic job data.
        /// </summary>
        public override BuildingSaveData Pack(Building b) {
            if (b.GetComponent<Home>())
                components.Add(new Home.HomeSaveData().Pack(b.GetComponent<Home>()));
            if (b.GetComponent<Field>())
                components.Add(new Field.FieldSaveData().Pack(b.GetComponent<Field>()));
            if (b.GetComponent<Upgradeable>())
                components.Add(new Upgradeable.UpgradeableSaveData().Pack(b.GetComponent<Upgradeable>()));
            if (b.GetComponent<Orchard>())
                components.Add(new Orchard.OrchardSaveData().Pack(b.GetComponent<Orchard>()));
            if (b.GetComponent<Quarry>())
                components.Add(new Quarry.QuarrySaveData().Pack(b.GetComponent<Quarry>()));
            if (b.GetComponent<IronMine>())
                components.Add(new IronMine.IronMineSaveData().Pack(b.GetComponent<IronMine>()));
            if (b.GetComponent<Forester>())
                components.Add(new Forester.ForesterSaveData().Pack(b.GetComponent<Forester>()));
            if (b.GetComponent<Stockpile>())
                components.Add(new Stockpile.StockpileSaveData().Pack(b.GetComponent<Stockpile>()));
            if (b.GetComponent<Keep>())
                components.Add(new Keep.KeepSaveData().Pack(b.GetComponent<Keep>()));
            if (b.GetComponent<Assets.Pier>())
                components.Add(new Assets.Pier.PierSaveData().Pack(b.GetComponent<Assets.Pier>()));
            if (b.GetComponent<Granary>())
                components.Add(new Granary.GranarySaveData().Pack(b.GetComponent<Granary>()));
            if (b.GetComponent<CharcoalMaker>())
                components.Add(new CharcoalMaker.CharcoalMakerSaveData().Pack(b.GetComponent<CharcoalMaker>()));
            if (b.GetComponent<Moat>())
                components.Add(new Moat.MoatSaveData().Pack(b.GetComponent<Moat>()));
            if (b.GetComponent<Baker>())
                components.Add(new Baker.BakerSaveData().Pack(b.GetComponent<Baker>()));
            if (b.GetComponent<Blacksmith>())
                components.Add(new Blacksmith.BlacksmithSaveData().Pack(b.GetComponent<Blacksmith>()));
            if (b.GetComponent<Market>())
                components.Add(new Market.MarketSaveData().Pack(b.GetComponent<Market>()));
            if (b.GetComponent<Library>())
                components.Add(new Library.LibrarySaveData().Pack(b.GetComponent<Library>()));
            if (b.GetComponent<DestructionCrew>())
                components.Add(new DestructionCrew.DestructionCrewSaveData().Pack(b.GetComponent<DestructionCrew>()));
            if (b.GetComponent<Barracks>())
                components.Add(new Barracks.BarracksSaveData().Pack(b.GetComponent<Barracks>()));
            if (b.GetComponent<ChamberOfWar>())
                components.Add(new ChamberOfWar.ChamberOfWarSaveData().Pack(b.GetComponent<ChamberOfWar>()));

            foreach(Job j in b.jobs){
                if(j is HarvesterJob)
                    jobs.Add(new HarvesterJob.HarvesterJobSaveData().Pack(j as HarvesterJob));
                else if(j is BuilderJob)
                    jobs.Add(new BuilderJob.BuilderJobSaveData().Pack(j as BuilderJob));
                else if(j is FreeResourceGathererJob)
                    jobs.Add(new FreeResourceGathererJob.FreeResourceGathererJobSaveData().Pack(j as FreeResourceGathererJob));
                else if(j is WoodCutterJob)
                    jobs.Add(new WoodCutterJob.WoodCutterJobSaveData().Pack(j as WoodCutterJob));
                else if(j is HealerJob)
                    jobs.Add(new HealerJob.HealerJobSaveData().Pack(j as HealerJob));
                else
                jobs.Add(new Job.GenericJobSaveData().Pack(j));
            }
			
			guid = b.guid;
            uniqueName = b.UniqueName;
            rotation = b.transform.GetChild(0).rotation;
            globalPosition = b.transform.position;
            localPosition = b.transform.GetChild(0).localPosition;
            built = b.built;
            placed = b.placed;
            open = b.open;
            doBuildAnimation = b.doBuildAnimation;
            constructionPaused = b.constructionPaused;
            constructionProgress = b.constructionProgress;
            actualYieldPercentage = b.actualYieldPercentage;
            yieldTimer = b.YieldTimer;
            life = b.Life;
            ModifiedMaxLife	= b.ModifiedMaxLife;
            CollectForBuild = b.CollectedForBuild;

            return this;
        }
		/// <summary>
		/// The transform is set before RefreshCachedValues so the cached cell matches the loaded
		/// position.
		/// </summary>
		public override Building Unpack(Building b) {
            b.guid = guid;
            b.transform.position = globalPosition;
            b.transform.GetChild(0).rotation = rotation;
            b.transform.GetChild(0).localPosition = localPosition;
            b.RefreshCachedValues();
            b.built = built;
            b.placed = placed;
            // Going through the Open property means a saved closed state also broadcasts and sets
            // _Disabled. A saved open state changes nothing after Init.
            b.Open = open;
            b.doBuildAnimation = doBuildAnimation;
            b.constructionPaused = constructionPaused;
            b.constructionProgress = constructionProgress;
            b.actualYieldPercentage = actualYieldPercentage;
            b.YieldTimer = yieldTimer;
            b.Life = life;
            b.ModifiedMaxLife = ModifiedMaxLife;
            // This adds onto CollectedForBuild (left at default by Init) and also recomputes
            // resourceProgress, which is not saved.
            b.AddBuildResource(CollectForBuild);
            return b;
        }

        /// <summary>
        /// Registers the job with JobSystem and this building, as runtime code does, before its
        /// saved data is applied.
        /// </summary>
        void AddJob(Building b, Job j) {
            JobSystem.inst.AddNewJob(j);
            b.jobs.Add(j);
        }

        /// <summary>
        /// Recreates each saved job with a fresh instance tied to this building and registers it
        /// before unpacking its data. For a built building, it then kills effects and re-registers
        /// the resource provider.
        /// </summary>
        public Building UnpackStage2(Building b) {
            for (int i = 0; i < components.Count; i++) {
                if (components[i] is Home.HomeSaveData)
                    (components[i] as Home.HomeSaveData).Unpack(b.GetComponent<Home>());
                else if (components[i] is Field.FieldSaveData)
                    (components[i] as Field.FieldSaveData).Unpack(b.GetComponent<Field>());
                else if (components[i] is Upgradeable.UpgradeableSaveData)
                    (components[i] as Upgradeable.UpgradeableSaveData).Unpack(b.GetComponent<Upgradeable>());
                else if (components[i] is Orchard.OrchardSaveData)
                    (components[i] as Orchard.OrchardSaveData).Unpack(b.GetComponent<Orchard>());
                else if (components[i] is Quarry.QuarrySaveData)
                    (components[i] as Quarry.QuarrySaveData).Unpack(b.GetComponent<Quarry>());
                else if (components[i] is IronMine.IronMineSaveData)
                    (components[i] as IronMine.IronMineSaveData).Unpack(b.GetComponent<IronMine>());
                else if (components[i] is Forester.ForesterSaveData)
                    (components[i] as Forester.ForesterSaveData).Unpack(b.GetComponent<Forester>());
                else if (components[i] is Stockpile.StockpileSaveData)
                    (components[i] as Stockpile.StockpileSaveData).Unpack(b.GetComponent<Stockpile>());
                else if (components[i] is Keep.KeepSaveData)
                    (components[i] as Keep.KeepSaveData).Unpack(b.GetComponent<Keep>());
                else if (components[i] is Assets.Pier.PierSaveData)
                    (components[i] as Assets.Pier.PierSaveData).Unpack(b.GetComponent<Assets.Pier>());
                else if (components[i] is Granary.GranarySaveData)
                    (components[i] as Granary.GranarySaveData).Unpack(b.GetComponent<Granary>());
                else if (components[i] is CharcoalMaker.CharcoalMakerSaveData)
                    (components[i] as CharcoalMaker.CharcoalMakerSaveData).Unpack(b.GetComponent<CharcoalMaker>());
                else if (components[i] is Moat.MoatSaveData)
                    (components[i] as Moat.MoatSaveData).Unpack(b.GetComponent<Moat>());
                else if (components[i] is Baker.BakerSaveData)
                    (components[i] as Baker.BakerSaveData).Unpack(b.GetComponent<Baker>());
                else if (components[i] is Blacksmith.BlacksmithSaveData)
                    (components[i] as Blacksmith.BlacksmithSaveData).Unpack(b.GetComponent<Blacksmith>());
                else if (components[i] is Market.MarketSaveData)
                    (components[i] as Market.MarketSaveData).Unpack(b.GetComponent<Market>());
                else if (components[i] is Library.LibrarySaveData)
                    (components[i] as Library.LibrarySaveData).Unpack(b.GetComponent<Library>());
                else if (components[i] is DestructionCrew.DestructionCrewSaveData)
                    (components[i] as DestructionCrew.DestructionCrewSaveData).Unpack(b.GetComponent<DestructionCrew>());
                else if (components[i] is Barracks.BarracksSaveData)
                    (components[i] as Barracks.BarracksSaveData).Unpack(b.GetComponent<Barracks>());
                else if (components[i] is ChamberOfWar.ChamberOfWarSaveData)
                    (components[i] as ChamberOfWar.ChamberOfWarSaveData).Unpack(b.GetComponent<ChamberOfWar>());
            }
            
            foreach(object o in jobs){
                Job j = null;
                if(o is HarvesterJob.HarvesterJobSaveData) {
                    j = new HarvesterJob(b);
                    AddJob(b,j);
                    (o as HarvesterJob.HarvesterJobSaveData).Unpack(j as HarvesterJob);
                }
                else if(o is BuilderJob.BuilderJobSaveData) {
                    j = new BuilderJob(b);
                    AddJob(b,j);
                    (o as BuilderJob.BuilderJobSaveData).Unpack(j as BuilderJob);
                }
                else if(o is FreeResourceGathererJob.FreeResourceGathererJobSaveData) {
                    j = new FreeResourceGathererJob(b, false);
                    AddJob(b,j);
                    (o as FreeResourceGathererJob.FreeResourceGathererJobSaveData).Unpack(j as FreeResourceGathererJob);
                }
                else if(o is WoodCutterJob.WoodCutterJobSaveData) {
                    j = new WoodCutterJob(b);
                    AddJob(b,j);
                    (o as WoodCutterJob.WoodCutterJobSaveData).Unpack(j as WoodCutterJob);
                }
                else if(o is HealerJob.HealerJobSaveData) {
                    j = new HealerJob(b);
                    AddJob(b,j);
                    (o as HealerJob.HealerJobSaveData).Unpack(j as HealerJob);
                }
                else if(o is Job.GenericJobSaveData) {
                    j = new Job(b);
                    AddJob(b,j);
                    (o as Job.GenericJobSaveData).Unpack(j);
                }
            }
			
			//the final part
			if(built) {
				b.KillEffects();
				
                IResourceProvider prov = b.GetComponent<IResourceProvider>();
                if (prov != null && !FreeResourceManager.inst.Contains(prov))
                    FreeResourceManager.inst.AddResourceProvider(prov);

                // A worker count that differs from the saved job list asks components to fix it
                // through OnValidateJobs.
                if (b.WorkersForFullYield != b.jobs.Count) {
                    b.SendMessage("OnValidateJobs", b, SendMessageOptions.DontRequireReceiver);
                }
			}
            // OnFinishedLoad comes last so receivers see components, jobs and state fully
            // restored, and the material choice then reflects the loaded state.
            b.SendMessage("OnFinishedLoad", SendMessageOptions.DontRequireReceiver);
            b.UpdateMaterialSelection();

            return b;
        }
    }
}
