/*
 * Trains heroes (armies) one at a time into five slots, each spawning at the spawn point with the
 * same index after HeroTrainTime seconds. TrainHero starts a run, and Update advances trainPercent
 * by frame time and creates the army once it reaches 1. Update also empties any slot whose army no
 * longer has a general. Save data stores the guids of existing heroes, and the first Update after
 * loading resolves them through UnitSystem. The remaining members answer worker-UI and output-info
 * queries with fixed values, except GetError, which reports when the building has no staff.
 */
using UnityEngine;
using static UnitSystem;
using Assets.Code;
using System;

public class ChamberOfWar : MonoBehaviour, IWorkerUIDisplay, IOutputInfo {
    
    public ResourceAmount swordHeroCost;
    public ResourceAmount arrowHeroCost;

    [System.Serializable]
    public class ChamberOfWarSaveData : SaveClass<ChamberOfWar, ChamberOfWarSaveData> {
        public int trainingHeroIdx;
        public bool training;
        public float trainPercent;
        public Guid[] heroLoadGuids = new Guid[5];
        public override ChamberOfWarSaveData Pack(ChamberOfWar obj) {
            // Copies guids only for occupied slots.
            for(int i = 0; i < obj.heros.Length; i++) {
                if (obj.heros[i] != null)
                    heroLoadGuids[i] = obj.heros[i].guid;
            }
            trainingHeroIdx = obj.trainingHeroIdx;
            training = obj.training;
            trainPercent = obj.trainPercent;
            return this;
        }
        /// <summary>
        /// Only stores the guids and sets a flag. The armies are looked up on the next Update.
        /// </summary>
        public override ChamberOfWar Unpack(ChamberOfWar obj) {
            obj.training = training;
            obj.trainPercent = trainPercent;
            obj.trainingHeroIdx = trainingHeroIdx;
            obj.heroLoadGuids = heroLoadGuids;
            obj.runCodeOnFirstFrame = true;
            return obj;
        }
    }

    /// <summary>
    /// Set by Unpack and cleared by the first Update, which then runs HookupArmies once.
    /// </summary>
    bool runCodeOnFirstFrame = false;

    //Spawn location for each hero
    public Transform[] spawnPoints;

    //Time it takes to train a hero
    public float HeroTrainTime = 20f;

    //True if a hero is being trained
    [HideInInspector]
    public bool training = false;

    //The current percent done training the hero
    [HideInInspector]
    public float trainPercent = 0f;

    //The idx that corresponds to the hero that's being trained
    [HideInInspector]
    public int trainingHeroIdx = -1;

    //Array of the heroes currently being trained.
    [HideInInspector]
    public Army[] heros= new Army[5];

    //The ids to load for heroes
    public Guid[] heroLoadGuids = new Guid[5];

    //Reference to the building
    Building b;

    void Start() {
        b = GetComponent<Building>();
    }

    //Start training the hero at provided idx.
    public void TrainHero(int idx) {
        // Progress restarts from zero, and any run in progress is replaced. This method checks no
        // cost.
        trainingHeroIdx = idx;
        training = true;
        trainPercent = 0f;
    }

    public bool HasEnoughForSword() {
        return Player.inst.Resources >= swordHeroCost;
    }

    public bool HasEnoughForArrow() {
        return Player.inst.Resources >= arrowHeroCost;
    }

    private void HookupArmies() {
        for (int i = 0; i < heroLoadGuids.Length; i++) {
            // Empty guids are skipped, and whatever FindArmyByGuid returns goes into the slot.
            if (heroLoadGuids[i] != Guid.Empty) 
                heros[i] = UnitSystem.inst.FindArmyByGuid(heroLoadGuids[i]);
        }
    }

    void Update() {

        if (runCodeOnFirstFrame) {
            runCodeOnFirstFrame = false;
            HookupArmies();
        }

        //If we are training a hero
        if (training) {
            // With the default 20 seconds and 0.05-second frames, each frame adds 0.0025, so
            // training completes after 400 frames.
            trainPercent += Time.deltaTime / HeroTrainTime;

            //Check if training is complete
            if (trainPercent >= 1f) {
                training = false;
                // Spawns at the spawn point with the same index as the slot being trained.
                heros[trainingHeroIdx] = UnitSystem.inst.MakeArmy(spawnPoints[trainingHeroIdx].position, 0);
                SfxSystem.inst.PlayFromBank("GeneralTrainingComplete", Camera.main.transform.position);
            }
        }

        // A slot whose army has lost its general is emptied.
        for (int i = 0; i < heros.Length; i++) {
            if (heros[i] != null && heros[i].general == null)
                heros[i] = null;
        }

    }

    public bool ShowCustomButton() {
        return false;
    }

    public bool ShowOpenClose() {
        return false;
    }

    public bool ShowDemolish() {
        return true;
    }

    public string CustomButtonTitle() {
        return string.Empty;
    }

    public string CustomButtonText() {
        return string.Empty;
    }

    public Sprite CustomButtonImage() {
        return null;
    }

    public void CustomButtonClicked() { }

    public string GetTitle() {
        return string.Empty;
    }
    public string GetNum() {
        return string.Empty;
    }
    public string GetExplanation(Assets.OutputTileUI outputTile) {
        return string.Empty;
    }
    public string GetUnit() {
        return string.Empty;
    }
    public string GetError() {
        // Returns null when there is no error, and a message when the worker percentage is zero or
        // less.
        if(b.GetWorkerPercent() <= 0f)
            return "No staff to prepare your generals";
        return null;
    }
    public bool ShowStaffDeficiencyMessage() {
        return true;
    }
    public Vector3 GetPositionForPerson(Villager p) {
        // Every worker is placed at the building's center.
        return b.Center();
    }
    public bool IsOpen() {
        return b.IsOpen();
    }
    public void OnAssigned(Villager p) { }
    public void OnUnAssigned() { }
    public string GetUsedSkill() {
        return string.Empty;
    }

    void OnBuildingPlacement() {
        //reevaluate level when we are placed
        if(Player.inst.keep != null)
            Player.inst.keep.TryLevelUp();
    }

}
