/*
 * Represents a villager conscripted to train at an employer. Assignment marks the job
 * MovingToBarracks and ManualAssignment. While in that state, Update re-issues a MoveTo toward the
 * employer's position for the employee whenever moveUpdate reports true. Trained jobs stay idle
 * until removed. When the employee quits, the job asks JobSystem for deferred removal. The save
 * data stores the status along with the base job data.
 */
using UnityEngine;

using Assets.Code.Interface;
using Assets.Code;

namespace Assets.Code.Jobs {
	public class ConscriptedJob : Job {

        public enum Status { MovingToBarracks, Trained };
        /// <summary>
        /// Starts as MovingToBarracks, the enum default, and is set to Trained by the Barracks when
        /// training completes.
        /// </summary>
        public ConscriptedJob.Status status;

        public bool Valid = true;

        /// <summary>
        /// Constructed with 2; it paces how often the move order is sent again.
        /// </summary>
        Timer moveUpdate = new Timer(2);
        public ConscriptedJob(IEmployer e) : base(e) {

        }


        #region Save Data
        [System.Serializable]
        public class ConscriptedJobSaveData : JobSaveData<ConscriptedJob, ConscriptedJobSaveData>{
            /// <summary>
            /// Status is written before the base pack and restored after the base unpack.
            /// </summary>
            private Status status;

            public override ConscriptedJobSaveData Pack(ConscriptedJob j) {
                this.status = j.status;
                return base.Pack(j);
            }

            public override ConscriptedJob Unpack(ConscriptedJob j) {
                base.Unpack(j);

                j.status = status;

                return j;
            }
        }
        #endregion

        public override void OnEmployeeAssigned() {
            status = ConscriptedJob.Status.MovingToBarracks;
            // The flag lets the Barracks drop this trainee when its villager goes away.
            ManualAssignment = true;
        }

        public override void OnEmployeeQuit() {
            // Removal is deferred so the job is not taken out of JobSystem during the quit
            // handling.
            JobSystem.inst.RemoveJobDeferred(this);
        }

        public override void Update(float dt) {
            base.Update(dt);
            // Nothing is done while the job has no villager assigned.
            if (employee == null)
                return;

            
            switch (status) {
                case Status.MovingToBarracks:
                    if (moveUpdate.Update(Time.deltaTime)) {
                        employee.MoveTo(employer.GetPositionForPerson(employee));
                    }
                    break;
                case Status.Trained:
                    break;
            }




        }
        
        
	}
}
