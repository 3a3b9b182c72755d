/*
 * State changes only through the three Transition methods, and Update advances animTime for the
 * current state. In Walking, animTime counts distance travelled; in Attacking, it counts seconds.
 * Dying matches no case, so Update leaves the transform alone.
 */
using UnityEngine;

// Plays the ogre's animations: walking carries the ogre forward at fwdVel (root motion) with a
// footstep event each stride, attacking blends it into place and swings with a hit event.
public class ogreanimcontroller : MonoBehaviour
{
    private enum State { Walking, Attacking, Dying }

    public float fwdVel;
    public float strideLength = 0.5f;
    public float swingTime = 1f;

    private State state;
    private float animTime;
    private float blendTime;
    private Vector3 startPos, attackPos;
    private Quaternion startRot, attackRot;

    public void TransitionToWalking()
    {
        state = State.Walking;
        animTime = 0;
    }

    public void TransitionToAttacking(Vector3 pos, Quaternion rot, float blend)
    {
        state = State.Attacking;
        animTime = 0;
        fwdVel = 0;
        blendTime = blend;
        startPos = transform.position;
        startRot = transform.rotation;
        attackPos = pos;
        attackRot = rot;
    }

    public void TransitionToDying()
    {
        state = State.Dying;
        fwdVel = 0;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        switch (state)
        {
            case State.Walking:
                transform.position += transform.forward * fwdVel * dt;
                // Counts metres, not seconds. With fwdVel 2 and strideLength 0.5, Step fires every
                // 0.25 s, at most once per frame.
                animTime += fwdVel * dt;
                if (animTime >= strideLength)
                {
                    animTime -= strideLength;
                    SendMessage("Step");
                }
                break;
            case State.Attacking:
                animTime += dt;
                // Position and rotation reach the attack pose after blendTime and then stay there.
                float t = Mathf.Clamp01(animTime / blendTime);
                transform.position = Vector3.Lerp(startPos, attackPos, t);
                transform.rotation = Quaternion.Slerp(startRot, attackRot, t);
                if (animTime >= blendTime + swingTime)
                {
                    // Subtracting only swingTime keeps animTime past blendTime, so Hit repeats
                    // every swingTime. With blend 0.5 and swing 1, hits come at 1.5 s, 2.5 s and
                    // so on.
                    animTime -= swingTime;
                    SendMessage("Hit");
                }
                break;
        }
    }
}
