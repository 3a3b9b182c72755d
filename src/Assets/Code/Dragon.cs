/*
 * Moves a dragon model toward a point at flySpeed each frame and turns it, on the ground plane
 * only, toward that point or else toward a look target. Hit points drop through projectile damage
 * or Die, and at zero the body sinks to the ground. GetVelocity and GetPredictedPosition serve
 * ProjectileSystem's lead aiming.
 */
using UnityEngine;
using System;

// The dragon's body: flies to where DragonController sends it, faces where it looks, breathes fire, takes arrows, dies.
public class Dragon : MonoBehaviour, IProjectileHitable {
    [Serializable]
    public class DragonSaveData : SaveClass<Dragon, DragonSaveData> {
        float hp;
        float maxHp;
        float flySpeed;
        bool moving;
        SerializableVector3 position;
        SerializableVector3 moveTarget;

        /// <summary>
        /// Keeps hit points, speed, position and the move in progress; the look target, jaw state
        /// and head waggle are not saved.
        /// </summary>
        public override DragonSaveData Pack(Dragon d) {
            hp = d.hp;
            maxHp = d.maxHp;
            flySpeed = d.flySpeed;
            moving = d.moving;
            position = d.transform.position;
            moveTarget = d.moveTarget;
            return this;
        }

        public override Dragon Unpack(Dragon d) {
            d.hp = hp;
            d.maxHp = maxHp;
            d.flySpeed = flySpeed;
            d.moving = moving;
            d.transform.position = position;
            d.moveTarget = moveTarget;
            return d;
        }
    }

    const float fallSpeed = 3f;

    float hp;
    float maxHp;
    float flySpeed;
    float headWaggle;
    bool moving;
    Vector3 moveTarget;
    Transform lookTarget;

    internal bool JawOpen;

    public void Create(float hp, float strengthScaler) {
        this.hp = this.maxHp = hp;
        transform.localScale = Vector3.one * strengthScaler;
    }

    void Update() {
        Vector3 pos = transform.position;
        // Once dead, the body sinks fallSpeed units a second and stops at y 0. For example, from y
        // 6 it lands after two seconds.
        if (hp <= 0 && pos.y > 0) {
            transform.position = new Vector3(pos.x, Mathf.Max(0, pos.y - fallSpeed * Time.deltaTime), pos.z);
        }
        if (moving) {
            transform.position = Vector3.MoveTowards(pos, moveTarget, flySpeed * Time.deltaTime);
            // MoveTowards lands exactly on the target, so this exact comparison ends the move.
            moving = transform.position != moveTarget;
        }
        // Faces the move direction while flying, else the look target, else keeps its rotation,
        // since a zero vector fails the check below.
        Vector3 look = moving ? moveTarget - pos : lookTarget ? lookTarget.position - pos : Vector3.zero;
        look.y = 0;
        if (look.sqrMagnitude > 0) {
            // With the jaw open, the head sways left and right by up to headWaggle * 10 degrees.
            // An intensity of 1 gives plus or minus 10 degrees.
            transform.rotation = Quaternion.LookRotation(look) * Quaternion.Euler(0, JawOpen ? Mathf.Sin(Time.time * 2f) * headWaggle * 10f : 0f, 0);
        }
    }

    public void MoveTo(Vector3 target) {
        moveTarget = target;
        moving = true;
    }

    public void CancelMove() {
        moving = false;
    }

    public bool IsMoving() {
        return moving;
    }

    public bool NearEnd() {
        return Vector3.Distance(transform.position, moveTarget) < 1f;
    }

    public void SetFlySpeed(float speed) {
        flySpeed = speed;
    }

    /// <summary>
    /// Extrapolates in a straight line at the current velocity, so a dragon at rest predicts its
    /// present position.
    /// </summary>
    public Vector3 PredictPosition(float time) {
        return transform.position + GetVelocity() * time;
    }

    public void SetLookTarget(System.Object target) {
        // Takes a GameObject or any component; anything else, null included, clears the target.
        lookTarget = target is GameObject ? (target as GameObject).transform : target is Component ? (target as Component).transform : null;
    }

    public void HeadWaggleIntensity(float intensity) {
        headWaggle = intensity;
    }

    public float HP() {
        return hp;
    }

    public float MaxHP() {
        return maxHp;
    }

    public void Die() {
        hp = 0;
        moving = false;
        JawOpen = false;
        lookTarget = null;
    }

    public void Roar() {
        SfxSystem.inst.PlayFromBank("DragonRoar", transform.position);
    }

    /// <summary>
    /// The sound plays only when the jaw goes from closed to open, not on every call.
    /// </summary>
    public void FireBreath(bool on) {
        if (on && !JawOpen) {
            SfxSystem.inst.PlayFromBank("DragonFireBreath", transform.position);
        }
        JawOpen = on;
    }

    public float GetRadius() {
        return transform.localScale.x;
    }

    public Vector3 GetPosition() {
        return transform.position;
    }

    public Vector3 GetPredictedPosition(float time) {
        return PredictPosition(time);
    }

    public Vector3 GetVelocity() {
        return moving ? (moveTarget - transform.position).normalized * flySpeed : Vector3.zero;
    }

    public void TakeProjectileDamage(float dmg, Vector3 incomingVel) {
        hp -= dmg;
    }
}
