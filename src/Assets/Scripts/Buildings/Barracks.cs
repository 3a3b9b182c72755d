/*
 * Runs a building that turns villagers into soldiers through a queue of training requests.
 * AddTraining bumps pendingTrainings. Tick dequeues one request, pays gold from the player and
 * armament from this building's own store, then creates a ConscriptedJob for the trainee.
 * trainPercent advances only while the trainee stands within one unit of its spot; when it is
 * done, the job moves to soldiersReady. LateUpdate draws one soldier mesh per ready soldier on a
 * formation grid and parks the unused meshes at hiddenTrainingPoint. SendTroopsTo converts the
 * ready soldiers into army units when a general is close enough. Built barracks register in the
 * static list, and SaveData round-trips the queue and the jobs.
 */
using UnityEngine;
using System.Collections.Generic;

using Assets.Code;
using Assets.Code.Interface;
using Assets.Code.Jobs;
using Assets.Interface;

public class Barracks : Tickable, IEmployer, IOutputInfo, IResourceStorage {

    /// <summary>
    /// Registry of set-up barracks, filled by SetupBarracks and emptied by OnShutdown.
    /// </summary>
    public static List<Barracks> barracks = new List<Barracks>();

    #region SaveData
    [System.Serializable]
    public class BarracksSaveData : SaveClass<Barracks, BarracksSaveData> {
        /// <summary>
        /// Pack appends to this list, so each save needs a freshly constructed BarracksSaveData.
        /// </summary>
        public List<ConscriptedJob.ConscriptedJobSaveData> ConscriptedJobs = new List<ConscriptedJob.ConscriptedJobSaveData>();

        public int pendingTrainings;
        public bool training;
        public float trainPercent;
        public ResourceAmount resourcesStored;
        
        public ConscriptedJob.ConscriptedJobSaveData CurrentTrainee;

        /// <summary>
        /// Marked optional so serialized data without this field can still be read.
        /// </summary>
        [System.Runtime.Serialization.OptionalField(VersionAdded = 2)]
        public bool waitingForTrainingResources = false;

        public override BarracksSaveData Pack(Barracks obj) {

            pendingTrainings = obj.pendingTrainings;
            training = obj.training;
            trainPercent = obj.trainPercent;
            resourcesStored = obj.resourcesStored;
            waitingForTrainingResources = obj.waitingForTrainingResources;
           // Saves every ready soldier's job in list order, so the order survives a load.
           for (int i = 0; i < obj.soldiersReady.Count; i++) {
                ConscriptedJobs.Add(new ConscriptedJob.ConscriptedJobSaveData().Pack(obj.soldiersReady[i]));
            }

           if (obj.CurrentTrainee != null) {
               CurrentTrainee = new ConscriptedJob.ConscriptedJobSaveData().Pack(obj.CurrentTrainee);
           }

            return this;
        }

        public override Barracks Unpack(Barracks obj) {
            obj.pendingTrainings = pendingTrainings;
            obj.training = training;
            obj.trainPercent = trainPercent;
            obj.resourcesStored = resourcesStored;
            obj.waitingForTrainingResources = waitingForTrainingResources;

            for (int i = 0; i < ConscriptedJobs.Count; i++) {
                // Each saved soldier gets a new job on this building. The job is registered with
                // JobSystem first, then its saved state is applied, then it is appended to
                // soldiersReady.
                var cur = new ConscriptedJob(obj.GetComponent<Building>());
                JobSystem.inst.AddNewJob(cur);
                ConscriptedJobs[i].Unpack(cur);
                obj.soldiersReady.Add(cur);
            }

            // The in-progress trainee is rebuilt only if one had been created, meaning its cost
            // had already been paid.
            if (CurrentTrainee != null) {
                obj.CurrentTrainee = new ConscriptedJob(obj.GetComponent<Building>());
                JobSystem.inst.AddNewJob(obj.CurrentTrainee);
                CurrentTrainee.Unpack(obj.CurrentTrainee);
            }

            return obj;
        }
    }
    #endregion

    [HideInInspector]
    public int pendingTrainings;
    [HideInInspector]
    public bool training = false;
    [HideInInspector]
    public float trainPercent = 0;

    /// <summary>
    /// Per-soldier cost: the gold part comes from the player's treasury, the armament part from
    /// this building's resourcesStored.
    /// </summary>
    public ResourceAmount footmanCost;
    public ResourceAmount resourceStorageMax;
    public ResourceAmount resourcesStored;

