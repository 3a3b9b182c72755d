/*
 * Runs one worker's firefighting for a Fire employer as a three-state machine driven by Update.
 * With no employee, it recruits the nearest eligible worker and restarts at NotWorried. NotWorried
 * finds the closest water cell or built well and walks there. FindWater waits for arrival, then
 * picks a spot beside the burning cell or building. FightFire waits for arrival, aims and starts
 * the hose, then calls ContributeToExtinguish on every later update. Each state's chosen position
 * is the arrival target checked by the next state.
 */
using System;
using UnityEngine;

public class FireFighter : Job {
    private bool fighting;
    public bool Fighting { get { return fighting; } }

    #region Task
    /// <summary>
    /// Compared with each employer building's categoryHash to skip workers employed in that
    /// category.
    /// </summary>
    private static int projectiletopperHash = "projectiletopper".GetHashCode();
    private enum Task
    {
        NotWorried,
        FindWater,
        FightFire
    }
    private Task currentTask;
    #endregion Task

    private bool transitToFire;
    private Fire fireTarget;
    private Vector3 fireStandPosition;
    private Vector3 waterPosition;

    public FireFighter(Fire Owner) : base(Owner) { }

    private void TryGrabEmployee()
    {
        // find the nearest available worker near owner
        Villager minVillager = null;
        float minDist = float.MaxValue;
        for ( int i = 0, count = Player.inst.Workers.Count; i < count; i++ )
        {
            Villager villager = Player.inst.Workers.data[i];
            // skip workers that are firefighters, conscripts, or workers that are in towers.
            if ( villager.job is FireFighter || villager.job is Assets.Code.Jobs.ConscriptedJob )
                continue;
            if ( villager.job != null )
            {
                Building b = villager.job.employer as Building;
                if ( b != null && b.categoryHash == projectiletopperHash )
                    continue;
            }
            // Squared XZ distance from each worker to the point the employer gives for that
            // worker; squared values rank the same as true distances.
            float dist = Mathff.DistSqrdXZ( villager.pos, employer.GetPositionForPerson( villager ) );
            if ( dist < minDist )
            {
                minDist = dist;
                minVillager = villager;
            }
        }
        if ( minVillager )
        {
            // The chosen worker quits any current job before being linked to this one in both
            // directions and reported to the employer.
            if ( minVillager.job != null )
                minVillager.QuitJob(); // remove the worker from any previous job
            this.employee = minVillager;
            employee.job = this;
            employer.OnAssigned(employee);
        }
    }

