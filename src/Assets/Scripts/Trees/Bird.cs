/*
 * Animates flocking birds that fly around and perch on trees. BlendShapeAnim cycles mesh blend
 * shapes as wingbeats. Each Bird switches between flying and landing: flying mixes attraction,
 * separation and alignment with nearby birds, boundary pushes and drag, while landing pulls the
 * bird toward a point on a nearby tree. Physics advances in fixed 0.1-second steps in
 * FixedBirdUpdate. UpdateBird interpolates between the last two steps for display and speeds wing
 * flaps up at low speed. Winter forces birds to land, and busy ground around the landing spot
 * makes them take off.
 */
using UnityEngine;

/// <summary>
/// Crossfades blend shapes in a ring: the current shape's weight rises by dt while the previous
/// one's falls by 1.1 times dt. Once the current weight reaches 1, the index moves on unless it
/// equals playToIndex, where it holds; -1 never matches, so the shapes keep looping.
/// </summary>
public class BlendShapeAnim
{
    SkinnedMeshRenderer renderer;
    int NumShapes;
    float[] weights;
    int idx = 0;
    public int playToIndex = -1;

    public void Init(int num, SkinnedMeshRenderer r)
    {
        renderer = r;
        NumShapes = num;
        weights = new float[NumShapes];

        // num must not exceed the mesh's blend shape count, since indices 0 to num-1 are written.
        for (int i = 0; i < weights.Length; ++i)
            renderer.SetBlendShapeWeight(i, 0f);

        idx = 0;
    }

    public void Update(float dt)
    {
        int prev = idx - 1;
        // Wraps around; for example, with 4 shapes and idx 0, prev is 3.
        if (prev < 0)
            prev = NumShapes - 1;

        weights[prev] = Mathf.Clamp01(weights[prev] - dt * 1.1f);

        // Weights are kept in 0..1 and scaled to the 0..100 blend shape range.
        renderer.SetBlendShapeWeight(idx, weights[idx] * 100f);
        renderer.SetBlendShapeWeight(prev, weights[prev] * 100f);


        weights[idx] += dt;

        // This uses the unclamped weight; for example, 0.95 plus 0.1 gives 1.05, which advances
        // the index, and the clamp below then applies to the new index.
        if (weights[idx] >= 1f && idx != playToIndex)
        {
            ++idx;
            if (idx >= NumShapes)
                idx = 0;
        }

        weights[idx] = Mathf.Clamp01(weights[idx]);
    }
}

public class Bird : MonoBehaviour
{
    public SkinnedMeshRenderer meshRenderer;

    enum State
    {
        Flying,
        Landing,
    }

    State state = State.Flying;

    float FlyingTime = 3f;
    /// <summary>
    /// Seconds the current state lasts, measured from FlyingTime or LandingTime.
    /// </summary>
    float Duration;

    Vector3 LandingPos;
    float LandingTime = -999f;


    Vector3 velocity = new Vector3();
    Vector3 rotVel = new Vector3();

    /// <summary>
    /// Physics runs every timeStep seconds; CurrLoc/CurrRot and NextLoc/NextRot hold the last two
    /// step results that rendering blends between.
    /// </summary>
    float timeStep = 0.1f;
    Vector3 CurrLoc, NextLoc;
    Quaternion CurrRot, NextRot;
    float totalTime;

    BlendShapeAnim anim = new BlendShapeAnim();


    void Start()
    {
        Reset();

        anim.Init(4, meshRenderer);
    }

    public void Reset()
    {
        Fly();

        // The integer Range gives 0..99, so 49 in 100 birds get a halved first flight. The random
        // totalTime offsets the birds' step phases.
        if (Random.Range(0, 100) > 50)
        {
            Duration *= 0.5f;
        }

        totalTime = Random.value * timeStep;
    }


    internal void SetPosition(Vector3 P)
    {
        transform.position = P;
        // Setting both points stops the first interpolation from sliding in from the origin.
        CurrLoc = NextLoc = P;
    }