    public float TimeToTrainSolider = 5;
    /// <summary>
    /// Caps soldiers counted by BarracksHousingMaxedOut and sets the number of drawn meshes and
    /// matrices.
    /// </summary>
    private int maxHoused = 32;
    /// <summary>
    /// Formation rows; the column count is derived in SetupBarracks as ceil(maxHoused / rows).
    /// </summary>
    private int rows = 6;

    private float timer;
    private int count;

    private Building b;
    private ConscriptedJob CurrentTrainee;

    /// <summary>
    /// True whenever no trainee job exists for the current training; while true, Tick keeps trying
    /// to pay the cost.
    /// </summary>
    private bool waitingForTrainingResources = true;

    public Transform trainRectMin;
    public Transform trainRectMax;
    public Transform hiddenTrainingPoint;
    public Mesh soldierMesh;
    public Material soldierMaterial;

    /// <summary>
    /// World-space grid slots computed once in SetupBarracks.
    /// </summary>
    public Vector3[] formationVectors;
    /// <summary>
    /// Current animated position of each drawn soldier, eased toward its formation slot.
    /// </summary>
    public Vector3[] positionVectors;
    /// <summary>
    /// Transform matrices handed to the mesh drawing; one per housed soldier slot.
    /// </summary>
    public Matrix4x4[] positionMatrixs;

    public List<ConscriptedJob> soldiersReady = new List<ConscriptedJob>();     // Jobs in here should have "Trained" status.

    /// <summary>
    /// Reused buffer for GetStoredResources to avoid allocating on every call.
    /// </summary>
    ResourceAmount compositeResourceAmount = new ResourceAmount();


    void Start() {
        b = GetComponent<Building>();
        // Sized to maxHoused; LateUpdate writes every entry each frame.
        positionMatrixs = new Matrix4x4[maxHoused];
    }

    void OnBuilt() {
        SetupBarracks();
    }

    private void SetupBarracks() {
        RegisterBarracks(this);

        // With 32 housed and 6 rows, cols = ceil(5.33) = 6, so the grids hold 36 slots.
        int cols = Mathf.CeilToInt(maxHoused / (float)rows);
        formationVectors = new Vector3[rows * cols];
        positionVectors = new Vector3[rows * cols];
        // The first child defines the local frame in which the training rectangle corners are
        // measured.
        Transform buildingTransform = gameObject.transform.GetChild(0);

        Vector3 rectMinPos = buildingTransform.InverseTransformPoint(trainRectMin.position);
        Vector3 rectMaxPos = buildingTransform.InverseTransformPoint(trainRectMax.position);
        Vector3 diff = rectMaxPos - rectMinPos;

        for (int x = 0; x < rows; x++) {
            for (int z = 0; z < cols; z++) {
                // Spreads slots evenly from the min corner without reaching the max corner. For
                // example, x = 2 and z = 3 give offsets of 2/6 of the width and 3/6 of the depth,
                // stored at index 2 × 6 + 3 = 15.
                var offset = new Vector3((float)x / rows * diff.x, 0, (float)z / cols * diff.z);
                // Maps the local point back to world space using only the rotation and position,
                // not the scale.
                formationVectors[x * rows + z] = buildingTransform.rotation * (rectMinPos + offset) + buildingTransform.position;
                // Slots already holding a ready soldier start in formation; the rest start at the
                // hidden point.
                positionVectors[x * rows + z] = (x * rows + z) < soldiersReady.Count ? formationVectors[x * rows + z] : hiddenTrainingPoint.position;
            }
        }
    }

    /// <summary>
    /// Adds two gatherer jobs restricted to armament, which fill this building's store for training
    /// costs.
    /// </summary>
    void OnAddJobs(Building b) {
        var j = new FreeResourceGathererJob(b, true);
        j.initialConstraintType = FreeResourceType.Armament;
        j.filter = JobFilter;
        JobSystem.inst.AddNewJob(j);
        b.jobs.Add(j);

        var j2 = new FreeResourceGathererJob(b, true);
        j2.initialConstraintType = FreeResourceType.Armament;
        j2.filter = JobFilter;
        JobSystem.inst.AddNewJob(j2);
        b.jobs.Add(j2);
    }