    public override void Update(float dt)
    {
        fireTarget = employer as Fire;
        
        // receive a worker
        if ( employee == null )
        {
            TryGrabEmployee();
            // A newly recruited worker always starts from the first state; if nobody qualified,
            // the job returns and retries on the next update.
            currentTask = Task.NotWorried;
        }
        if ( employee == null )
            return;

        Vector3 employeePosition = employee.transform.position;
        
        // 3 States of the Firefighter's job: notworried, findwater, and firefight
        switch ( currentTask )
        {
            case Task.NotWorried:
                currentTask = Task.FindWater;
                // Accepts open water, or a cell whose bottom structure is a built Well, searching
                // outward from the employee.
                Cell waterCell = World.inst.FindMatchingSurroundingCell(employeePosition, true, int.MaxValue, (c) =>
                {
                    return c.Type == ResourceType.Water || (c.BottomStructureIs<Well>() && c.BottomStructure.IsBuilt());
                } );

                if ( waterCell != null )
                {
                    // Stands 0.5 units from the water cell's center on the employee's side; an
                    // employee due east of it stops 0.5 east of the center.
                    waterPosition = waterCell.Center + ( employeePosition - waterCell.Center ).normalized * 0.5f;
                    employee.MoveTo( waterPosition );
                    fighting = true;
                }
                else
                {
                    // With no water found, the state falls back so the search repeats on the next
                    // update.
                    currentTask = Task.NotWorried;
                }

                break;
            case Task.FindWater:
                // Arrival means being within 0.01 units of the chosen point; until then this state
                // does nothing.
                if ( Vector3.Distance( employeePosition, waterPosition ) < 0.01f )
                {
                    employee.Item.SetActive( true );
                    // The hose is shown, but its spray stays off until the worker reaches the
                    // fire.
                    employee.Hose.transform.GetChild(0).GetComponent<ParticleSystem>().enableEmission = false;
                    currentTask = Task.FightFire;

                    // if the fire is not burning a building
                    if ( fireTarget.Cell.OccupyingStructure.Count <= 0 )
                    {
                        // For a fire with no building, uses the same 0.5-unit offset toward the
                        // employee as for water.
                        fireStandPosition = fireTarget.Cell.Center + ( employeePosition - fireTarget.Cell.Center ).normalized * 0.5f;
                    }
                    else
                    {
                        // if the fire is burning a building
                        // Find the building's bounds, and the fire's
                        Building b = fireTarget.Cell.BottomStructure;
                        Vector3 buildingBounds = b.GetBounds();

                        Vector3 fireCenter = ( fireTarget.transform.position ).xz();
                        // Bounds takes a center and a size, so centering at fireCenter plus half
                        // the size puts the box's minimum corner at the fire position.
                        Bounds fireBounds = new Bounds(fireCenter + (buildingBounds / 2), buildingBounds);

                        // aim for a random spot in the building's bounds
                        Vector3 randomAim = new Vector3(Mathf.Lerp(fireBounds.min.x, fireBounds.max.x, UnityEngine.Random.value)
                                                       , 0.1f,
                                                        Mathf.Lerp( fireBounds.min.z, fireBounds.max.z, UnityEngine.Random.value ) );

                        // get the point where the line towards the aim enters the building bounds
                        Ray ray = new Ray(employeePosition,(randomAim - employeePosition).normalized);
                        float dist;
                        if (!fireBounds.IntersectRay(ray,out dist))
                            Debug.LogWarning("The raycast to building can only fail if building's bounding box is less than 0.1f tall");

                        Vector3 buildingMin = b.GetCell().Position + new Vector3(0.1f,0f,0.1f);
                        Vector3 buildingMax = b.GetCell().Position + b.GetBounds() - new Vector3(0.1f,0f,0.1f);
                        
                        // The ray's entry point becomes the stand position after passing through
                        // xz(), as fireCenter did.
                        fireStandPosition = ray.GetPoint(dist).xz();
                        // If that point is on a cell that blocks walking, it is clamped into the
                        // building's footprint, inset by 0.1 on x and z.
                        if(World.GetBlocksFootPath(World.inst.GetCellData(fireStandPosition)))
                            fireStandPosition = new Vector3( Mathf.Clamp(fireStandPosition.x,buildingMin.x,buildingMax.x),
                                                            Mathf.Clamp(fireStandPosition.y,buildingMin.y,buildingMax.y),
                                                            Mathf.Clamp(fireStandPosition.z,buildingMin.z,buildingMax.z));

                        Debug.DrawLine(fireTarget.transform.position, fireTarget.transform.position + buildingBounds,Color.cyan,100.0f);

                    }
                    employee.MoveTo( fireStandPosition );
                    transitToFire = true;
                }
                break;
            case Task.FightFire:
                // transitToFire is true only between choosing the stand position and reaching it,
                // so this setup runs once per trip.
                if ( transitToFire && Vector3.Distance( employeePosition, fireStandPosition ) < 0.01f )
                {
                    // the worker reached the standing point near the fire
                    transitToFire = false;
                    employee.Hose.transform.rotation = Quaternion.LookRotation( fireTarget.Cell.Center - employee.pos );
                    employee.Hose.transform.GetChild( 0 ).GetComponent<ParticleSystem>().enableEmission = true;
                    SfxSystem.inst.PlayFromBank("VillagerWaterBucket", employee.pos, null);
                }
                // extinguish the fire only if the employee finished to standing point
                if (!transitToFire)
                {
                    // After arrival, each update adds another contribution for as long as this
                    // state lasts.
                    fireTarget.ContributeToExtinguish();
                }
                break;
        }
    }

    public override void OnEmployeeQuit()
    {
        base.OnEmployeeQuit();
        // Runs after the base quit handling: hides the carried item and refreshes the worker's
        // placement.
        employee.Item.SetActive(false);
        employee.UpdatePlacement();
    }
}
