/*
 * An attacking monster driven by a status machine. After Wake it repeatedly scores player
 * buildings, claims one through RaiderSystem, walks to its nearest reachable free side cell and
 * attacks it. Once it has no target or has reached its kill quota, it walks back to where it woke
 * and waits. A static monsters list holds every enabled instance; it is used to spread targets
 * apart and to answer nearest and nearby queries. Update also handles wading, the damage flash,
 * felling trees in newly entered cells and tracking velocity for projectile aiming.
 */
using Assets.Code;
using System.Collections.Generic;
using UnityEngine;

public class SiegeMonster : MonoBehaviour, IProjectileHitable
{
    /// <summary>
    /// Fetched in Start; every status transition and walking speed is driven through it.
    /// </summary>
    private ogreanimcontroller animController;
    /// <summary>
    /// Reused buffer that GetNeighborCells fills with the four side cells, so target searches do
    /// not allocate a new array.
    /// </summary>
    private Cell[] scratchNeighbors = new Cell[4];
    /// <summary>
    /// Reused path, built only to test whether a side cell can be reached.
    /// </summary>
    private List<Vector3> scratchPath = new List<Vector3>();
    float IProjectileHitable.GetRadius()
    {
        return 1f;
    }

    Vector3 IProjectileHitable.GetPosition()
    {
        // The aim point sits one unit above the pivot. GetPredictedPosition ignores the time and
        // returns the same point.
        return transform.position + new Vector3(0, 1, 0);
    }

    Vector3 IProjectileHitable.GetPredictedPosition(float time)
    {
        return transform.position + new Vector3(0, 1, 0);
    }

    /// <summary>
    /// Gets the velocity of this target.
    /// </summary>
    Vector3 IProjectileHitable.GetVelocity()
    {
        // lastVel is recomputed every Update from the change in position.
        return lastVel;
    }

    void IProjectileHitable.TakeProjectileDamage(float dmg, Vector3 incomingVel)
    {
        TakeDamage(dmg);
    }

    /// <summary>
    /// Indicates the remaining health of this ogre.
    /// </summary>
    public float life = 100;
    /// <summary>
    /// Set on each hit to 0.03 + damage × 0.01 seconds; for example, 10 damage flashes for 0.13 s.
    /// </summary>
    private float damageFlashTime;
    /// <summary>
    /// Seconds spent in Dying before the GameObject is destroyed.
    /// </summary>
    private float deathTimer = 5;
    private enum Status { StartWait, EndWait, Seeking, Attacking, Dying, Dead }
    /// <summary>
    /// Starts at StartWait, the enum's default value. Wake moves it to Seeking, reaching the
    /// building moves it to Attacking, and Hit or losing the target moves it back to Seeking.
    /// Returning home sets EndWait, and lethal damage sets Dying.
    /// </summary>
    private Status status;
    /// <summary>
    /// Set by Wake; the monster walks back here once it is done attacking.
    /// </summary>
    private Vector3 sleepPos;
    public bool debugDrawPath;
    internal Vector3 lastPos;
    private Vector3 lastVel;
    public ParticleSystem wake;
    /// <summary>
    /// These values are compared with Building.categoryHash and uniqueNameHash to classify
    /// buildings in FindClosestTarget.
    /// </summary>
    private int rubbleHash = "rubble".GetHashCode();
    private int keepHash = "keep".GetHashCode();
    private int pathHash = "path".GetHashCode();
    private int ballistaHash = "ballista".GetHashCode();
    private int stockpileHash = "stockpile".GetHashCode();
    private int castleblockHash = "castleblock".GetHashCode();
    private int archerHash = "archer".GetHashCode();
    private int granaryHash = "granary".GetHashCode();

    void Start()
    {
        animController = GetComponent<ogreanimcontroller>();

        // The kill quota scales with population. Below 100 it is 2. From 100 to 300,
        // Random.Range(3, 5) gives 3 or 4, because the int maximum is exclusive. Above 300 it
        // gives 4 to 6.
        var population = Player.inst.TotalWorkers();
        if (population < 100)
        {
            desiredKill = 2;
        }
        else if (population >= 100 && population <= 300)
        {
            desiredKill = Random.Range(3, 5);
        }
        else
        {
            desiredKill = Random.Range(4, 7);
        }
    }

