/*
 * Base job that links an employer to a villager and looks for a worker when the post is empty.
 * Each job's Update acts on only one frame in ten, and the job's creation order decides which
 * frame that is. When the employer is open, assignment is automatic and no employee is set, it
 * picks an idle worker who is not in an army. It chooses the highest skill for the employer's
 * skill name, or the nearest worker when no skill is named. AssignEmployee connects both sides and
 * sends the villager to the employer. The generic save data stores the manual and paid flags and
 * the employee's guid.
 */
using UnityEngine;
using System;

public class Job
{
	private static int updateFrameCounter = 0;

	private int updateFrame;
	private int frameCount = 0;

	public bool ManualAssignment;

	public IEmployer employer;
	public Villager employee;
    internal bool paid;

    public Job(IEmployer e)
	{
		employer = e;
		// Spreads jobs across ten update slots. Example: the 13th job created gets counter value
		// 12, so updateFrame is 2, and it acts when frameCount % 10 equals 2.
		updateFrame = updateFrameCounter++;
		updateFrame %= 10;
	}

	public virtual void OnEmployeeAssigned()
	{

	}

	public virtual void OnEmployeeQuit()
	{

	}

	public virtual void OnJobRemoved()
	{

	}

	public void UpdateOpenClosed()
	{
		// A closed employer releases its worker every frame, unlike the throttled assignment in
		// Update.
		if(!employer.IsOpen() && employee)
		{
			employee.QuitJob(true);
			employee = null;
		}
	}

	public virtual void Update(float dt)
	{
		frameCount++;
		if(updateFrame != frameCount % 10)
		{
			return;
		}

		// A paid job stops looking for workers while the player's gold is zero or below.
		if(paid && Player.inst.Resources.Get(FreeResourceType.Gold) <= 0)
		{
			return ;
		}

		if(employer.IsOpen() && !ManualAssignment && employee == null)
		{
			Villager bestWorker = null;

			string uskill = employer.GetUsedSkill ();
			if(uskill.Length > 0)
			{
				// Skills are looked up by the hash code of the skill name string.
				int skillHash = uskill.GetHashCode();
				float bestSkill = float.MinValue;
				for(int i = 0, n = Player.inst.Workers.Count; i < n; ++i)
				{
					var w = Player.inst.Workers.data[i];
					if(w.job != null || w.ArmyUnit != null)
						continue;

					float skill = w.FindSkill(skillHash);
					
					// Only a strictly higher skill replaces the current best, so on a tie the
					// earlier worker in Player.inst.Workers wins.
					if(skill > bestSkill && w.ArmyUnit == null)
					{
						bestSkill = skill;
						bestWorker = w;
					}
				}
			}
			else
			{
				float closestWorker = float.MaxValue;
				for(int i = 0, n = Player.inst.Workers.Count; i < n; ++i)
				{
					var w = Player.inst.Workers.data[i];
					if(w.job != null || w.ArmyUnit != null)
						continue;

					float dw = Mathff.DistXZ(w.pos, employer.GetPositionForPerson(w));
					if(dw < closestWorker)
					{
						closestWorker = dw;
						bestWorker = w;
					}
				}				
			}

			if(bestWorker)
			{
				this.AssignEmployee(bestWorker);
			}
		}
	}

	/// <summary>
	/// The villager's job is set before the employer's OnAssigned and this job's OnEmployeeAssigned
	/// run, so both callbacks see a complete link. The move order comes last.
	/// </summary>
	public void AssignEmployee(Villager bestWorker)
	{
		this.employee = bestWorker;
		this.employee.job = this;
		this.employer.OnAssigned(employee);
		this.OnEmployeeAssigned();
		this.employee.MoveTo(employer.GetPositionForPerson(employee));
	}

	[Serializable]
	public class GenericJobSaveData : Job.JobSaveData<Job, GenericJobSaveData>
	{
		public GenericJobSaveData()
		{
			
		}
		
		public override GenericJobSaveData Pack(Job j)
		{
			return base.Pack(j);
		}
		
		public override Job Unpack(Job j)
		{
			return base.Unpack(j);
		}
	}

	[Serializable]
	public class JobSaveData<T, S> : SaveClass<T, S> where T : Job where S : Job.JobSaveData<T, S>
	{
		[System.Runtime.Serialization.OptionalField(VersionAdded = 2)]
		private bool manual;

        [System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
        private bool paid = false;

		private Guid employee = Guid.Empty;

		public JobSaveData()
		{

		}
		
		public override S Pack(T obj)
		{
			this.manual = obj.ManualAssignment;
            this.paid = obj.paid;

            if (obj.employee)
			{
				this.employee = obj.employee.guid;
			}
			return (this as S);
		}
		
		public override T Unpack(T obj)
		{
            obj.paid = this.paid;
			obj.ManualAssignment = manual;

            // The employee is restored only when a guid was saved and Player.inst.GetWorker still
            // finds that worker. Otherwise the job is left empty.
            if (this.employee != Guid.Empty)
            {
                var emp = Player.inst.GetWorker(this.employee);
                if (emp != null) { 
					obj.AssignEmployee(emp);
				}
            }
            return obj;
		}
	}
}