    void Land()
    {
        state = State.Landing;

        // Fallback landing point, 3 units off on X and Z at ground height, used if no tree is
        // scanned.
        LandingPos = new Vector3(transform.position.x + 3f, 0f, transform.position.z + 3f);

        Vector3 p = transform.position;
        TreeSystem.TreeData closest = new TreeSystem.TreeData();
        float closestDist = float.MaxValue;

        var trees = TreeSystem.inst.treeData;

        // Scans every other tree, starting at a random 0 or 1. Each candidate's distance gets a
        // random square of 0 to 4 added, so the bird doesn't always pick the nearest tree.
        for (int i = Random.Range(0, 2), e = TreeSystem.inst.GetTreeCount(); i < e; i += 2)
        {
            float d = Mathff.DistSqrdXZ(trees[i].pos, p);
            float rx = Random.Range(0, 5);
            d += rx * rx;

            if (d < closestDist)
            {
                closestDist = d;
                closest = trees[i];
            }
        }

        if (closestDist < float.MaxValue)
        {
            // The bird lands at a random offset within 15% of the tree's scale on each axis around
            // its position.
            Vector3 ext = closest.scale * 0.15f;
            LandingPos = closest.pos + new Vector3(
                Random.Range(-ext.x, ext.x),
                Random.Range(-ext.y, ext.y),
                Random.Range(-ext.z, ext.z));
        }

        LandingTime = Time.time;
        // The integer Range gives a perch of 15 to 19 seconds; Fly likewise gives 18 to 24
        // seconds.
        Duration = Random.Range(15, 20);
    }

    void Fly()
    {
        state = State.Flying;
        FlyingTime = Time.time;

        Duration = Random.Range(18, 25);
    }

    void CalcFlyingForces(float dt, Bird[] birds, BirdSystem sys, Transform Bounds, ref Vector3 Accel)
    {
        Vector3 P = NextLoc;
        Vector3 F = transform.forward;
        Vector3 Vn = velocity.normalized;

        int numNearby = 0;

        float repelRadius = sys.repelRadius;
        float repelRadiusSqr = repelRadius * repelRadius;
        float alignRadius = sys.alignRadius;
        float alignRadiusSqr = alignRadius * alignRadius;
        float attractRadius = sys.attractRadius;
        float attractRadiusSqr = attractRadius * attractRadius;

        for (int i = 0; i < birds.Length; ++i)
        {
            if (birds[i] == this)
                continue;

            if (birds[i].state == State.Landing)
                continue;

            Vector3 O = birds[i].NextLoc;
            Vector3 diff = O - P;
            float dSqr = diff.x * diff.x + diff.y * diff.y + diff.z * diff.z;

            // Birds outside all three radii are skipped; at most 21 neighbours are processed
            // before the loop breaks.
            if (dSqr > alignRadiusSqr && dSqr > repelRadiusSqr && dSqr > attractRadiusSqr)
                continue;


            if (numNearby > 20)
                break;
            numNearby++;

            // Adding 0.001 avoids dividing by zero when two birds share a position.
            float d = Mathf.Sqrt(dSqr) + 0.001f;
            Vector3 dn = diff / d;

            if (d < sys.attractRadius)
            {
                // Attraction is linear: full at distance 0 and zero at attractRadius; for example,
                // radius 4 and d 1 give 0.75.
                float A = Mathff.Clamp01((attractRadius - d) / attractRadius);
                Accel += dn * dt * sys.attract * A;
            }

            float r = Mathff.Clamp01(1f - d / repelRadius);

            // Removes the part of the heading that points toward the neighbour, giving a direction
            // to slide past it. The fallback to right covers headings that cancel out completely.
            Vector3 dnp = Vn - Mathff.Clamp01(Vector3.Dot(dn, Vn)) * dn;
            if (dnp == Vector3.zero)
                dnp = transform.right;

            dnp.Normalize();


            Accel += dnp * dt * r * sys.repel;
            Accel += -dn * dt * r * sys.repel;


            // Full weight up to one unit inside alignRadius, then fading out; for example, radius
            // 3 and d 2.5 give 0.5. Only neighbours ahead of the heading count.
            float a = Mathff.Clamp01(alignRadius - d);
            a *= Mathf.Clamp01(Vector3.Dot(Vn, dn));

            Accel += birds[i].velocity * dt * a * sys.align;
        }

        if (!Mathff.BoxContains(Bounds, P))
        {
            Vector3 C = Mathff.ClosestPointOnBox(Bounds, P);
            Vector3 toBound = C - P;

            // Outside the box, the bird is pulled toward the nearest box point, capped at 10 units
            // before the gain of 10. The next lines damp up to one unit of speed heading away from
            // the box.
            Accel += Vector3.ClampMagnitude(toBound, 10f) * 10f;

            Vector3 toBondN = -toBound.normalized;
            Vector3 d = toBondN * Mathff.Clamp01(Vector3.Dot(velocity, toBondN));
            Accel += -d * dt * 10f;
        }
        else
        {
            // if too close to the boundary, push away from it
            float boundRadius = 0.5f;

            Vector3 C = Mathff.ClosestPointOnBox(Bounds, P);
            Vector3 toBound = C - P;
            float dist = toBound.magnitude;

            // At dist 0, toBound becomes zero instead of being divided by zero.
            if (dist > 0)
                toBound /= dist;
            else
                toBound = Vector3.zero;

            if (dist < boundRadius)
            {
                // Strength runs from 1 at dist 0 to 0 at boundRadius; for example, dist 0.25 gives
                // 0.5. The bird slides along the wall and is braked when moving toward it.
                float strength = 1f - (dist / boundRadius);

                Vector3 dnp = Vn - Mathff.Clamp01(Vector3.Dot(Vn, -toBound)) * -toBound;
                dnp.Normalize();

                Accel += dnp * (20f * strength);

                Vector3 d = toBound * Mathff.Clamp01(Vector3.Dot(velocity, toBound));
                Accel += -d * dt * 10f * strength;
            }
        }

        // drag
        Accel += -velocity * sys.drag * dt;
    }