    /// <summary>
    /// Accepts every resource provider.
    /// </summary>
    bool JobFilter(IResourceProvider x) {
        return true;
    }

    bool EnoughResourcesToTrain() {
        // The gold check uses the player's global stock, while armament must already sit in this
        // barracks.
        var playerGold = Player.inst.Resources.Get(FreeResourceType.Gold) >= footmanCost.Get(FreeResourceType.Gold);
        var storageArmament = resourcesStored.Get(FreeResourceType.Armament) >= footmanCost.Get(FreeResourceType.Armament);
        return playerGold && storageArmament;
    }

    public bool BarracksHousingMaxedOut()
    {
        // Counts ready soldiers, queued requests and the one in training. For example, 30 ready +
        // 1 pending + 1 training = 32 reaches the cap.
        return (soldiersReady.Count + pendingTrainings + (training ? 1 : 0)) >= maxHoused;
    }

    public void AddTraining() {
        pendingTrainings++;
    }

    /// <summary>
    /// Does nothing unless a training is active. Refunds the cost only if it was already paid.
    /// Clears the whole queue, not just the current one.
    /// </summary>
    public void CancelTraining() {
        if (training) {
            if (!waitingForTrainingResources) {
                Player.inst.Resources.Add(FreeResourceType.Gold, footmanCost.Get(FreeResourceType.Gold));
                resourcesStored.Add(FreeResourceType.Armament, footmanCost.Get(FreeResourceType.Armament));
            }

            pendingTrainings = 0;
            if (!waitingForTrainingResources) {
                // A trainee job exists only after payment, so it is removed only in that case.
                JobSystem.inst.RemoveJob(CurrentTrainee);
            }
            ResetTrainingVariables();
        }
    }

    /// <summary>
    /// Only flags the start; the cost is paid later in Tick once resources suffice.
    /// </summary>
    public void StartTraining() {
        training = true;
        waitingForTrainingResources = true;
    }

    public void SendTroopsTo(UnitSystem.Army closestArmy) {
        // Compares squared XZ distance against the squared gather radius to avoid a square root.
        float sqrDist = Mathff.DistSqrdXZ(closestArmy.general.position, b.Center());

        if (sqrDist < (General.gatherRadius * General.gatherRadius)) {
            //send available troops to the general
            ValidateSoliders();
            for (int i = 0; i < soldiersReady.Count; i++) {
                // Each soldier becomes a unit in the army, keeps its villager's guid, and appears
                // at its current drawn position, since positionVectors follows soldiersReady
                // order.
                soldiersReady[i].employee.ArmyUnit = UnitSystem.inst.AddUnit(closestArmy, 0);
                soldiersReady[i].employee.ArmyUnit.guid = soldiersReady[i].employee.guid;
                soldiersReady[i].employee.ArmyUnit.pos = positionVectors[i];

                // The villager leaves the job once the army unit exists; a spawn effect is played
                // slightly above the ground.
                soldiersReady[i].employee.QuitJob(true);
                var effect = EffectsMan.inst.UnitAdd.CreateAndPlay(positionVectors[i] + new Vector3(0, 0.1f, 0));
            }
            // All ready soldiers leave together; nothing is left in the barracks afterwards.
            soldiersReady.Clear();
        }
    }

    public string GetStoredResources() {
       
        // Reports only the armament line of the store.
        compositeResourceAmount.Set(FreeResourceType.Armament, resourcesStored.Get(FreeResourceType.Armament));
        return compositeResourceAmount.ToString(" ");
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // We are currently training
        if (training) {

            // Pays the cost only on the first Tick with enough gold and armament, then creates the
            // trainee job. Until then, the training waits indefinitely.
            if (waitingForTrainingResources) {
                if (EnoughResourcesToTrain()) {
                    Player.inst.Resources.Add(FreeResourceType.Gold, -footmanCost.Get(FreeResourceType.Gold));
                    resourcesStored.Add(FreeResourceType.Armament, -footmanCost.Get(FreeResourceType.Armament));
                    waitingForTrainingResources = false;
                    CurrentTrainee = new ConscriptedJob(this);
                    JobSystem.inst.AddNewJob(CurrentTrainee);
                }
            }
            else if (CurrentTrainee.employee != null && Vector3.Distance(CurrentTrainee.employee.pos, GetPositionForPerson(CurrentTrainee.employee)) < 1) {
                // Seconds of training scale inversely with staffing: TimeToTrainSolider 5 at half
                // staff takes 10 seconds.
                trainPercent += (Time.deltaTime / TimeToTrainSolider) * b.GetWorkerPercent();
            }

            // At completion the trainee job is marked Trained, joins soldiersReady, and the
            // training state resets so the next queued request can start.
            if (trainPercent >= 1) {
                CurrentTrainee.status = ConscriptedJob.Status.Trained;
                soldiersReady.Add(CurrentTrainee);
                ResetTrainingVariables();
                SfxSystem.inst.PlayFromBank("Soldier_Training_Complete", b.cachedPos);

            }
        }
        else if (pendingTrainings > 0) {
            // Starts at most one queued training per Tick; the payment attempt happens on the
            // following Tick.
            pendingTrainings--;
            StartTraining();
        }

        // workers allocated to this building
        if (b == null) { b = GetComponent<Building>(); }
        // Recounts staff each Tick from jobs that have an employee.
        b.WorkersAllocated = 0;
        for (int i = 0; i < b.jobs.Count; i++) {
            if (b.jobs[i] != null && b.jobs[i].employee != null) {
                b.WorkersAllocated++;
            }
        }
    }



