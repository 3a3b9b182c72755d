/*
 * Moves a field worker between tending its field, collecting a resource from a nearby provider,
 * and delivering it to storage. PickingUpHay picks the closest available provider within 5 units
 * of the worker's field spot and skips markets, keeps, granaries and bakers. A successful claim
 * leads through GoingToResource, pickup, WaitForStorageToOpen and BringToStorage back to
 * PickingUpHay. Finding no provider sends the worker back to the field to wait for summer and then
 * plant. Harvest lets outside code restart collection. Save data keeps the resource type and,
 * during a delivery, the target building's guid.
 */
using UnityEngine;

namespace Assets.Code.Jobs {
    public class HarvesterJob : Job {

        enum Status
        {
            Planting,
            PickingUpHay,
            BringToStorage,
            BackToField,
            WaitForSummer,
            GoingToResource,
            WaitForStorageToOpen,
        }

        Status status = Status.PickingUpHay;
        /// <summary>
        /// One timer shared by several states. In Planting it spaces wander targets with a random
        /// 0.5 to 4 second duration, and in GoingToResource it throttles path refreshes.
        /// </summary>
        Timer posUpdate = new Timer(1f);

        /// <summary>
        /// The resource this worker collects. It is written from outside and by save data.
        /// </summary>
        public FreeResourceType freeResourceType;

        Assets.Code.Interface.IResourceProvider resourceProvider;

        /// <summary>
        /// Chosen in WaitForStorageToOpen and checked again on every BringToStorage tick.
        /// </summary>
        Assets.Interface.IResourceStorage targetDropoff;

        public HarvesterJob(IEmployer e) : base(e) {
            // Starts the timer at a random value between 0 and 1000.
            totalTime = UnityEngine.Random.value * 1000f;
        }

        /// <summary>
        /// In Planting, this counts the seconds since the current wander target was picked.
        /// </summary>
        float totalTime;
        Vector3 workPos;
        Vector3 oldPos;

        public override void OnEmployeeAssigned() {
            status = Status.PickingUpHay;
        }

        /// <summary>
        /// Units reserved from the provider. BringToStorage also compares it with the storage's
        /// free space.
        /// </summary>
        int claimed;

        public override void Update(float dt) {
            base.Update(dt);

            if (employee == null) {
                return;
            }

            totalTime += dt;
            switch (status) {
                case Status.Planting: {
                        // Each time the timer fires, a new target is picked within ±0.2 units of
                        // the field spot, and the clock and start position are reset for the next
                        // glide.
                        if (posUpdate.Update(dt)) {
                            posUpdate.Duration = UnityEngine.Random.Range(0.5f, 4f);
                            workPos = employer.GetPositionForPerson(employee);
                            workPos += new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0, UnityEngine.Random.Range(-0.2f, 0.2f));
                            totalTime = 0f;
                            oldPos = employee.pos;
                        }
                        // t reaches 1 after about 1.52 seconds (1 / 0.66). SmoothStep eases the
                        // move, and the position is written directly with no pathing.
                        float t = Mathf.Clamp01(totalTime * 0.66f);
                        employee.pos = Vector3.Lerp(oldPos, workPos, Mathf.SmoothStep(0f, 1f, t));
                        employee.transform.position = employee.pos;
                    }
                    break;
                case Status.PickingUpHay: {
                        resourceProvider = null;
                        float closestDist = float.MaxValue;
                        Vector3 dropEmployeePos = employer.GetPositionForPerson(employee);
                        ArrayExt<Assets.Code.Interface.IResourceProvider> providers = FreeResourceManager.inst.GetResourceListFor(freeResourceType);
                        for (int i = 0, cnt = providers.Count; i < cnt; i++) {
                            var provider = providers.data[i];
                            // Market is excluded only by exact type, while Keep, Granary and Baker
                            // are excluded with is, which also matches subclasses.
                            if (provider.GetType() == typeof(Market)) {
                                continue;
                            }
                            if (!provider.Available(freeResourceType)) {
                                continue;
                            }
                            if (provider is Keep || provider is Granary || provider is Baker) {
                                continue;
                            }
                            // 25 is a squared distance, so only providers within 5 units of the
                            // field spot count, and the nearest one wins.
                            float distance = provider.Position(freeResourceType).DistSqrdXZ(dropEmployeePos);
                            if (distance < 25f) {
                                if (distance < closestDist) {
                                    closestDist = distance;
                                    resourceProvider = provider;
                                }
                            }
                        }
                        if (resourceProvider != null) {
                            // If the claim returns 0, the status stays PickingUpHay and the scan
                            // repeats next tick with the provider reset.
                            claimed = resourceProvider.MakeClaim(freeResourceType, employee.GetCarryCapacity(freeResourceType), employee);
                            if (claimed > 0) {
                                employee.MoveTo(resourceProvider.Position(freeResourceType));
                                status = Status.GoingToResource;
                            }
                        }
                        else {
                            // With no provider in range, the worker walks back to the field and
                            // waits there.
                            employee.MoveTo(employer.GetPositionForPerson(employee));
                            status = Status.BackToField;
                        }
                    }
                    break;
                case Status.GoingToResource: {
                        // A missing or destroyed provider restarts the search.
                        if (resourceProvider == null || resourceProvider.Equals(null)) {
                            status = Status.PickingUpHay;
                            break;
                        }
                        // Compares the squared horizontal distance with 0.01, which means within
                        // 0.1 units.
                        if (employee.pos.DistSqrdXZ(resourceProvider.Position(freeResourceType)) < 0.1f * 0.1f) {
                            for (int i = 0; i < claimed; i++) {
                                var resource = resourceProvider.ProvideResource(freeResourceType);
                                employee.PickupResource(resource, i == 0);
                            }
                            resourceProvider.ReleaseClaim(freeResourceType, employee);
                            // After pickup the claim is released and the worker waits for storage.
                            // The timer is expired as well.
                            status = Status.WaitForStorageToOpen;
                            posUpdate.ForceExpire();
                        }
                        else {
                            if (posUpdate.Update(dt)) {
                                employee.MoveTo(resourceProvider.Position(freeResourceType));
                            }
                        }
                    }
                    break;
                case Status.WaitForStorageToOpen:
                    // Runs every tick, asking for the closest building that accepts the claimed
                    // amount, measured from the field spot.
                    Assets.Interface.IResourceStorage newDropoff = FreeResourceManager.inst.FindClosestBuilidngAccepting(freeResourceType, freeResourceType, claimed, employee, employer.GetPositionForPerson(employee));
                    if (newDropoff != null) {
                        targetDropoff = newDropoff;
                        employee.MoveTo(targetDropoff.DropOffLocation(freeResourceType));
                        status = Status.BringToStorage;
                    }
                    else {
                        // Still no storage in summer: the carried goods are discarded and planting
                        // resumes. In any other season the search repeats next tick.
                        if (Weather.inst.season == Weather.Season.Summer) {
                            employee.DestroyResources();
                            status = Status.Planting;
                        }
                    }
                    break;
                case Status.BringToStorage:
                    // Checked every tick. If the storage is gone, or has less room than claimed
                    // (for example 3 free against 5 carried), the worker goes back to waiting.
                    if (targetDropoff == null || targetDropoff.Equals(null) || targetDropoff.SpaceAvailable().Get(freeResourceType) < claimed) {
                        status = Status.WaitForStorageToOpen;
                        break;
                    }
                    Vector3 dropOffLocation = targetDropoff.DropOffLocation(freeResourceType);
                    Vector3 pos = employee.pos;
                    // This arrival test uses full 3D distance, unlike the horizontal test in
                    // GoingToResource.
                    if (Vector3.Distance(dropOffLocation, pos) < 0.1f) {
                        var resAmt = employee.GetCarriedResourceAmount();
                        // Deposits by ref and then removes the carried objects, and the worker
                        // heads back to the field to look for more.
                        targetDropoff.Deposit(ref resAmt);
                        employee.DestroyHeldResources();
                        targetDropoff = null;
                        employee.MoveTo(employer.GetPositionForPerson(employee));
                        status = Status.PickingUpHay;
                    }
                    break;
                case Status.BackToField:
                    // Once back at the field spot, the worker waits for summer.
                    if (Vector3.Distance(employer.GetPositionForPerson(employee), employee.pos) < 0.1f) {
                        status = Status.WaitForSummer;
                        posUpdate.ForceExpire();
                    }
                    break;
                case Status.WaitForSummer:
                    if (Weather.inst.season == Weather.Season.Summer) {
                        status = Status.Planting;
                    }
                    break;
            }
        }