    internal bool IsWaitingOnStart()
    {
        return status == Status.StartWait;
    }
    internal bool IsWaitingOnEnd()
    {
        return status == Status.EndWait;
    }

    internal bool IsDead()
    {
        // Dying already counts as dead, so damage and nearby checks ignore a monster during its
        // death animation.
        return status == Status.Dying || status == Status.Dead;
    }

    public void TakeDamage(float damage)
    {
        // Ignoring hits after death ensures the achievement, sound and list removal happen only
        // once.
        if (IsDead())
            return;
        damageFlashTime = 0.03f + damage * 0.01f;

        life -= damage;
        if (life <= 0)
        {
            Assets.Achievements.inst.AchieveFirstOgreKill();
            animController.TransitionToDying();
            status = Status.Dying;
            // Removed at once so that a dying monster no longer affects target spreading,
            // ClosestMonster or AnyAliveNearby; OnDisable later tries to remove it again.
            monsters.Remove(this);
            SfxSystem.inst.PlayFromBank("OgreDeath", transform.position);
        }
        else
        {
            SfxSystem.inst.PlayFromBank("OgreHitByArrow", transform.position);
        }
    }

    void OnEnable()
    {
        monsters.Add(this);
    }

    void OnDisable()
    {
        // Releasing the mark lets other raiders pick this building again.
        monsters.Remove(this);
        
        if (target)
        {
            RaiderSystem.inst.RemoveMark(target);
        }
    }

    /// <summary>
    /// Skips rubble, the keep, paths, substructures, ignored, already marked and destroyed
    /// buildings, then scores the rest by weighted distance. Castle blocks, archers and ballistas
    /// count at 0.25 of their distance, stockpiles and granaries at 0.5, and anything else at
    /// max(distance, 1) × 4. For example, a wall at 20 scores 5, a granary at 12 scores 6 and a
    /// house at 3 scores 12, so the wall wins. The lowest score is returned, or null if nothing
    /// qualifies.
    /// </summary>
    GameObject FindClosestTarget(List<Building> ignoreList)
    {
        Vector3 mypos = transform.position;
        float closest = float.MaxValue;
        GameObject closestTarget = null;
        for (int i = 0; i < Player.inst.Buildings.Count; i++)
        {
            var otherBld = Player.inst.Buildings[i];
            if (otherBld.categoryHash == rubbleHash) continue;
            if (otherBld.uniqueNameHash == keepHash) continue;
            if (otherBld.categoryHash == pathHash) continue;
            if (otherBld.SubStructure) continue;
            if (ignoreList.Contains(otherBld)) continue;

            if (RaiderSystem.inst.IsTargetMarked(otherBld.gameObject)) continue;
            if (otherBld.IsDestroyed()) continue;
            
            float dist = (mypos - otherBld.transform.position).magnitude;
            
            if (otherBld.uniqueNameHash == castleblockHash || otherBld.uniqueNameHash == archerHash || otherBld.uniqueNameHash == ballistaHash)
            {
                dist *= 0.25f;
            }
            else if (otherBld.categoryHash == stockpileHash || otherBld.categoryHash == granaryHash)
            {
                dist *= 0.5f;
            }
            else
            {
                dist = Mathf.Max(dist, 1f) * 4f;
            }

            // Crowding penalty: every monster whose target is within 3 units of this building adds
            // (3 - distance) × 5. A target 1 unit away adds 10, which pushes monsters toward
            // different areas. The caller has no target at this point, so its own target is never
            // counted.
            for (int j = 0; j < monsters.Count; ++j)
            {
                if (monsters[j].target)
                {
                    float distToOtherTarget = Vector3.Distance(monsters[j].target.transform.localPosition, otherBld.transform.localPosition);
                    float boost = Mathf.Max(3 - distToOtherTarget, 0f);
                    dist += boost * 5f;
                }
            }

            if (dist < closest)
            {
                closest = dist;
                closestTarget = otherBld.gameObject;
            }
        }
        return closestTarget;
    }