    void LateUpdate() {
        // Nothing is drawn before the building is finished.
        if (!b.IsBuilt())
            return;


        // Pruning first keeps indices below soldiersReady.Count aligned with living soldiers.
        ValidateSoliders();

        for (int i = 0; i < maxHoused; i++) {
            if (i < soldiersReady.Count) {
                // Ready soldiers glide toward their slot at about 1.025 units per second.
                positionVectors[i] = Mathff.MoveTowards(positionVectors[i], formationVectors[i], Time.deltaTime * 1.025f);
                Mathff.SetTR(ref positionMatrixs[i], positionVectors[i], Quaternion.identity);
            } else {
                // Slots without a soldier are parked at the hidden point, and all maxHoused
                // matrices are still drawn there.
                positionVectors[i] = hiddenTrainingPoint.position;
                Mathff.SetTR(ref positionMatrixs[i], positionVectors[i], Quaternion.identity);
            }
        }

        // Draw that many soldier meshes on screen.
        if (SystemInfo.supportsInstancing) {
            // Draws all maxHoused matrices in one instanced call when supported, otherwise one
            // DrawMesh call per matrix.
            Graphics.DrawMeshInstanced(soldierMesh, 0, soldierMaterial, positionMatrixs);
        }
        else {
            for (int i = 0; i < positionMatrixs.Length; i++) {
                Graphics.DrawMesh(soldierMesh, positionMatrixs[i], soldierMaterial, 0);
            }
        }
    }

    
    List<ConscriptedJob> scratchDelete = new List<ConscriptedJob>(5);
    /// <summary>
    /// Removes ready soldiers whose villager is gone. Collecting first and removing afterwards
    /// avoids changing the list while scanning it. It also drops a manually assigned trainee whose
    /// villager left, which resets the training so Tick can take the next queued request.
    /// </summary>
    void ValidateSoliders() {
        scratchDelete.Clear();
        for (int i = 0; i < soldiersReady.Count; i++) {
            if (soldiersReady[i].employee == null) {
                scratchDelete.Add(soldiersReady[i]);
            }
        }

        for (int i = 0; i < scratchDelete.Count; i++) {
            soldiersReady.Remove(scratchDelete[i]);
        }

        if (CurrentTrainee != null && CurrentTrainee.employee == null && CurrentTrainee.ManualAssignment) {
            CurrentTrainee = null;
            ResetTrainingVariables();
        }
    }

    /// <summary>
    /// Restoring waitingForTrainingResources to true means the next training must pay its own cost
    /// again.
    /// </summary>
    private void ResetTrainingVariables() {
        CurrentTrainee = null;
        training = false;
        trainPercent = 0;
        waitingForTrainingResources = true;
    }

    public string GetStatus() {
        // Returns an empty string when idle. When waiting, gold shortage is reported before
        // armament shortage.
        if (training) {
            if (waitingForTrainingResources) {
                if (Player.inst.Resources.Get(FreeResourceType.Gold) < footmanCost.Get(FreeResourceType.Gold)) {
                    return "Lacking the required gold";
                }
                else if (resourcesStored.Get(FreeResourceType.Armament) < footmanCost.Get(FreeResourceType.Armament)) {
                    return "Trying to collect training supplies";
                }
                return "Waiting for training resources";
            }
            else if (CurrentTrainee.employee == null) {
                return "Looking for new trainee";
            }
            else if (CurrentTrainee.employee != null && trainPercent <= 0) {
                return "Waiting for trainee arrival";
            }
            else if (CurrentTrainee.employee != null && trainPercent > 0) {
                return "Training";
            }
        }
        return string.Empty;
    }