        /// <summary>
        /// Restarts collection from outside. A claim is released only if the provider still exists
        /// and there is an employee. The provider reference is cleared by the next PickingUpHay
        /// tick.
        /// </summary>
        public void Harvest() {
            status = Status.PickingUpHay;
            if (resourceProvider != null && !resourceProvider.Equals(null) && employee != null) {
                resourceProvider.ReleaseClaim(freeResourceType, employee);
            }
        }

        public override void OnEmployeeQuit() {
            base.OnEmployeeQuit();
            employee.DropResources();
            // A claim is released only from GoingToResource, the only state that holds one.
            if (status == Status.GoingToResource) {
                resourceProvider.ReleaseClaim(freeResourceType, employee);
            }
        }

        [System.Serializable]
        public class HarvesterJobSaveData : JobSaveData<HarvesterJob, HarvesterJobSaveData> {
            FreeResourceType type;
            /// <summary>
            /// Guid.Empty marks that no delivery was in progress.
            /// </summary>
            System.Guid dropOff = System.Guid.Empty;

            public override HarvesterJobSaveData Pack(HarvesterJob j) {
                type = j.freeResourceType;
                // The guid is recorded only while delivering, and only when the target has a
                // Building component.
                if (j.status == Status.BringToStorage) {
                    MonoBehaviour dropoffBehaviour = (MonoBehaviour)j.targetDropoff;
                    if (dropoffBehaviour != null && dropoffBehaviour.GetComponent<Building>() != null) {
                        dropOff = dropoffBehaviour.GetComponent<Building>().guid;
                    }
                }
                return base.Pack(j);
            }

            public override HarvesterJob Unpack(HarvesterJob j) {
                base.Unpack(j);
                // With no employee, nothing is restored, including the resource type.
                if (j.employee == null) {
                    return j;
                }
                j.freeResourceType = type;
                // If the building can't be found, status remains BringToStorage with a null
                // target, and the first tick moves to WaitForStorageToOpen.
                if (dropOff != System.Guid.Empty) {
                    j.status = Status.BringToStorage;
                    Building b = Player.inst.GetBuilding(dropOff);
                    if (b && b.GetComponent<Assets.Interface.IResourceStorage>() != null) {
                        j.targetDropoff = b.GetComponent<Assets.Interface.IResourceStorage>();
                        j.employee.MoveTo(j.targetDropoff.DropOffLocation(j.freeResourceType));
                    }
                }
                return j;
            }
        }
    }
}