    void FindTargetIfNeeded()
    {
        // An existing target is kept until it is cleared by TransitionToSeeking or destroyed.
        if (target) { return; }

        //list to hold ignored
        List<Building> ignoreList = new List<Building>(Player.inst.Buildings.Count + 1);

        Vector3 mypos = transform.position;
        // Tries successive best candidates until one has a reachable side or five have been
        // rejected; the loop also stops after as many tries as there are buildings.
        for (int i = Player.inst.Buildings.Count; ignoreList.Count < 5 && i > 0; --i)
        {
            var candidate = FindClosestTarget(ignoreList);
            if (candidate)
            {
                Cell bestAdjCell = null;
                float bestAdjDist = float.MaxValue;
                // A side cell is usable only if it exists, does not block the viking foot path and
                // has a non-empty path from the monster. Among those, the closest by squared
                // straight-line distance wins, not by path length.
                World.inst.GetNeighborCells(candidate.GetComponent<Building>().GetCell(), ref scratchNeighbors);
                for (int nb = 0; nb < 4; ++nb)
                {
                    //missing or blocked
                    if (scratchNeighbors[nb] == null || World.BlocksFootPathForVikings(scratchNeighbors[nb])) continue;

                    //no path
                    World.inst.FindOgrePathVikings(mypos, scratchNeighbors[nb].Center, ref scratchPath);
                    if (scratchPath.Count <= 0) continue;

                    float dist = (scratchNeighbors[nb].Center - mypos).sqrMagnitude;
                    if (dist < bestAdjDist)
                    {
                        bestAdjDist = dist;
                        bestAdjCell = scratchNeighbors[nb];
                    }
                }
                if (bestAdjCell != null)
                {
                    target = candidate;
                    targetCell = bestAdjCell;
                    // Marking makes other monsters skip this building in FindClosestTarget.
                    RaiderSystem.inst.MarkTarget(target);
                    break;
                }
                else
                {
                    // A building with no reachable free side is left out for the rest of this
                    // search only.
                    ignoreList.Add(candidate.GetComponent<Building>());
                }
            }
        }
    }

    public void Wake()
    {
        // Only a waiting monster can be woken; later calls do nothing.
        if (status == Status.StartWait)
        {
            status = Status.Seeking;
            sleepPos = transform.position;
        }
    }


    /// <summary>
    /// Shared by all instances; entries are added in OnEnable and removed in OnDisable or on death.
    /// </summary>
    public static List<SiegeMonster> monsters = new List<SiegeMonster>();

    public float Speed = 0.5f;
    public float targetSyncDist = 1.5f;
    /// <summary>
    /// While moving, the path is rebuilt at most every 0.5 s; Update forces an immediate rebuild
    /// when the target is lost.
    /// </summary>
    private Timer pathUpdateTimer = new Timer(0.5f);
    private List<Vector3> path = new List<Vector3>();
    private Cell lastCell;
    private GameObject target;
    private Cell targetCell;
    private Timer attackTimer = new Timer(1f);
    private int pathIndex = 0;
    /// <summary>
    /// Set to 0.75 while wading and to 1 otherwise.
    /// </summary>
    private float speedMul = 1;