    public string GetTitle() {
        return "Soldiers";
    }

    public string GetNum() {
        return soldiersReady.Count.ToString();
    }

    public string GetExplanation(Assets.OutputTileUI outputTile) {
        string exp = "";
        exp += "Once a general is nearby waiting troops will automatically join their army.\n";
        exp += Assets.Code.ResourceAmount.ExplainAmounts(resourcesStored, resourceStorageMax);

        return exp;
    }

    public string GetUnit() {
        return "ready and waiting";
    }

    public string GetError() {
        if (b.GetWorkerPercent() <= 0) {
            return "No staff to train new soldiers";
        }
        return null;
    }

    public bool ShowStaffDeficiencyMessage() {
        return true;
    }

    #region IEmployer
    /// <summary>
    /// Delegates to the Building, and is also the spot Tick uses for the one-unit arrival check.
    /// </summary>
    public Vector3 GetPositionForPerson(Villager p) {
        return b.GetPositionForPerson(p);
    }

    public bool IsOpen() {
        return b.IsOpen();
    }

    public void OnAssigned(Villager p) {

    }

    public void OnUnAssigned() {

    }

    public string GetUsedSkill() {
        return string.Empty;
    }

    #endregion

    #region IResoureStorage
    /// <summary>
    /// Adds the full deposit; capacity is reported separately through SpaceAvailable.
    /// </summary>
    public void Deposit(ref ResourceAmount resources) {
        resourcesStored.Add(resources);
    }

    public ResourceAmount MaxStorage() {
        return resourceStorageMax;
    }

    public ResourceAmount SpaceAvailable() {
        return resourceStorageMax - resourcesStored;
    }

    /// <summary>
    /// Reports no public resources, so the armament stored here is not offered as general stock.
    /// </summary>
    public ResourceAmount StoredPublicResources() {
        return new ResourceAmount();
    }

    /// <summary>
    /// Returns false for every type.
    /// </summary>
    public bool AcceptsType(FreeResourceType t) {
        return false;
    }

    public Vector3 DropOffLocation(FreeResourceType type) {
        return b.Center();
    }

    public bool HasResources(ResourceAmount amount) {
        return resourcesStored >= amount;
    }

    /// <summary>
    /// Subtracts directly with ResourceAmount's operator; callers can check HasResources first.
    /// </summary>
    public void Remove(ResourceAmount amount) {
        resourcesStored -= amount;
    }

    #endregion

    void OnDemolished() {
        ReleaseVillagers();
    }

    void OnWrecked() {
        ReleaseVillagers();
    }

    /// <summary>
    /// Demolishing or wrecking removes every ready soldier's job and then cancels training, which
    /// refunds a paid trainee and clears the queue.
    /// </summary>
    private void ReleaseVillagers() {
        ValidateSoliders();

        for (int i = 0; i < soldiersReady.Count; i++) {
            JobSystem.inst.RemoveJob(soldiersReady[i]);
        }
        soldiersReady.Clear();

        CancelTraining();
    }

    #region Static Functions
    static void RegisterBarracks(Barracks instance) {
        barracks.Add(instance);
    }

    static void DeregisterBarracks(Barracks instance) {
        barracks.Remove(instance);
    }
    #endregion

    #region Destructors
    /// <summary>
    /// Removes this barracks from the static registry.
    /// </summary>
    void OnShutdown() {
        DeregisterBarracks(this);
    }
    #endregion

    /// <summary>
    /// After a load, it rebuilds the formation grid and registry entry for finished buildings. It
    /// reattaches the filter to each gatherer job, as OnAddJobs does for new jobs.
    /// </summary>
    void OnFinishedLoad() {
        b = GetComponent<Building>();

        if (b.IsBuilt()) {
            SetupBarracks();
        }

        foreach (Job j in GetComponent<Building>().jobs) {
            if (j is FreeResourceGathererJob) {
                (j as FreeResourceGathererJob).filter = JobFilter;
            }
        }

    }


}
