/*
 * Runs a builder villager for the employer's Building in a loop: it finds a non-Gold resource the
 * construction still needs, claims some from the closest provider, carries it to the building, and
 * then waits while nothing more is needed. Update is the only driver and switches on status. Each
 * MakeClaim and PromiseResources is later matched by ReleaseClaim and EndPromise, on pickup, on
 * delivery, when the provider disappears, or when the employee quits. Every builder job passes one
 * static counter into its FrameUpdater. Save data restores only a builder who was carrying goods.
 */
using System.Collections.Generic;
using Assets.Code.Interface;
using UnityEngine;

namespace Assets.Code.Jobs {
    internal class BuilderJob : Job {
        /// <summary>
        /// Shared by ref with every BuilderJob's FrameUpdater.
        /// </summary>
        static int frameID = 0;
        /// <summary>
        /// Filled in OnEmployeeAssigned and emptied in OnEmployeeQuit, so it holds the villagers
        /// currently employed as builders.
        /// </summary>
        public static List<Villager> builders = new List<Villager>(); 
        enum Status {
            Searching,
            GoingToResource,
            TakingToDropoff,
            Building,
        }

        /// <summary>
        /// The resource being fetched. It is also the key for the provider claim, and it is saved
        /// as claimedType.
        /// </summary>
        FreeResourceType seekingType;
        IResourceProvider resourceProvider;
        /// <summary>
        /// Units the provider agreed to hand over. The pickup loop takes exactly this many.
        /// </summary>
        int claimed;
        /// <summary>
        /// Set only by the path refresh in TakingToDropoff, so the arrival check compares against
        /// the last position fetched.
        /// </summary>
        Vector3 dropoffPosition;
        Status status;

        FrameUpdater posUpdate;
        /// <summary>
        /// Makes the next movement branch call MoveTo at once instead of waiting for posUpdate to
        /// trigger.
        /// </summary>
        bool forceUpdate;

        /// <summary>
        /// Searching rescans every 3 seconds, and Building rechecks the remaining need every 5
        /// seconds.
        /// </summary>
        Timer searchUpdate = new Timer(3f); 
        Timer finalCheckUpdate = new Timer(5f); 

        public BuilderJob(IEmployer e) : base(e) { 
            posUpdate = new FrameUpdater(ref frameID, 30); 
        }

        public override void OnEmployeeAssigned() {
            status = Status.Searching;
            // Expires the search timer so the first Searching tick runs a scan straight away.
            searchUpdate.ForceExpire();
            builders.Add(employee);
        }

