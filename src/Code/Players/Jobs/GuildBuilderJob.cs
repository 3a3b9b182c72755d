/*
 * A job that also acts as an employer: it forwards any villager assigned to it to an inner
 * BuilderJob, and as a job it doubles its own employee's default carry capacity, restoring the
 * saved value on quit.
 */
using UnityEngine;

namespace Assets.Code.Jobs
{
	class GuildBuilderJob : Job, IEmployer
	{
		private ResourceAmount originalCapacity;
		private BuilderJob subJob;

		public GuildBuilderJob(IEmployer e) : base(e)
		{
			subJob = new BuilderJob(this);
		}
		
		public Vector3 GetPositionForPerson(Villager p)
		{
			return p.pos;
		}

		public string GetUsedSkill()
		{
			return string.Empty;
		}

		public bool IsOpen()
		{
			return false;
		}

		public void OnAssigned(Villager p)
		{
			subJob.employee = p;
			subJob.OnEmployeeAssigned();
		}

		public void OnUnAssigned()
		{
		}
		
		public override void OnEmployeeAssigned()
		{
			base.OnEmployeeAssigned();
			originalCapacity = employee.defaultCarryCapacity;
			employee.defaultCarryCapacity *= 2.0f;
		}

		public override void OnEmployeeQuit()
		{
			base.OnEmployeeQuit();
			employee.defaultCarryCapacity = originalCapacity;
		}
		
	}
}
