using UnityEngine;
using Assets.Code;

// A staffed building that pays its workers' wage in gold, paydaysPerYear times a year.
public class WagePayer : Tickable
{
	public ResourceAmount wage;
	public int paydaysPerYear = 4;

	float sincePayday;

	public int PaydaysPerYear()
	{
		return paydaysPerYear;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		Building b = GetComponent<Building>();
		if (!b.IsBuilt() || b.GetWorkerPercent() <= 0)
			return;
		for (int i = 0; i < b.jobs.Count; i++)
		{
			b.jobs[i].paid = true; // Job.Update hires no one while there is no gold
			if (b.jobs[i].employee && Player.inst.Resources.Get(FreeResourceType.Gold) <= 0)
				b.jobs[i].employee.QuitJob(true); // no gold, no work
		}
		sincePayday += dt;
		if (sincePayday < Weather.inst.TimeInYear() / paydaysPerYear)
			return;
		sincePayday = 0;
		int gold = Player.inst.Resources.Get(FreeResourceType.Gold);
		Player.inst.Resources.Set(FreeResourceType.Gold, Mathf.Max(0, gold - wage.Get(FreeResourceType.Gold)));
	}
}
