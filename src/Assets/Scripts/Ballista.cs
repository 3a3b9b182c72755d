/*
 * Handles a staffed ballista defense building: it derives shot interval and damage readouts from
 * staffing and soldier skill, and animates the aiming and reload of the model. Each Tick turns
 * RotateParent toward the target's predicted position and sets pd.suppressFiring until the aim
 * error is within MinTargetAngleForFiring. The arms then step through a PullBack → Firing →
 * PullBack cycle. FireProjectile is the only place that moves PullBack into Firing, and only once
 * the draw is complete. After the arm pose is updated, the two string meshes are re-stretched
 * between the bolt tip and each arm. The IOutputInfo members feed the building's UI tile with
 * damage, wages and errors.
 */
using UnityEngine;
using System;

public class Ballista : WagePayer, IOutputInfo {

    private enum State {
        PullBack, Firing,
    }

    public Transform RotateParent;
    public Transform ArmR, ArmL;
    public Transform StringR, StringL;
    public Transform Bolt;

    public float LongestAttackTime = 6;

    private ProjectileDefense pd;
    private Building b;

    private float fullAttackTime;

    private Quaternion rotOffset = Quaternion.Euler(0, 90, 0);

    /// <summary>
    /// Starts at the first enum value, PullBack, so the ballista begins by drawing back.
    /// </summary>
    private State state;
    /// <summary>
    /// Degrees of Y rotation each arm reaches at full draw: the left arm turns negative, the right
    /// arm positive.
    /// </summary>
    private float pullbackAngle = 25;
    /// <summary>
    /// Draw progress from 0 to 1, advanced by one unit per second of Tick time.
    /// </summary>
    private float pullbackTime;
    private float fireTime;

    public float MinTargetAngleForFiring = 15;

    public float RotateSpeed = 10;

    /// <summary>
    /// The gold check comes first, so when gold is at 0 or below the missing-staff message is not
    /// shown even if the tower is empty.
    /// </summary>
    string IOutputInfo.GetError() {
        if (Player.inst.Resources.Get(FreeResourceType.Gold) <= 0) {
            return "No gold with which to pay soldiers.";
        }
        else if (b.GetWorkerPercent() <= 0) {
            return "No one manning this tower, need more workers.";
        }
        return null;
    }

    string IOutputInfo.GetTitle() {
        return "Damage:";
    }

    string IOutputInfo.GetNum() {
        var timeBetwnShots = GetTimeBetweenShots();
        // Damage per shot divided by seconds between shots, times ten, truncated. For example, 1
        // damage every 2 seconds gives 0.5 × 10 = "5". With no staff the interval is
        // float.MaxValue, so the result is "0".
        return ((int)((pd.projectilePrefab.attackDamage / timeBetwnShots) * 10)).ToString();
    }

    string IOutputInfo.GetExplanation(Assets.OutputTileUI tileOutput) {
        // For example, an average skill of 0.5 gives 0.30 × 0.5 = 0.15, shown as "+15%".
        string exp = "Soldier skill: +" + ((int)(GetSkillBonusPercent() * 100)) + "%\n";

        float staffRatio = b.GetWorkerPercent();
        // The 0.999 threshold tolerates float error in a fully staffed building.
        if (staffRatio < 0.999f) { exp += "Need more soldiers for full dmg output.\n"; }

        if (staffRatio > 0) {
            // Yearly wage is the gold paid per payday times the number of paydays in a year.
            var amt = wage.Get(FreeResourceType.Gold) * PaydaysPerYear();
            exp += "Wages: " + (int)amt + " gold per year.\n";
        }
        return exp;
    }

    string IOutputInfo.GetUnit() {
        return "per second";
    }

    public bool ShowStaffDeficiencyMessage() {
        return true;
    }

    /// <summary>
    /// Caches the sibling Building and ProjectileDefense. It keeps the defense's configured
    /// AttackTime as the fastest base interval for GetTimeBetweenShots. It gives every ballista
    /// part the shared world material.
    /// </summary>
    void OnInit() {
        b = GetComponent<Building>();
        pd = GetComponent<ProjectileDefense>();
        fullAttackTime = pd.AttackTime;

        RotateParent.GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        Bolt.GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        StringR.GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        StringL.GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        ArmL.GetComponentInChildren<MeshRenderer>().material = World.inst.uniMaterial;
        ArmR.GetComponentInChildren<MeshRenderer>().material = World.inst.uniMaterial;
    }

    private float GetSkillBonusPercent() {
        // The bonus scales linearly with the building's average skill: a skill of 1 would give a
        // 30% shorter interval.
        return 0.30f * b.GetAvgSkill();
    }

    private float GetTimeBetweenShots() {
        float skillBonus = GetSkillBonusPercent();
        float staffRatio = b.GetWorkerPercent();
        // Interpolates from LongestAttackTime at zero staff to the skill-reduced full interval at
        // full staff. For example, fullAttackTime 2 and skill bonus 0.15 give 1.7; at half staff,
        // Lerp(6, 1.7, 0.5) = 3.85 seconds.
        float timeBetweenShots = Mathf.Lerp(LongestAttackTime, fullAttackTime * (1 - skillBonus), staffRatio);

        // An unstaffed tower gets an effectively infinite interval, which GetNum turns into a
        // damage figure of 0.
        if (staffRatio == 0) {
            timeBetweenShots = float.MaxValue;
        }
        return timeBetweenShots;
    }