    void CalcLandingForces(float dt, Bird[] birds, BirdSystem sys, Transform Bounds, ref Vector3 Accel)
    {
        Vector3 P = transform.position;

        Vector3 F = transform.forward;
        Vector3 to = LandingPos - P;
        float d = to.magnitude;
        to /= d;

        // The pull shrinks as the bird nears its target; for example, d 5 gives 2 and d 0.5 gives
        // 0.5. Drag here is ten times the flying drag.
        float weight = Mathf.Clamp(d, 0f, 2f);
        Accel += to * (weight);

        // drag
        Accel += -velocity * sys.drag * dt * 10f;
    }

    void FixedBirdUpdate(float dt, Bird[] birds, BirdSystem sys, Transform Bounds)
    {
        Vector3 P = NextLoc;
        Vector3 F = NextRot * Vector3.forward;  //how is forward defined for a blackbird!?!?!?!

        // The previous result becomes the interpolation start before the new step is computed.
        CurrLoc = NextLoc;
        CurrRot = NextRot;

        Vector3 Accel = new Vector3(0, 0, 0);

        switch (state)
        {
            case State.Flying:
                {
                    CalcFlyingForces(dt, birds, sys, Bounds, ref Accel);

                    float elapsed = Time.time - FlyingTime;
                    // Outside winter, the bird lands after Duration; in winter, a flying bird
                    // lands on its next step.
                    if (elapsed > Duration && Weather.inst.season != Weather.Season.Winter)
                    {
                        Land();
                    }

                    if (Weather.inst.season == Weather.Season.Winter)
                    {
                        Land();
                    }
                }
                break;
            case State.Landing:
                {
                    CalcLandingForces(dt, birds, sys, Bounds, ref Accel);

                    if (IsScared())
                    {
                        Fly();
                    }

                    float elapsed = Time.time - LandingTime;

                    if (elapsed > Duration)
                    {
                        Fly();
                    }
                }
                break;
        }

        // The velocity is updated by reference, and sys.maxSpeed is passed as the clamp limit.
        NextLoc = Kinematics.IntegratePosClamped(
            NextLoc, ref velocity, Accel, dt, sys.maxSpeed);

        Vector3 RotAccel = new Vector3();

        Vector3 UP = new Vector3(0, 1, 0);
        // S is the side axis of the forward vector, and cU is up in a roll-free frame. Crossing
        // the rendered up with cU gives a torque toward level, scaled by unroll.
        Vector3 S = Vector3.Cross(F, UP);
        Vector3 cU = Vector3.Cross(S, F).normalized;
        Vector3 cUp = Vector3.Cross(transform.up, cU);

        RotAccel.x += cUp.x * sys.unroll;
        RotAccel.y += cUp.y * sys.unroll;
        RotAccel.z += cUp.z * sys.unroll;

        // This torque turns the rendered nose toward the velocity.
        Vector3 cFV = Vector3.Cross(transform.forward, velocity);
        RotAccel.x += cFV.x * sys.rotAlign;
        RotAccel.y += cFV.y * sys.rotAlign;
        RotAccel.z += cFV.z * sys.rotAlign;

        RotAccel += -rotVel * (dt * sys.rotDrag);

        NextRot = Kinematics.IntegrateRotation(NextRot, ref rotVel, RotAccel, dt);
    }

