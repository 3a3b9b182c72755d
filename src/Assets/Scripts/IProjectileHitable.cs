/*
 * Something a projectile can aim at, lead and damage.
 */
using UnityEngine;

public interface IProjectileHitable {
    float GetRadius();
    Vector3 GetPosition();
    Vector3 GetPredictedPosition(float time);
    Vector3 GetVelocity();
    void TakeProjectileDamage(float dmg, Vector3 incomingVel);
}