    /// <summary>
    /// Replaces only the Y component of the local Euler angles and keeps the X and Z tilt.
    /// </summary>
    private void SetRotationY(Transform t, float y) {
        Quaternion euler = t.localRotation;
        Vector3 e1 = euler.eulerAngles;
        e1.y = y;
        euler.eulerAngles = e1;
        t.localRotation = euler;
    }

    private void FireProjectile() {
        if (state == State.PullBack) {
            // Ignored until the draw is essentially complete, so a shot can never start
            // mid-pullback. The bolt model is then hidden until the next reload.
            if (pullbackTime >= 0.999f) {
                state = State.Firing;
                pullbackTime = 1;
                fireTime = 0;

                SfxSystem.inst.PlayFromBank("BallistaFireBolt", transform.position);
                Bolt.gameObject.SetActive(false);
            }
        }
    }

    public override void Tick(float dt) {
        base.Tick(dt);


        // Unbuilt or unstaffed towers skip aiming and animation entirely, so the model freezes in
        // its current pose.
        if (!b.IsBuilt()) {
            return;
        }
        if (b.GetWorkerPercent() <= 0) {
            return;
        }

        var target = pd.attackTarget;
        // Equals(null) also catches destroyed Unity objects held through the interface reference,
        // where == null would not use Unity's overloaded comparison. In that case the tracking
        // target is used instead.
        if (target == null || target.Equals(null)) {
            target = pd.trackingTarget;
        }

        if (target != null && !target.Equals(null)) {
            var predPos = target.GetPredictedPosition(1);

            // The look rotation is built from the vector running from the predicted position to
            // the pivot. The prediction is asked for one unit ahead.
            Vector3 dir = RotateParent.position - predPos;
            Quaternion lookRot = Quaternion.LookRotation(dir);

            float dot = Vector3.Dot(dir.normalized, RotateParent.forward);
            // Firing stays suppressed while the angle between the pivot's forward and that vector
            // exceeds MinTargetAngleForFiring; for 15° the dot product must be at least cos 15° ≈
            // 0.966.
            pd.suppressFiring = dot < Mathf.Cos(MinTargetAngleForFiring * Mathf.Deg2Rad);

            // Turns at most RotateSpeed degrees per second, for example 10°/s, so large retargets
            // take several seconds.
            RotateParent.rotation = Quaternion.RotateTowards(RotateParent.rotation, lookRot, Time.deltaTime * RotateSpeed);
        }

      



        // Arm rotation update based on state
        if (state == State.PullBack) {
            pullbackTime += dt;
            if (pullbackTime > 1) {
                pullbackTime = 1;
            }
            // SmoothStep eases the draw in and out. The arms swing from 0 to ±pullbackAngle while
            // the bolt slides from z -0.15 to 0.15.
            float t = Mathf.SmoothStep(0, 1, pullbackTime);
            SetRotationY(ArmL, Mathf.Lerp(0, -pullbackAngle, t));
            SetRotationY(ArmR, Mathf.Lerp(0, pullbackAngle, t));
            Vector3 pos = Bolt.localPosition;
            pos.z = Mathf.Lerp(-0.15f, 0.15f, t);
            Bolt.localPosition = pos;
        }
        else if (state == State.Firing) {
            // The release runs five times faster than the draw, taking 0.2 seconds of dt.
            fireTime += dt * 5;
            if (fireTime > 1) {
                fireTime = 1;
                // When the release ends, the cycle restarts at PullBack. The bolt is shown again
                // and reset to z = 0 before the next draw moves it. In the same frame, t evaluates
                // to 1 and the arms land at 0.
                state = State.PullBack;
                pullbackTime = 0;
                SfxSystem.inst.PlayFromBank("BallistaPullBack", transform.position);

                Bolt.gameObject.SetActive(true);
                Vector3 pos = Bolt.localPosition;
                pos.z = 0f;
                Bolt.localPosition = pos;
            }
            float t = Mathf.SmoothStep(0, 1, fireTime);
            SetRotationY(ArmL, Mathf.Lerp(-pullbackAngle, 0, t));
            SetRotationY(ArmR, Mathf.Lerp(pullbackAngle, 0, t));
        }

        // String Update
        UpdateString(StringL, ArmL);
        // The strings are refreshed every Tick after the arm pose, so they follow the arms in both
        // states.
        UpdateString(StringR, ArmR);
    }

    private void UpdateString(Transform Xform, Transform arm) {
        // The tip is the bolt's first child; the string anchor is the first grandchild of the arm.
        Vector3 posOfBoltTip = Bolt.GetChild(0).transform.position;
        Vector3 posOfStringPoint = (arm.GetChild(0).GetChild(0).position);

        // Places the string at the midpoint of the two points. The 90° Y offset after LookRotation
        // puts the mesh's local X axis along the line between them.
        Xform.position = (posOfBoltTip + posOfStringPoint) * 0.5f;
        Xform.rotation = Quaternion.LookRotation(posOfStringPoint - posOfBoltTip) * rotOffset;

        Vector3 scale = Xform.localScale;
        // The X scale is set to two thirds of the tip-to-anchor distance, so the string stretches
        // as the arm draws back.
        scale.x = (posOfBoltTip - posOfStringPoint).magnitude * (2f / 3);
        Xform.localScale = scale;
    }
}