    public void UpdateBird(float dt, Bird[] birds, BirdSystem sys, Transform Bounds)
    {
        totalTime += dt;

        if (totalTime > timeStep)
        {
            FixedBirdUpdate(timeStep, birds, sys, Bounds);
            // At most one step runs per call, and the remainder is kept; for example, a
            // 0.25-second total runs one step and keeps 0.05.
            totalTime %= timeStep;
        }

        // The blend fraction between the last two steps.
        float t = Mathf.Clamp01(totalTime / timeStep);

        transform.position = Vector3.Lerp(CurrLoc, NextLoc, t);
        transform.rotation = Quaternion.Slerp(CurrRot, NextRot, t);

        // flap speed faster when not going as fast
        float flapUp = (sys.maxSpeed - velocity.magnitude) / sys.maxSpeed;
        // At rest this is 1, and at max speed it is 0, clamped up to 0.6; for example, half speed
        // gives 0.5, which becomes 0.6.
        flapUp = Mathf.Clamp(flapUp, 0.6f, 1f);
        anim.Update(dt * flapUp * 10f);

        if (state == State.Landing)
        {
            Vector3 to = LandingPos - transform.position;
            float distSqr = to.sqrMagnitude;
            // Within 0.35 units of the landing point, the wing cycle stops at shape 0.
            if (distSqr < 0.35f * 0.35f)
            {
                anim.playToIndex = 0;
            }
            else
            {
                anim.playToIndex = -1;
            }
        }
        else
        {
            anim.playToIndex = -1;
        }
    }


    bool IsScared()
    {
        Vector3 P = transform.position;
        int x, z;
        World.inst.ToGridCoord(LandingPos, out x, out z);
        // Clamping to 2..size-2 keeps every x±1, z±1 cell read below on the grid.
        x = Mathf.Clamp(x, 2, World.inst.GridWidth - 2);
        z = Mathf.Clamp(z, 2, World.inst.GridHeight - 2);

        bool aBusy = false;
        // Any busy cell in the 3×3 block around the landing point scares the bird.
        aBusy |= World.inst.GetCellDataUnsafe(x + 0, z + 0).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x + 1, z + 0).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x + 0, z + 1).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x + 1, z + 1).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x - 1, z + 0).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x + 0, z - 1).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x - 1, z - 1).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x - 1, z + 1).Busy;
        aBusy |= World.inst.GetCellDataUnsafe(x + 1, z - 1).Busy;

        return aBusy;
    }
}
