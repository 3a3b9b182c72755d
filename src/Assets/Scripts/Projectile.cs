/*
 * Moves a pooled projectile along a closed-form ballistic arc from initPos and initVel under a
 * fixed gravity. It damages the target and returns to the pool once it is within hitRadius, or
 * once it drops below y = 0. Init resets the flight clock so a reused instance restarts its arc.
 */
using UnityEngine;
using System;

public class Projectile : PooledObject {

    private enum State { InFlight, Hit };

    public IProjectileHitable target;
    public float attackDamage = 1;
    public float hitRadius = 1;

    /// <summary>
    /// Constant downward pull of 2.5 units/s², applied in both the velocity and the position
    /// formulas.
    /// </summary>
    internal Vector3 gravity = new Vector3(0, -2.5f, 0);
    public Vector3 initVel;
    public Vector3 initPos;
    float time;

    State state;
    Vector3 vel;

    public override void Init() {
        state = State.InFlight;
        time = 0;
        base.Init();
        
    }

    void Update() {
        switch (state) {
            case State.InFlight:
                time += Time.deltaTime;
                 // Velocity is derived fresh from elapsed time; it orients the model and is also
                 // passed as the hit direction.
                 vel = initVel + gravity * time;

                transform.rotation = Quaternion.LookRotation(vel.normalized, new Vector3(0,1,0));
                // Position is p0 + v0·t + ½·g·t². At t = 2 the gravity term lowers it by 0.5 × 2.5
                // × 4 = 5 units.
                transform.position = initPos + initVel * time + .5f * gravity * (time * time);

                if (transform.position.y < 0) {
                    Release();
                }

                // Equals(null) also detects destroyed Unity objects behind the interface. The
                // comparison uses squared distance against hitRadius².
                if (target != null && !target.Equals(null)) {
                    var diff = target.GetPosition() - transform.position;
                    var sqrmag = diff.sqrMagnitude;
                    if (sqrmag < hitRadius * hitRadius) {
                        target.TakeProjectileDamage(attackDamage, vel);
                        Release();
                    }
                }

                break;

            case State.Hit:
                break;
        }
    }
}
