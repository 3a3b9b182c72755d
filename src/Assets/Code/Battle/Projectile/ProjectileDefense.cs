/*
 * Gives a building a turret that picks a target and fires projectiles at it. Update returns early
 * unless the parent Building is built and staffed. Every few frames it looks for a target within
 * tracking range. When the attack timer has run out and a target is being tracked, it searches
 * again within the shorter attack range and fires. Both ranges grow with the number of structures
 * on the turret's cell. The same range also sizes the RadiusDisplay ring.
 */
using System;
using UnityEngine;
using Assets.Code;

public class ProjectileDefense : MonoBehaviour
{
	public Projectile projectilePrefab;

	internal IProjectileHitable attackTarget;
	internal IProjectileHitable trackingTarget;

	public float TrackingRange = 4f;
	public float AttackRange = 2f;
	public float AttackTime = 2f;

	internal bool suppressFiring = false;

	private int updateFrame = 0;
	private int frameCount = 0;
	private int frameSpread = 30;
	private static int updateFrameCount = 0;

	Building b;

	float attackTimer;

	//used to override the position of the firing arrow
	public Transform overrideFireTransform = null;

	void Start ()
	{
		// Each new instance takes the next value of a shared counter, wrapped into 0..29. The
		// 30-frame target search therefore runs on different frames for different turrets.
		updateFrame = updateFrameCount++;
		updateFrame %= frameSpread;

		b = GetComponentInParent<Building>();
	}

	void OnBuildingPlacement ()
	{
		RefreshRangeUI ();
	}

	internal void RefreshRangeUI()
	{
		var ob = GetComponent<RadiusDisplay>();
		ob.middle.y = -transform.position.y + 0.1f;

		ob.Radius = FullRange(AttackRange, transform.position);

		ob.UpdateRadius();
	}

    public float FullRange(float baseRange, Vector3 pos)
    {
        float upgradeBonuses = 0f;

        Cell c = World.inst.GetCellData(pos);

        // Adds 1 per structure on the cell. For example, a base range of 2 on a cell holding 3
        // structures gives 5. With no cell, the base range is used alone.
        return baseRange + upgradeBonuses + (c != null ? c.OccupyingStructure.Count * 1f : 0f);
    }

    /// <summary>
    /// Checks the closest unit, then the closest dragon, then the closest siege monster. Each later
    /// candidate that is in range replaces the earlier one, so a monster in range wins over a
    /// dragon, and a dragon wins over a unit.
    /// </summary>
    public static IProjectileHitable GetTarget(Vector3 pos, float range)
    {
        IProjectileHitable ret = null;

        int count = 1;
        var ar = UnitSystem.inst.GetClosestDamageable(pos, count);

        if (ar != null && TestRange(ar.GetPosition(), pos, range))
        {
            ret = ar;
        }

        if (DragonSpawn.inst.currentDragons.Count > 0)
        {
            DragonController c = DragonSpawn.inst.ClosestDragon(pos);

            if (c && c.dragon && TestRange(c.dragon.transform.position, pos, range))
            {
                ret = c.dragon;
            }
        }

        SiegeMonster monster = SiegeMonster.ClosestMonster(pos);
        if (monster != null && TestRange(monster.transform.position, pos, range))
        {
            ret = monster;
        }

        return ret;
    }

    public static bool TestRange(Vector3 targetPos, Vector3 pos, float range)
    {
        float difSqr = Mathff.DistSqrdXZ(targetPos, pos);

        // Compares squared distances on the XZ plane, so no square root is needed and height is
        // ignored.
        return difSqr < range * range;
    }

    //UPDATE
    void Update ()
	{
        if (GameUI.inst.CursorObj == b)
        {
            RefreshRangeUI();
        }

		// An unbuilt or unstaffed building neither searches nor fires, and the attack timer stays
		// frozen.
		if(!b.IsBuilt() || b.GetWorkerPercent() <= 0)
		{
			return;
		}

        frameCount++;

        if (frameCount % frameSpread == updateFrame)
        {
            trackingTarget = GetTarget(transform.position, FullRange(TrackingRange, transform.position));
        }
		attackTimer = Mathf.Max(0, attackTimer - Time.deltaTime);
		// Equals(null) also rejects a target that is a destroyed Unity object but still a non-null
		// reference.
		if(attackTimer <= 0 && trackingTarget != null && !trackingTarget.Equals(null) && ! suppressFiring)
		{
			attackTarget = GetTarget(transform.position, FullRange(AttackRange, transform.position))  ;

			if (attackTarget != null)
			{
				//might as well update the more expensive tracked unit
				trackingTarget = attackTarget;

				// Firing reloads the timer. It counts down by frame time and is clamped at 0.
				attackTimer = AttackTime;

				SendMessage("FireProjectile", SendMessageOptions.DontRequireReceiver);

				Transform t = transform;

				if (overrideFireTransform)
				{
					t = overrideFireTransform;
				}

				ProjectileSystem.inst.FireProjectile(t, attackTarget, projectilePrefab);
			}
		}
	}
}
