/*
 * Runs a forester's woodcutter. While the forester isn't halted, the cutter picks a random
 * non-busy tree cell within the forester's radius, walks there, and chops. DoHarvest then stacks
 * the wood at the forester and returns to Idle. The previously chopped cell is replanted during
 * the next search. The Chopping case does nothing; leaving it happens in DoHarvest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Jobs {
    public class WoodCutterJob : BaseCutterJob {
        enum Status {
            Idle,
            Looking,
            Traveling,
            Chopping,
            HarvestWood
        }

        /// <summary>
        /// Taken from the employer's Building when the employer is one.
        /// </summary>
        Forester forester;

        Status status = Status.Idle;

        /// <summary>
        /// Reused between searches. Its capacity grows to fit the radius.
        /// </summary>
        List<Cell> validTreeBuffer = new List<Cell>();

        public WoodCutterJob(IEmployer e) : base(e) {
            if (e is Building) {
                forester = (e as Building).GetComponent<Forester>();
            }
        }

        public override void OnEmployeeAssigned() {
            cellToChop = null;
            status = Status.Idle;
            base.OnEmployeeAssigned();
        }

        public override void Update(float dt) {
            base.Update(dt);

            if (employee == null) {
                return;
            }

            switch (status) {
                case Status.Idle:
                    if (!forester.IsHalted()) {
                        status = Status.Looking;
                    }
                    break;
                case Status.Looking:
                    int radius = forester.Radius;
                    validTreeBuffer.Clear();
                    // Estimates the number of cells in the circle. For a radius of 3, this is
                    // ceil(π·16) = 51.
                    int predictedSize = Mathf.CeilToInt(Mathf.PI * (radius + 1) * (radius + 1));
                    if (predictedSize > validTreeBuffer.Capacity) {
                        validTreeBuffer.Capacity = predictedSize;
                    }
                    World.inst.GetNonBusyTreeCellInRadius(forester.GetComponent<Building>().Center(), radius, ref validTreeBuffer);
                    if (cellToChop != null) {
                        // The busy mark on the previous cell is removed before a new cell is
                        // chosen.
                        cellToChop.RemoveBusy(this);
                    }
                    if (validTreeBuffer.Count > 0) {
                        // A random eligible tree is chosen, not the nearest one.
                        Cell treeCell = validTreeBuffer[UnityEngine.Random.Range(0, validTreeBuffer.Count)];
                        if (treeCell != null) {
                            if (cellToChop != null) {
                                // The previous cell is replanted only if a different tree was
                                // chosen and the forester accepts the cell.
                                if (treeCell != cellToChop && forester.ValidToReplant(cellToChop)) {
                                    forester.ReplantAt(cellToChop);
                                } else {
                                    Debug.Log("Not replanting..");
                                }
                            }
                            status = Status.Traveling;
                            StartChoppingAt(treeCell);
                        }
                    } else {
                        // With no trees in range, the last cell is replanted if valid and then
                        // forgotten. Status stays Looking, so the search repeats next tick.
                        if (cellToChop != null && forester.ValidToReplant(cellToChop)) {
                            forester.ReplantAt(cellToChop);
                        }
                        cellToChop = null;
                    }
                    break;
                case Status.Traveling:
                    // Chopping starts within 1 unit, since the squared distance is below 1.
                    if (employee.pos.DistSqrdXZ(cellToChop.Center) < 1f) {
                        // 7 chops by default, 4 if the forester has tool uses left (one is used
                        // up), and one fewer with Woodcutting skill above 0.5. With both, that
                        // gives 3.
                        chops = 7;
                        if (forester && forester.toolUsage > 0) {
                            chops = 4;
                            forester.toolUsage--;
                        }
                        if (employee.FindSkill("Woodcutting".GetHashCode()) > 0.5f) {
                            chops--;
                        }
                        status = Status.Chopping;
                        chopTree();
                    }
                    break;
                case Status.Chopping:
                    break;
            }

        }

        /// <summary>
        /// The amount added is capped at the space left in the wood stack. With a capacity of 20, a
        /// count of 18 and 5 wood, only 2 are added, but the full 5 is returned.
        /// </summary>
        protected override int DoHarvest() {
            int woodCount = base.DoHarvest();
            workingIcon.SetActive(false);
            int added = Mathf.Min(woodCount, forester.woodStack.MaxCapacity() - forester.woodStack.Count());
            forester.AddToWoodPile(added);
            ResourceTextStackManager.inst.ShowResourceAmount(this, forester.GetComponent<Building>().Center(), FreeResourceType.Tree, added);
            // Returning to Idle lets the next tick check whether the forester is halted before
            // searching again.
            status = Status.Idle;
            return woodCount;
        }
        

        [System.Serializable]
        public class WoodCutterJobSaveData : JobSaveData<WoodCutterJob, WoodCutterJobSaveData> {

            /// <summary>
            /// Only the base job data is saved.
            /// </summary>
            public override WoodCutterJobSaveData Pack(WoodCutterJob j) {
                return base.Pack(j);
            }

            public override WoodCutterJob Unpack(WoodCutterJob j) {
                return base.Unpack(j);
            }
        }
    }
}
