/*
 * Sends a healer to the nearest sick worker that no other healer has targeted, and heals that
 * worker on arrival. A static list of every HealerJob, kept by the constructor and OnJobRemoved,
 * lets AlreadyTargeted stop two healers from picking the same patient. Travel re-paths to the
 * moving patient when posUpdate triggers, and gives up when the patient disappears or becomes
 * paralyzed. Save data stores nothing, so a loaded job starts in FindSicko.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Jobs {
    class HealerJob : Job {
        /// <summary>
        /// Holds every live HealerJob, whether or not it has an employee.
        /// </summary>
        static List<HealerJob> healers = new List<HealerJob>();
        enum Status {
            FindSicko,
            Travel,
            Heal,
        }

        Status status;
        /// <summary>
        /// Shared by ref with every HealerJob's FrameUpdater.
        /// </summary>
        static int frameID = 0;
        FrameUpdater posUpdate;
        Villager sicko;
        public HealerJob(IEmployer e) : base(e) {
            healers.Add(this);
            posUpdate = new FrameUpdater(ref frameID, 30);
        }

        public override void OnJobRemoved() {
            healers.Remove(this);
            base.OnJobRemoved();
        }

        /// <summary>
        /// A linear scan of every healer's current target.
        /// </summary>
        bool AlreadyTargeted(Villager v) {
            for(int i = 0; i < healers.Count; i++) {
                if (healers[i].sicko == v) {
                    return true;
                }
            }
            return false;
        }

        public override void OnEmployeeQuit() {
            employee.DoctorOutfit.SetActive(false);
            base.OnEmployeeQuit();
        }

        public override void Update(float dt) {
            base.Update(dt);

            if (employee == null) {
                return;
            }

            posUpdate.Update();
            // The outfit is turned on every tick while employed and switched off in
            // OnEmployeeQuit.
            employee.DoctorOutfit.SetActive(true);
            switch (status) {
                case Status.FindSicko:
                    Player p = Player.inst;
                    float bestDist = float.MaxValue;
                    // Candidates must be sick, not paralyzed, not in an army, and not already
                    // targeted. The closest by squared horizontal distance wins. If none
                    // qualifies, sicko stays null and the scan repeats next tick.
                    for(int i = 0, cnt = p.Workers.Count; i < cnt; i++) {
                        var v = p.Workers.data[i];
                        if (!v.sick) {
                            continue;
                        }
                        if (v.paralyzed) {
                            continue;
                        }
                        if (v.ArmyUnit != null) {
                            continue;
                        }
                        if (AlreadyTargeted(v)) {
                            continue;
                        }
                        float dist = employee.pos.DistSqrdXZ(v.pos);
                        if (dist < bestDist) {
                            bestDist = dist;
                            sicko = v;
                        }
                    }
                    if (sicko != null) {
                        status = Status.Travel;
                        employee.MoveTo(sicko.pos);
                    }
                    break;
                case Status.Travel:
                    // An inactive GameObject also counts as lost.
                    if (sicko == null || !sicko.gameObject.activeSelf || sicko.paralyzed) {
                        TransitionToFindSick();
                        break;
                    }
                    if (posUpdate.Trigger()) {
                        employee.MoveTo(sicko.pos);
                    }
                    // 0.15 is a squared distance, so healing happens within about 0.39 units.
                    if(employee.pos.DistSqrdXZ(sicko.pos) < 0.15f) {
                        sicko.HealSickness();
                        TransitionToFindSick();
                    }
                    break;
            }
            
        }


        /// <summary>
        /// Clears the target and sends the healer back to the workplace.
        /// </summary>
        void TransitionToFindSick() {
            sicko = null;
            status = Status.FindSicko;
            employee.MoveTo(employer.GetPositionForPerson(employee));
        }



        [System.Serializable]
        public class HealerJobSaveData : SaveClass<HealerJob, HealerJobSaveData> {

            /// <summary>
            /// Nothing is packed or unpacked.
            /// </summary>
            public override HealerJobSaveData Pack(HealerJob obj) {
                return this;
            }

            public override HealerJob Unpack(HealerJob obj) {
                return obj;
            }
        }
    }
}