    /// <summary>
    /// Returns true once the monster is within 0.25 of targetPos on the horizontal plane, ignoring
    /// height. Otherwise it advances Speed × speedMul units per second along path and returns
    /// false, even when no path exists. Overshoot carries on to the next waypoint: with Speed 0.5
    /// and dt 0.1 the step is 0.05, so a waypoint 0.02 away is reached and the remaining 0.03 is
    /// spent moving toward the next one.
    /// </summary>
    bool MoveTo(Vector3 targetPos, float dt)
    {
        Vector3 mypos = transform.position;

        if (debugDrawPath)
        {
            for (int i = 0; i < path.Count; ++i)
            {
                DebugEx.DrawCircle(path[i], 0.25f, Color.red, new Vector3(0, 1, 0), new Vector3(1, 0, 0), 6, 0.1f);
            }
        }
        if (Vector3Extensions.xz(mypos - targetPos).magnitude > 0.25f)
        {
            //make a new path if it's time
            if (pathUpdateTimer.Update(dt))
            {
                World.inst.FindOgrePathVikings(mypos, targetPos, ref path);
                // Each new path is followed from its first waypoint.
                pathIndex = 0;
            }

            if (path.Count > 0)
            {
                Vector3 waypoint = path[pathIndex];
                float distanceToTravel = Speed * dt * speedMul;
                animController.fwdVel = Speed * speedMul;
                Vector3 toWaypoint = (waypoint - mypos);
                float dist = toWaypoint.magnitude;
                if (dist <= distanceToTravel || dist == 0)
                {
                    mypos = waypoint;
                    pathIndex++;
                    if (pathIndex < path.Count)
                    {
                        mypos = Vector3.MoveTowards(mypos, path[pathIndex], distanceToTravel - dist);
                    }
                }
                else
                {
                    mypos += (toWaypoint / dist) * distanceToTravel;
                }
                Vector3 dir = (mypos - transform.position).xz().normalized;
                // Turns toward the horizontal direction of this frame's movement, by at most 120
                // degrees per second.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 120f * Time.deltaTime);
            }
            return false;
        }
        else
        {
            return true;
        }
    }

    public SkinnedMeshRenderer mesh;

    void Update()
    {
        float dt = Time.deltaTime;
        switch (status)
        {
            case Status.EndWait:
            case Status.StartWait:
                //slow to stop
                animController.fwdVel -= Time.deltaTime;
                animController.fwdVel = Mathf.Max(animController.fwdVel, 0);
                break;
            case Status.Seeking:
                {
                    if (!target)
                    {
                        // With no target the destination changes, so the timer is pushed past its
                        // period and the next MoveTo rebuilds the path at once.
                        pathUpdateTimer.CurrTime = 999; //this will force a path update immediately
                    }

                    FindTargetIfNeeded();

                    // Once the monster has no target or has met its kill quota, it heads back to
                    // sleepPos and waits there in EndWait.
                    if (!target || killCount >= desiredKill)
                    {
                        if (MoveTo(sleepPos, dt))
                        {
                            status = Status.EndWait;
                        }
                    }
                    else if (target)
                    {
                        // Direction from the building to the chosen side cell, reduced by
                        // Mathff.GetPrimaryAxis; the attack pose faces the opposite way, back
                        // toward the building.
                        Vector3 extendedDir = targetCell.Position - target.transform.position;
                        extendedDir = Mathff.GetPrimaryAxis(extendedDir.xz());
                        if (MoveTo(targetCell.Center, dt))
                        {
                            status = Status.Attacking;
                            animController.TransitionToAttacking(targetCell.Center, Quaternion.LookRotation(-extendedDir), 0.5f);
                        }
                    }
                }
                break;
            case Status.Attacking:
                // Unity's null check also catches a destroyed target GameObject, which sends the
                // monster back to seeking.
                if (!target)
                {
                    TransitionToSeeking();
                }
                break;
            case Status.Dying:
                deathTimer -= Time.deltaTime;
                if (deathTimer <= 0)
                {
                    Object.Destroy(gameObject);
                }
                break;

        }
        float targetFootVal = 0;
        var cellbelow = World.inst.GetCellData(transform.localPosition);
        // A water cell counts as wading unless it holds a path structure. Wading cuts speed to
        // 0.75, plays the wake particles and eases the first child down to -0.2.
        bool wade = (cellbelow != null && cellbelow.Type == ResourceType.Water && !cellbelow.StructureCompareCategory("path"));
        if (wade)
        {
            speedMul = 0.75f;
            if (wake.isStopped)
            {
                wake.Play();
            }
            targetFootVal = -0.2f;
        }
        else
        {
            speedMul = 1;
            if (!wake.isStopped)
            {
                wake.Stop();
            }
        }

        var footTr = transform.GetChild(0).transform;
        var footPos = footTr.localPosition;
        // Blending by dt × 10 closes about 20% of the gap per frame at dt = 0.02.
        footPos.y = Mathf.Lerp(footPos.y, targetFootVal, dt * 10);
        footTr.localPosition = footPos;

        
        //monster flash damage
        if (damageFlashTime > 0)
        {
            damageFlashTime -= dt;
            if (damageFlashTime <= 0)
            {
                mesh.material.SetFloat("_DamageAlpha", 0f);
            }
            else
            {
                mesh.material.SetFloat("_DamageAlpha", 1f);
            }

        }
        //test if we are on a new cell
        if (status != Status.StartWait && status != Status.EndWait)
        {
            Cell currentCell = World.inst.GetCellData(transform.position);
            if (currentCell != lastCell && currentCell != null)
            {
                TreeSystem.inst.FellAllTrees(currentCell);
            }
            lastCell = currentCell;
        }
        // Velocity in units per second, reported to projectiles through GetVelocity.
        lastVel = (transform.position - lastPos) / dt;
        lastPos = transform.position;

        DebugEx.DrawSphere(rightFoot.position, 0.25f, Color.red, 16, -1);
        DebugEx.DrawSphere(leftFoot.position, 0.25f, Color.red, 16, -1);
    }


