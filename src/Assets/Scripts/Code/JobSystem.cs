/*
 * Keeps the global job list and drives every job once per frame. Update first runs each job's
 * Update and then each job's UpdateOpenClosed, and only after both loops does it remove jobs
 * queued through RemoveJobDeferred. That way no job leaves the list while the loops are indexing
 * it. Builder jobs are kept at the front of the list. Only ClearCutterJob entries are written to
 * and read back from save data.
 */
using UnityEngine;
using System.Collections.Generic;
using Assets.Code.Jobs;
using System;

public class JobSystem : MonoBehaviour
{
	public static JobSystem inst;

	private bool lockRemoval;
	private List<Job> deferredRemoval = new List<Job>();
	public List<Job> jobs = new List<Job>(1000);

	public Job AddNewJob(IEmployer owner) {
		Job job = new Job(owner);
		AddNewJob(job);

		return job;
	}

	public void AddNewJob(Job j)
	{
		// Builder jobs go in after the last builder job at the head of the list, so they stay
		// first and keep the order they were added in. Example: with [B1, B2, J1], a new B3 is
		// inserted at index 2, giving [B1, B2, B3, J1].
		if(j is BuilderJob)
		{
			// Add new builder jobs to the front of the list.
			int i = 0;
			for(; i < jobs.Count; ++i)
			{
				if(!(jobs[i] is BuilderJob))
					break;
			}
			jobs.Insert(i, j);
		}
		else
			jobs.Add(j);
	}

	/// <summary>
	/// The employee quits before OnJobRemoved runs, and both links are cleared afterwards so the
	/// removed job holds no villager or employer.
	/// </summary>
	public void RemoveJob(Job job)
	{
		if(job.employee)
			job.employee.QuitJob(true);

		job.OnJobRemoved();

		job.employee = null;
		job.employer = null;
		jobs.Remove(job);
	}

	/// <summary>
	/// Queues the job for removal at the end of the next Update. Use this from inside job updates,
	/// where calling RemoveJob directly would change the list being iterated.
	/// </summary>
	public void RemoveJobDeferred(Job job)
	{
		deferredRemoval.Add(job);
	}

	/// <summary>
	/// Unlike RemoveJob, this calls OnEmployeeQuit before the employee quits. It also drops any
	/// pending deferred removals.
	/// </summary>
	public void ClearAllJobs()
	{
		for (int i = 0; i < jobs.Count; i++) {
			Job job = jobs[i];
			if(job.employee)
			{
				job.OnEmployeeQuit();
				job.employee.QuitJob(true);
			}

			job.OnJobRemoved();
			job.employee = null;
		}
		jobs.Clear ();
		deferredRemoval.Clear ();
	}

	// Use this for initialization
	void Start () {
		inst = this; 
	}
	
	// Update is called once per frame
	void Update () {
		float dt = Time.deltaTime * Player.inst.timeScale;

		lockRemoval = true;
		// n is read once, so jobs added during this loop are not updated until the next frame.
		for(int i = 0, n = jobs.Count; i < n; ++i)
		{
			jobs[i].Update(dt);
		}

		for(int i = 0, n = jobs.Count; i < n; ++i)
		{
			jobs[i].UpdateOpenClosed();
		}
		lockRemoval = false;

		// The deferred list is drained only after both update loops have finished.
		for(int i = 0, n = deferredRemoval.Count; i < n; ++i)
		{
			RemoveJob(deferredRemoval[i]);
		}
		deferredRemoval.Clear();
	}

	/// <summary>
	/// Matching jobs are first gathered into a separate list, so RemoveJob does not shrink jobs
	/// while it is being scanned.
	/// </summary>
	public void RemoveCellJobs()
	{
		List<Job> toRemove = new List<Job>();

		for(int i = 0, n = jobs.Count; i < n; ++i)
		{
			if(jobs[i] is ClearCutterJob)
			{
				toRemove.Add(jobs[i]);
			}
		}

		for(int i = 0; i < toRemove.Count; ++i)
		{
			RemoveJob(toRemove[i]);
		}
	}

	[Serializable]
	public class JobSystemSaveData : SaveClass<JobSystem, JobSystemSaveData>
	{
		private List<object> cellJobs = new List<object>();

		public JobSystemSaveData()
		{

		}

		public override JobSystemSaveData Pack(JobSystem j)
		{
			for(int i = 0; i < j.jobs.Count; ++i)
			{
				var job = j.jobs[i];
				if(job is Assets.Code.Jobs.ClearCutterJob)
				{
					cellJobs.Add(new Assets.Code.Jobs.ClearCutterJob.ClearCutterJobSaveData().Pack( job as Assets.Code.Jobs.ClearCutterJob));
				}
			}

			return this;
		}

		/// <summary>
		/// Each saved entry is rebuilt as a ClearCutterJob for the cell at its saved x and z, then
		/// registered through AddNewJob.
		/// </summary>
		public override JobSystem Unpack(JobSystem j)
		{
			foreach(var r in cellJobs)
			{
				Job job = null;
				if(r is Assets.Code.Jobs.ClearCutterJob.ClearCutterJobSaveData)
				{
					var scjd = (r as Assets.Code.Jobs.ClearCutterJob.ClearCutterJobSaveData);
					job = (r as Assets.Code.Jobs.ClearCutterJob.ClearCutterJobSaveData).Unpack(new Assets.Code.Jobs.ClearCutterJob(World.inst.GetCellData(scjd.x, scjd.z)));
				}

				JobSystem.inst.AddNewJob(job);
			}

			return j;
		}
	}
}
