/*
 * Advances motion by one explicit Euler step of dt. Each method updates the velocity passed by ref
 * and returns the new position or orientation, so callers must keep both results.
 */
using UnityEngine;

public static class Kinematics
{
    public static Quaternion IntegrateRotation(Quaternion Rot, ref Vector3 AngVel, Vector3 Torque, float dt)
    {
        // The spin derivative is 0.5 * (ω as a pure quaternion) * q. It uses the angular velocity
        // from before torque is added, while the position methods move with the updated velocity.
        Quaternion drot = new Quaternion(AngVel.x, AngVel.y, AngVel.z, 0) * Rot;
        AngVel.x += Torque.x * dt;
        AngVel.y += Torque.y * dt;
        AngVel.z += Torque.z * dt;

        return Mathff.Normalized(new Quaternion(Rot.x + 0.5f * dt * drot.x, Rot.y + 0.5f * dt * drot.y, Rot.z + 0.5f * dt * drot.z, Rot.w + 0.5f * dt * drot.w));

    }

    public static Vector3 IntegratePos(Vector3 Pos, ref Vector3 Velocity, Vector3 Accel, float dt)
    {
        Velocity = Velocity + Accel * dt;
        return Pos + Velocity * dt;
    }

    public static Vector3 IntegratePosClamped(Vector3 Pos, ref Vector3 Velocity, Vector3 Accel, float dt, float MaxSpeed)
    {
        Velocity.x += Accel.x * dt;
        Velocity.y += Accel.y * dt;
        Velocity.z += Accel.z * dt;
        Velocity = Vector3.ClampMagnitude(Velocity, MaxSpeed);
        return new Vector3(Pos.x + Velocity.x * dt, Pos.y + Velocity.y * dt, Pos.z + Velocity.z * dt);
    }
}