    /// <summary>
    /// Compares squared horizontal distances to each monster's lastPos and returns null when the
    /// list is empty.
    /// </summary>
    internal static SiegeMonster ClosestMonster(Vector3 pos)
    {
        SiegeMonster closest = null;
        float dist = float.MaxValue;

        for (int i = 0, n = monsters.Count; i < n; ++i)
        {
            float newDist = Mathff.DistSqrdXZ(monsters[i].lastPos, pos);
            if (newDist < dist)
            {
                dist = newDist;
                 closest = monsters[i];
            }
        }
        return closest;
    }

    public Transform handBone;
    public Transform leftFoot;
    public Transform rightFoot;

    /// <summary>
    /// Incremented in Hit and compared with desiredKill; Start replaces the default of 5.
    /// </summary>
    int killCount = 0;
    int desiredKill = 5;

    /// <summary>
    /// Attempts to attack the building.
    /// </summary>
    void Hit()
    {
        // Each call deals 1 damage. The reported hit point is the midpoint between the monster and
        // the building's centre, raised to the hand's height, and a wall-hit effect plays at the
        // hand facing back along the monster's forward axis.
        Vector3 handPos = handBone.transform.position;
        if (target)
        {
            Vector3 attackDir = Vector3.Lerp(transform.position, target.GetComponent<Building>().Center(), 0.5f);
            attackDir.y = handPos.y;
            target.GetComponent<Building>().TakeDamage(1, attackDir, "An ogre");

            var hitEffect = EffectsMan.inst.WallHitEffect.Create(handPos);
            hitEffect.transform.rotation = Quaternion.LookRotation(-transform.forward);
            hitEffect.Play();
        }

        // A kill is counted only if the target still exists and is destroyed; in both cases the
        // monster returns to seeking.
        if (target == null || target.GetComponent<Building>().IsDestroyed())
        {
            if(target && target.GetComponent<Building>().IsDestroyed())
            {
                killCount++;
            }
            TransitionToSeeking();
        }
    }

    void TransitionToSeeking()
    {
        // Clearing the target lets FindTargetIfNeeded choose a new one on the next Seeking frame.
        target = null;
        status = Status.Seeking;
        animController.TransitionToWalking();
    }

    void Step()
    {
        // The ground impact effect and footstep sound use whichever foot has the greater height.
        Vector3 myFootPos = rightFoot.position.y > leftFoot.position.y ? rightFoot.position : leftFoot.position;
        EffectsMan.inst.GroundImpactEffect.CreateAndPlay(myFootPos);

        DebugEx.DrawSphere(myFootPos, 0.35f, Color.red, 16, -1);
        SfxSystem.inst.PlayFromBank("OgreFootstep", transform.position);

    }

    /// <summary>
    /// Only monsters that are seeking or attacking count. Squared distance is compared with radius
    /// squared, so a radius of 3 tests against 9.
    /// </summary>
    internal static bool AnyAliveNearby(float radius, Vector3 pos)
    {
        for (int i = 0; i < monsters.Count; ++i)
        {
            float dist = (monsters[i].transform.position - pos).sqrMagnitude;
            if(monsters[i].status == Status.Attacking || monsters[i].status == Status.Seeking)
            if (dist < radius * radius)
                return true;
        }
        return false;
    }
}