        public override void Update(float dt) {
            base.Update(dt);

            if (employee == null) {
                return;
            }

            posUpdate.Update();

            switch (status) {
                case Status.Searching:
                    if (searchUpdate.Update(dt)) {
                        Building b = (employer as MonoBehaviour).GetComponent<Building>();
                        ResourceAmount needed = b.ResourcesNeededToFinishConstruction();
                        int howMuch = 0;
                        // Checks the first eight resource types. The last one with a need, Gold
                        // excluded, wins. For example, if types 1 and 3 are both short,
                        // seekingType ends as 3 and howMuch is type 3's need.
                        for (int i = 0; i < 8; i++) {
                            FreeResourceType type = (FreeResourceType)i;
                            if (needed.Get(type) > 0 && type != FreeResourceType.Gold) {
                                seekingType = type;
                                howMuch = needed.Get(type);
                            }
                        }
                        // A zero here means only Gold, or nothing, is still missing, so the job
                        // switches to Building.
                        if (howMuch > 0) {
                            resourceProvider = FreeResourceManager.inst.FindClosestResourceProviderFor(seekingType, employee);
                            if (resourceProvider != null) {
                                // Asks for no more than the villager can carry: a need of 12 with
                                // a capacity of 5 requests 5. The provider may grant less, and 0
                                // means nothing was reserved, so the provider is dropped and the
                                // next scan tries again.
                                int maxPickup = Mathf.Min(howMuch, employee.GetCarryCapacity(seekingType));
                                claimed = resourceProvider.MakeClaim(seekingType, maxPickup, employee);
                                if (claimed > 0) {
                                    // Registers the claimed units on the building under this
                                    // employee. EndPromise(employee) undoes it.
                                    b.PromiseResources(seekingType, claimed, employee);
                                    status = Status.GoingToResource;
                                } else {
                                    resourceProvider = null;
                                }
                            }
                        } else {
                            status = Status.Building;
                            break;
                        }
                    }
                    break;
                case Status.GoingToResource:
                    // The Equals(null) call also catches a Unity object that has been destroyed
                    // but is still referenced through the interface, which plain == on an
                    // interface does not.
                    if (resourceProvider == null || resourceProvider.Equals(null)) {
                        Building b = (employer as MonoBehaviour).GetComponent<Building>();
                        b.EndPromise(employee);
                        status = Status.Searching;
                        break;
                    }
                    // Arrival is tested on the horizontal plane, within 0.1 units.
                    if (Vector3.Distance(Vector3Extensions.xz(employee.pos), Vector3Extensions.xz(resourceProvider.Position(seekingType))) < 0.1f) {
                        for (int i = 0; i < claimed; i++) {
                            FreeResource g = resourceProvider.ProvideResource(seekingType);
                            // Only the first item picked up gets true for the second argument.
                            employee.PickupResource(g, i == 0);
                        }
                        // The claim is released after collection and the provider forgotten.
                        // forceUpdate makes the next tick fetch a drop-off spot and start walking.
                        resourceProvider.ReleaseClaim(seekingType, employee);
                        resourceProvider = null;
                        status = Status.TakingToDropoff;
                        forceUpdate = true;
                    } else {
                        if (posUpdate.Trigger() || forceUpdate) {
                            forceUpdate = false;
                            employee.MoveTo(Vector3Extensions.xz(resourceProvider.Position(seekingType)));
                        }
                    }
                    break;
                case Status.TakingToDropoff:
                    Building c = (employer as MonoBehaviour).GetComponent<Building>();
                    // The arrival test runs before the drop-off spot is refreshed in the same
                    // state.
                    if (Vector3.Distance(Vector3Extensions.xz(employee.pos), Vector3Extensions.xz(dropoffPosition)) < 0.1f) {
                        // Hands the carried amount to the building, removes the carried objects,
                        // and clears this employee's promise.
                        c.AddBuildResource(employee.GetCarriedResourceAmount());
                        employee.DestroyHeldResources();
                        c.EndPromise(employee);
                        if (c.HasEnoughToBuild()) {
                            status = Status.Building;
                        }
                        else {
                            // More is still needed, so the timer is expired to let the next
                            // Searching tick scan immediately.
                            searchUpdate.ForceExpire();
                            status = Status.Searching;
                        }
                    }
                    else {
                        if (posUpdate.Trigger() || forceUpdate) {
                            forceUpdate = false;
                            // The spot is re-queried from the building on every refresh rather
                            // than cached once.
                            dropoffPosition = c.GetPositionForPerson(employee);
                            employee.MoveTo(Vector3Extensions.xz(dropoffPosition));
                        }
                    }
                    break;
                case Status.Building:
                    if (finalCheckUpdate.Update(dt)) {
                        Building b = (employer as MonoBehaviour).GetComponent<Building>();
                        ResourceAmount needed = b.ResourcesNeededToFinishConstruction();
                        // Any remaining need, checked every 5 seconds, sends the builder back to
                        // Searching.
                        if (needed > 0) {
                            status = Status.Searching;
                        }
                    }
                    break;
            }
        }

        public override void OnEmployeeQuit() {
            base.OnEmployeeQuit();
            // Drops carried goods, ends the building promise even if none is active, releases any
            // outstanding claim, and leaves the builders list.
            employee.DropResources();
            Building b = (employer as MonoBehaviour).GetComponent<Building>();
            b.EndPromise(employee);
            if (resourceProvider != null) {
                resourceProvider.ReleaseClaim(seekingType, employee);
                resourceProvider = null;
            }
            builders.Remove(employee);
        }

        [System.Serializable]
        public class BuilderJobSaveData : JobSaveData<BuilderJob, BuilderJobSaveData> {
            bool hasResource;
            int claimed;
            FreeResourceType claimedType;

            public override BuilderJobSaveData Pack(BuilderJob j) {
                // Only TakingToDropoff counts as holding resources. Other states are not saved and
                // reload as the default Searching.
                hasResource = j.status == Status.TakingToDropoff;
                claimed = j.claimed;
                claimedType = j.seekingType;
                return base.Pack(j);
            }

            public override BuilderJob Unpack(BuilderJob j) {
                base.Unpack(j);
                // The promise is not stored, so it is placed on the building again here.
                // forceUpdate makes the first tick compute the drop-off spot and walk there.
                if (j.employee != null && hasResource) {
                    j.forceUpdate = true;
                    j.status = Status.TakingToDropoff;
                    j.claimed = claimed;
                    j.seekingType = claimedType;
                    Building b = (j.employer as MonoBehaviour).GetComponent<Building>();
                    b.PromiseResources(claimedType, j.claimed, j.employee);
                }
                return j;
            }
        }
    }
}
