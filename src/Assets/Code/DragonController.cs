/*
 * Runs one dragon raid as a state machine on top of the Dragon component. Init places the dragon
 * on a ring outside the map and starts a harmless flight. Each frame, Update first applies the
 * global exits (exit timer to Leaving, low HP to Retreating, zero HP to Dead) and then runs the
 * current state's update. Move and burn states end by calling ChooseNextAction, and ChangeToState
 * sets up each state before recording it. Leaving, retreating and death end by setting the
 * complete flag, after which Update does nothing; the nested save class moves this run state to
 * and from save data.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assets.Code;

using Random = UnityEngine.Random;

using DG.Tweening;

public class DragonController : MonoBehaviour {
    [Serializable]
    public class DragonControllerSaveData : SaveClass<DragonController, DragonControllerSaveData> {
        public DragonController.DragonType type;

        Dragon.DragonSaveData dragonSaveDate;
        DragonController.DragonState state;
        int targetsToBurn;
        int targetsBurnt;
        float normalFlySpeed;
        float retreatFlySpeed;

        Timer timelyExitInsuranceTimer;
        Timer lookTimer;
        Timer hoverTimer;
        Timer roarTimer;

        /// <summary>
        /// Saves written before this field existed load with the enum's default, SingleTarget.
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        public DragonController.BurnType burnType;

        /// <summary>
        /// Takes the run fields from a live controller, with the Dragon's own state packed into a
        /// nested save object. The death timer, burn target and the grab and death sub-states are
        /// not stored.
        /// </summary>
        public override DragonControllerSaveData Pack(DragonController d) {
            dragonSaveDate = new Dragon.DragonSaveData().Pack(d.dragon);
            state = d.state;
            targetsBurnt = d.targetsBurnt;
            targetsToBurn = d.targetsToBurn;
            burnType = d.burnType;
            normalFlySpeed = d.normalFlySpeed;
            retreatFlySpeed = d.retreatFlySpeed;
            timelyExitInsuranceTimer = d.timelyExitInsuranceTimer;
            lookTimer = d.lookTimer;
            hoverTimer = d.hoverTimer;
            roarTimer = d.roarTimer;

            type = d.dragonType;
            return this;
        }
        /// <summary>
        /// Restores the fields, then re-enters the saved state through ChangeToState so its setup
        /// runs again. For a move or burn state this picks a fresh destination or target rather
        /// than the saved one.
        /// </summary>
        public override DragonController Unpack(DragonController d) {
            d.dragonType = type;
            dragonSaveDate.Unpack(d.dragon);
            d.targetsBurnt = targetsBurnt;
            d.targetsToBurn = targetsToBurn;
            d.burnType = burnType;
            d.normalFlySpeed = normalFlySpeed;
            d.retreatFlySpeed = retreatFlySpeed;
            d.timelyExitInsuranceTimer = timelyExitInsuranceTimer;
            d.lookTimer = lookTimer;
            d.hoverTimer = hoverTimer;
            d.roarTimer = roarTimer;
            d.deathTimer = new Timer(0);

            if (state == DragonState.Dead) { // killed before the save, which reported the kill: it waits and sinks again
                d.state = state;
                d.deathTimer.Duration = deathPreSinkWait;
            } else {
                d.ChangeToState(state);
            }
            return d;
        }
    }

    public enum DragonState {
        HarmlessMoveAction,
        BurnMoveAction,
        GrabPersonAction,
        Retreating,
        Leaving,
        Dead
    }

    public enum GrabPersonActionState {
        GettingReady,
        SwoopManeuver
    }

    public enum DeadActionState {
        Waiting,
        Sinking
    }

    public enum DragonType {
        Dragon,
        BigDragon,
    }

    public enum BurnType {
        SingleTarget,
        LeftCenterRight,
    }

    public DragonType dragonType;

    bool testDrive;

    /// <summary>
    /// Retreat threshold as a fraction of max HP: at 100 max HP the dragon retreats once HP falls
    /// below 20.
    /// </summary>
    const float retreatPercent = .2f;

    const float harmlessHoverDuration = 2f;
    const float burnHoverDuration = 4f;
    const float grabActionHoverDuration = 4f;

    /// <summary>
    /// Seconds the body waits, in unscaled time, before sinking for deathSinkTime seconds.
    /// </summary>
    const float deathPreSinkWait = 10f;
    float deathSinkTime = 5f;

    internal Dragon dragon;
    DragonState state;
    GrabPersonActionState grabActionState;
    DeadActionState deadActionState;
    bool complete;
    int targetsToBurn;
    int targetsBurnt;
    BurnType burnType;

    float normalFlySpeed;
    float retreatFlySpeed;
    float extraLeavePressure;

    Timer timelyExitInsuranceTimer;
    Timer lookTimer;
    Timer hoverTimer;
    Timer roarTimer;
    Timer deathTimer;

    MonoBehaviour targetOfInterest;

    /// <summary>
    /// Building UniqueNames that FindSomethingToBurn never picks.
    /// </summary>
    List<string> burnIgnoreList = new List<string> {
        "rubble",
        "castleblock",
        "gate",
        "keep",
        "road",
        "bridge",
    };

    /// <summary>
    /// Shared by all controllers and cleared at each use, so building the candidate list allocates
    /// nothing.
    /// </summary>
    static List<Building> scratch = new List<Building>();

    void Awake() {
        dragon = GetComponent<Dragon>();
    }

    /// <summary>
    /// Must run after Awake has found the Dragon. Head waggle is 0 for single-target burns and 3
    /// for the three-cell spread. The exit insurance timer forces Leaving after timeTillLeave
    /// seconds of scaled time.
    /// </summary>
    public void Init(int burnTargets, float hp, float timeTillLeave, BurnType burnType, float flySpeed, float retreatSpeed, float strengthScaler) {
        dragon.Create(hp, strengthScaler);
        this.normalFlySpeed = flySpeed;
        this.retreatFlySpeed = retreatSpeed;

        this.targetsBurnt = 0;
        this.targetsToBurn = burnTargets;
        this.complete = false;

        this.timelyExitInsuranceTimer = new Timer(timeTillLeave);
        this.lookTimer = new Timer(0f);
        this.hoverTimer = new Timer(0f);
        this.roarTimer = new Timer(0f);
        this.deathTimer = new Timer(0f);

        this.burnType = burnType;
        if (burnType == BurnType.SingleTarget) {
            dragon.HeadWaggleIntensity(0f);
        }
        if (burnType == BurnType.LeftCenterRight) {
            dragon.HeadWaggleIntensity(3f);
        }

        transform.position = NewEntryExitPoint();
        dragon.SetFlySpeed(flySpeed);

        ChangeToState(DragonState.HarmlessMoveAction);
    }

    void Update() {
        if (complete) {
            return;
        }

        if (state != DragonState.Dead) {
            // These exits are skipped once dead. Leaving can still give way to Retreating if HP
            // drops later, but Retreating is not re-entered on each frame.
            if (timelyExitInsuranceTimer.Update(Time.deltaTime)) {
                timelyExitInsuranceTimer.Enabled = false;
                ChangeToState(DragonState.Leaving);
            }
            if (dragon.HP() / dragon.MaxHP() < retreatPercent && state != DragonState.Retreating) {
                ChangeToState(DragonState.Retreating);
            }
        }

        // Checked after the retreat test, so a hit that takes HP straight to zero passes through
        // Retreating and Dead in the same frame. The Dead guard keeps DragonKill from being
        // reported twice.
        if (dragon.HP() <= 0) {
            if (state != DragonState.Dead) {
                ChangeToState(DragonState.Dead);
            }
        }

        // In test drive, player input replaces the state updates, but the exits above still run.
        if (TestDrive()) {
            return;
        }

        switch (state) {
        case DragonState.BurnMoveAction: UpdateBurnMoveAction(); break;
        case DragonState.HarmlessMoveAction: UpdateHarmlessMoveAction(); break;
        case DragonState.GrabPersonAction: UpdateGrabPersonAction(); break;
        case DragonState.Leaving: UpdateLeaving(); break;
        case DragonState.Retreating: UpdateRetreating(); break;
        case DragonState.Dead: UpdateDeadAction(); break;
        }
    }

    /// <summary>
    /// The state is recorded only after its setup, so a nested change can take over. BurnMoveAction
    /// with nothing to burn enters Leaving and returns early, which leaves the state as Leaving.
    /// </summary>
    void ChangeToState(DragonState newState) {
        switch (newState) {
        case DragonState.HarmlessMoveAction:
            hoverTimer.Duration = harmlessHoverDuration;
            dragon.MoveTo(NewWorldPoint());
            break;
        case DragonState.BurnMoveAction:
            hoverTimer.Duration = burnHoverDuration;
            targetOfInterest = FindSomethingToBurn();
            if (targetOfInterest) {
                // Hovers 3 units above the building's center.
                dragon.MoveTo((targetOfInterest as Building).Center().xz() + new Vector3(0, 3, 0));
            } else {
                ChangeToState(DragonState.Leaving);
                return;
            }
            break;
        case DragonState.GrabPersonAction:
            hoverTimer.Duration = grabActionHoverDuration;
            SetupGrabPersonAction();
            break;
        case DragonState.Leaving:
            // A raid with no burn quota calls DragonWarning as it heads out.
            if (targetsToBurn == 0) {
                Player.inst.DragonWarning();
            }
            dragon.MoveTo(NewEntryExitPoint());
            break;
        case DragonState.Retreating:
            dragon.MoveTo(NewEntryExitPoint());
            break;
        case DragonState.Dead:
            Player.inst.DragonKill();
            dragon.Die();
            SetupDeadAction();
            deathTimer.Duration = deathPreSinkWait;
            break;
        }

        state = newState;
    }

    public DragonState GetState() {
        return state;
    }

    public bool IsCompleted() {
        return complete;
    }

    void ChooseNextAction() {
        // A positive quota that has been met ends the raid. Otherwise the attack is a burn run if
        // the dragon burns at all, else Leaving. Wandering wins when roll minus pressure exceeds
        // 0.25, and each win adds 0.25 pressure. That gives 75% the first time, then 50%, then
        // 25%, then never, since roll tops out at 1. Pressure is never reset, so this picks
        // wandering at most three times per raid.
        if (targetsBurnt >= targetsToBurn && targetsToBurn > 0) {
            ChangeToState(DragonState.Leaving);
            return;
        }

        DragonState attackAction = DragonState.Leaving;
        if (targetsToBurn > 0) {
            attackAction = DragonState.BurnMoveAction;
        }
        float roll = UnityEngine.Random.Range(0f, 1f);
        if (roll - extraLeavePressure > 0.25f) {
            extraLeavePressure += 0.25f;
            ChangeToState(DragonState.HarmlessMoveAction);
        } else {
            ChangeToState(attackAction);
        }
    }

    void UpdateBurnMoveAction() {
        // While flying in, it roars and sometimes looks at the nearest worker ahead, otherwise at
        // its target.
        if (dragon.IsMoving()) {
            MaybeRoar();
            if (ChangeLook()) {
                if (Random.Range(0f, 1f) > .5f) {
                    dragon.SetLookTarget(FindSomethingToLookAt(dragon.PredictPosition(3f)));
                } else {
                    dragon.SetLookTarget(targetOfInterest);
                }
            }
            return;
        }

        // Unity's null comparison also catches a target building destroyed during the flight.
        if (!ValidTargetOfInterest()) {
            ChooseNextAction();
            dragon.FireBreath(false);
            return;
        }
        dragon.SetLookTarget(targetOfInterest);

        // Each hover expiry toggles the breath. With the jaw closed it opens fire and lights the
        // target a second later through a DOTween callback. With the jaw open it stops, counts the
        // burn and picks the next action.
        if (hoverTimer.Update(Time.deltaTime)) {
            if (!dragon.JawOpen) {
                dragon.FireBreath(true);

                Sequence mySequence = DOTween.Sequence();
                mySequence.AppendInterval(1f);
                // Runs a second later, which is why StartFiresAtTarget checks again that the
                // target exists.
                mySequence.AppendCallback(() => {
                    // start the fire at our target
                    StartFiresAtTarget();
                });
            } else {
                dragon.FireBreath(false);
                targetsBurnt++;
                ChooseNextAction();
            }
        }
    }

    void UpdateHarmlessMoveAction() {
        MaybeRoar();
        if (ChangeLook()) {
            dragon.SetLookTarget(FindSomethingToLookAt(dragon.PredictPosition(3f)));
        }
        // Hover time only counts once the dragon has stopped, so it hangs about 2 s at each point
        // before choosing again.
        if (!dragon.IsMoving() && hoverTimer.Update(Time.deltaTime)) {
            ChooseNextAction();
        }
    }

    void SetupGrabPersonAction() {
        grabActionState = GrabPersonActionState.GettingReady;
    }

    void UpdateGrabPersonAction() {
        switch (grabActionState) {
        case GrabPersonActionState.GettingReady:
            // Same arrive-then-hover gate as the harmless move before switching to the swoop.
            if (!dragon.IsMoving() && hoverTimer.Update(Time.deltaTime)) {
                grabActionState = GrabPersonActionState.SwoopManeuver;
            }
            break;
        case GrabPersonActionState.SwoopManeuver:
            break;
        }
    }

    void UpdateLeaving() {
        MaybeRoar();
        // Set every frame, so a switch from Retreating to Leaving drops back to normal speed.
        dragon.SetFlySpeed(normalFlySpeed);
        if (dragon.NearEnd()) {
            // Only raids with a burn quota report the escape; Retreating reports a near kill under
            // the same condition.
            if (targetsToBurn > 0) {
                Player.inst.DragonEscape();
            }

            complete = true;
        }
    }

    void UpdateRetreating() {
        dragon.SetFlySpeed(retreatFlySpeed);
        if (dragon.NearEnd()) {
            if (targetsToBurn > 0) {
                Player.inst.DragonAlmostKill();
            }
            complete = true;
        }
    }

    void SetupDeadAction() {
        deadActionState = DeadActionState.Waiting;
    }

    void UpdateDeadAction() {
        switch (deadActionState) {
        case DeadActionState.Waiting:
            // Unscaled time keeps the death sequence running in real time whatever the game speed.
            if (deathTimer.Update(Time.unscaledDeltaTime)) {
                deadActionState = DeadActionState.Sinking;
                deathTimer.Duration = deathSinkTime;
            }
            break;
        case DeadActionState.Sinking:
            // Sinks a tenth of a unit per real second, so 0.5 units over the default 5-second
            // sink.
            this.transform.position += Vector3.down * Time.unscaledDeltaTime / deathPreSinkWait;
            if (deathTimer.Update(Time.unscaledDeltaTime)) {
                complete = true;
            }
            break;
        }
    }

    bool ChangeLook() {
        if (lookTimer.Update(Time.deltaTime)) {
            // Unity's integer Range excludes the maximum, so the next look change comes after 3 or
            // 4 seconds.
            lookTimer.Duration = Random.Range(3, 5);
            return true;
        }

        return false;
    }

    bool MaybeRoar() {
        if (roarTimer.Update(Time.deltaTime)) {
            // Next roar after 5 to 8 whole seconds.
            roarTimer.Duration = Random.Range(5, 9);
            dragon.Roar();
            return true;
        }

        return false;
    }

    System.Object FindSomethingToLookAt(Vector3 pos) {
        // Returns the nearest worker's GameObject or null; callers pass it straight to
        // SetLookTarget.
        Villager workerFound = Player.inst.GetNearestWorker(pos);
        if (workerFound) {
            return workerFound.gameObject;
        }

        return null;
    }

    MonoBehaviour FindSomethingToBurn() {
        scratch.Clear();
        foreach (var b in Player.inst.Buildings) {
            if (burnIgnoreList.Contains(b.UniqueName))
                continue;
            scratch.Add(b);
        }
        if (scratch.Count > 0) {
            // Uniform pick among the remaining buildings. When there are none, the null return
            // sends BurnMoveAction to Leaving.
            return scratch[Random.Range(0, scratch.Count)];
        }

        return null;
    }

    Vector3 NewWorldPoint() {
        // A random spot near a random player building, 3 units up; with no buildings, any grid
        // position.
        if (Player.inst.Buildings.Count > 0) {
            Building randomBuilding = Player.inst.Buildings[Random.Range(0, Player.inst.Buildings.Count)];
            return randomBuilding.Center().xz() + new Vector3(Random.Range(-10, deathPreSinkWait), 3, Random.Range(-10, deathPreSinkWait));
        }
        return new Vector3(
            Random.Range(0, World.inst.GridWidth),
            3f,
            Random.Range(0, World.inst.GridHeight));
    }

    Vector3 NewEntryExitPoint() {
        // A point at radius GridWidth around the grid's middle. On a square grid this lies half a
        // grid-width beyond the edge, so entry and exit happen off the map.
        float angle = Random.Range(0f, 2f * Mathf.PI);
        return new Vector3(
            Mathf.Cos(angle) * World.inst.GridWidth + World.inst.GridWidth / 2,
            3f,
            Mathf.Sin(angle) * World.inst.GridWidth + World.inst.GridHeight / 2);
    }

    bool ValidTargetOfInterest() {
        // Unity's overloaded comparison makes a destroyed target count as null.
        return targetOfInterest != null;
    }

    void StartFiresAtTarget() {
        if (targetOfInterest != null) {
            if (burnType == BurnType.SingleTarget) {
                FireManager.inst.StartFireAt(World.inst.GetCellData(targetOfInterest.transform.position));
            }

            if (burnType == BurnType.LeftCenterRight) {
                // Three cells in a line across the dragon's heading: the target plus the points
                // one unit to its right and left.
                Cell c = World.inst.GetCellData(targetOfInterest.transform.position);
                FireManager.inst.StartFireAt(c);
                FireManager.inst.StartFireAt(World.inst.GetCellData(c.Center + dragon.transform.right));
                FireManager.inst.StartFireAt(World.inst.GetCellData(c.Center - dragon.transform.right));
            }
        }
    }

    public bool TestDrive() {
        // Active only with the testDrive flag. Returning true makes Update skip the state updates.
        if (!testDrive) {
            return false;
        }
        // Alphanumeric hotkeys are off while F is held.
        if (Input.GetKeyDown(KeyCode.F)) {
            GameState.inst.AlphaNumericHotkeysEnabled = false;
        } else if (Input.GetKeyUp(KeyCode.F)) {
            GameState.inst.AlphaNumericHotkeysEnabled = true;
        }
        if (Input.GetMouseButtonDown(0)) {
            // Left click flies to the point under the cursor on the y=0 plane, 3 units up. Right
            // click kills through Dragon.Die without entering the Dead state.
            Ray wray = Camera.main.ScreenPointToRay(Input.mousePosition);

            Plane plane = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float dist;
            plane.Raycast(wray, out dist);

            Vector3 point = wray.GetPoint(dist);

            dragon.MoveTo(point.xz() + new Vector3(0, 3, 0));
        }
        if (Input.GetMouseButtonDown(1)) {
            dragon.Die();
        }
        dragon.FireBreath(Input.GetKey(KeyCode.Space));
        if (Input.GetKeyDown(KeyCode.X)) {
            dragon.CancelMove();
        }
        dragon.HeadWaggleIntensity(3);
        return true;
    }
}
