/*
 * Runs an iron mine on top of ProducerBase. Each tick after construction, it checks that the cell
 * behind the mine is still an iron deposit. It then sets the building's yield interval modifier
 * from master-worker and tool bonuses, shows workers' hammers while tools last, and animates the
 * wheel and ore carrier at full staff. ConsumePrereqs blocks production once the deposit is gone
 * and spends one tool use per cycle. A tool-gathering job fills the single tool slot offered
 * through the storage interface, and ore is reported from resourceStack.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Interface;
using Assets.Code.Interface;

public class IronMine : ProducerBase, IOutputInfo, IResourceStorage
{
	static public int toolUsesBeforeBreaking = 20;

	bool noResource = false;
	/// <summary>
	/// toolUsage is set to toolUsesBeforeBreaking when a tool arrives and decremented once per
	/// ConsumePrereqs call.
	/// </summary>
	int toolUsage = 0;

	public Transform ironBasket;
	public Transform ironBasket2;
	public Transform wheel;
	public Vector3 offset;

	public Transform walkStart;
	public Transform walkEnd;
	public Transform walkStart2;
	public Transform walkEnd2;

	/// <summary>
	/// Previous animation phase. Comparing t against it tells whether the carrier is walking
	/// forward or back.
	/// </summary>
	float lastT = 0;
	/// <summary>
	/// Animation clock that advances only while the building yields and is open.
	/// </summary>
	float walkTime = 0;
	float timeAccum = 0;

	float BaseYearly()
	{
		Building ourBuilding = GetComponent<Building>();
		float cycleResult = ourBuilding.CyclesPerYear();
		// Example: 2 ore per cycle at 5 cycles a year gives 10.
		float yieldPerCycle = ourBuilding.Yield.Get(FreeResourceType.IronOre);
		return (yieldPerCycle * cycleResult);
	}

	// Resource Information for the right panel list of production
	string IOutputInfo.GetUnit()
	{
		return "per year";
	}

	string IOutputInfo.GetError()
	{
		// Messages are checked in priority order: lost deposit, then full storage, then short
		// staff.
		if (noResource)
			return "The resource that this mine was extracting has been removed.";
		if (halted)
            return "Production halted: can't store any more iron, need a stockpile.";
		if (b.GetWorkerPercent() < 0.99f)
			return "Can't run the mine without a full staff.";

        return null;
	}

	public string GetTitle ()
	{
		return "Iron Output:";
	}

	public string GetNum()
	{
		float percent = b.GetWorkerPercent();
		
		// mines should stop if they are at less than 100% staff.
		// This provides an incentive to ensure full staff when at all possible for mines.
		if (percent > 0.99f)
		{
			// At full staff the base is still multiplied by the percent (0.99 to 1) and truncated
			// to an int for the left side.
			return ((int)(percent * BaseYearly())).ToString() + "/" + BaseYearly().ToString();
		}
		else {
            return "0";
		}
	}

	public string GetExplanation(Assets.OutputTileUI tileOutput)
	{
		int baseYearlyOutput = (int)BaseYearly();

		string retVal = "基础产出：" + baseYearlyOutput.ToString() + "\n";

		if(b.DoSkillBonus())
		{
			retVal += "Master workers mine 20% faster.";
		}

		if(toolUsage > 0)
		{
			retVal += "Good tools increase mining by 50%.\n";
		}
		return retVal;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	public override void Init()
	{
		// Baskets start hidden. Tick shows the first one only while the carrier walks back.
		ironBasket.gameObject.SetActive(false);
		ironBasket2.gameObject.SetActive(false);

		base.Init();
	}

	void OnAddJobs(Building b)
	{
		FreeResourceGathererJob toolJob = new FreeResourceGathererJob(b, true);
		// Only a tool-gathering job is added here, and its filter accepts any provider.
		toolJob.initialConstraintType = FreeResourceType.Tools;
		toolJob.filter = JobFilter;
		JobSystem.inst.AddNewJob(toolJob);
		b.jobs.Add(toolJob);
	}

	void OnFinishedLoad ()
	{
		// Reattaches the filter delegate on loaded jobs, as OnAddJobs does for new ones.
		Building b = GetComponent<Building>();
		foreach (Job j in b.jobs)
		{
			if(j is FreeResourceGathererJob)
			{
				(j as FreeResourceGathererJob).filter = JobFilter;
			}
		}
	}

	bool JobFilter(IResourceProvider x)
	{
		return true;
	}

	public override void Built()
	{
		base.Built();
	}

	void IResourceStorage.Deposit(ref ResourceAmount resources)
	{
		if(resources.Get(FreeResourceType.Tools) > 0)
		{
			toolUsage = toolUsesBeforeBreaking;
		}
	}

	ResourceAmount IResourceStorage.SpaceAvailable()
	{
		// One tool slot, open only when uses are spent and mines may use tools.
		return ResourceAmount.Make(FreeResourceType.Tools,(toolUsage > 0 || !Player.inst.minesCanUseTools) ? 0 : 1);
	}

	ResourceAmount IResourceStorage.MaxStorage()
	{
		return new ResourceAmount();
	}

	ResourceAmount IResourceStorage.StoredPublicResources()
	{
		return ResourceAmount.Make(FreeResourceType.IronOre,resourceStack.Count());
	}

	bool IResourceStorage.AcceptsType (FreeResourceType t)
	{
		return t == FreeResourceType.None;
	}

	Vector3 IResourceStorage.DropOffLocation (FreeResourceType type)
	{
		return b.Center();
	}

	bool IResourceStorage.HasResources(ResourceAmount amount)
	{
		return false;
	}

	void IResourceStorage.Remove(ResourceAmount amount)
	{
		throw new Exception("not implemented");
	}

	public override bool ConsumePrereqs()
	{
		if (noResource)
		{
			return false;
		}
		// A missing deposit returns before this line, so no tool use is spent. Otherwise one use
		// is spent before the base check.
		toolUsage--;
		return base.ConsumePrereqs();
	}

	public override void Tick(float dt) 
	{
		base.Tick(dt);


		if(!b.IsBuilt())
		{
			return;
		}

		// This method only ever sets noResource, when the cell behind the mine is no longer an
		// iron deposit.
		if(!FacingRock())
		{
			noResource = true;
		}

		// Example: master workers give 1.0 - 0.2 = 0.8, and tools then halve it to 0.4. Tools
		// alone give 0.5.
		float yieldRatePercent = 1.0f;
		if(b.DoSkillBonus())
		{
			yieldRatePercent -= 0.20f;
		}
		if(toolUsage > 0)
		{
			yieldRatePercent *= 0.5f;
		}
		b.YieldIntervalMod = yieldRatePercent;

		for(int i=0; i<b.jobs.Count; i++)
		{
			if(b.jobs[i].employee == null)
			{
				continue;
			}
			// Every employed worker's hammer follows tool availability.
			b.jobs[i].employee.Hammer.SetActive(toolUsage > 0);
		}

		if(!b.PauseYield && b.IsOpen())
		{
			walkTime += dt * 0.25f;
		}

		// The wheel and carrier move only at full staff with a deposit, matching GetNum's zero
		// output below full staff.
		if(b.GetWorkerPercent() > 0.99f && !noResource)
		{
			wheel.Rotate(dt * 45,0,0);
			// Maps the sine of walkTime into 0..1, so the carrier paces back and forth between
			// walkStart and walkEnd.
			float t = Mathf.Sin(walkTime) * 0.5f + 0.5f;
			Vector3 dir = walkEnd.position - walkStart.position;

			// A falling t means the return walk. The direction flips and job 1's worker carries
			// the visible basket.
			if(lastT > t)
			{
				dir *= -1;
				if(b.jobs.Count > 1 && b.jobs[1].employee != null)
				{
					ironBasket.gameObject.SetActive(true);
				}
			}
			else if(b.jobs.Count > 1 && b.jobs[1].employee != null)
			{
				ironBasket.gameObject.SetActive(false);
			}
					
			dir.Normalize();
			lastT = t;

			// Job 1's worker is placed on the path only while it is not travelling, so its own
			// movement is not overridden.
			if(b.jobs.Count > 1 && b.jobs[1].employee != null && !b.jobs[1].employee.IsTraveling())
			{
				var carrier = b.jobs[1].employee;
				carrier.pos = Vector3.Lerp(walkStart.position,walkEnd.position, t);
				carrier.transform.rotation = Quaternion.LookRotation(dir);
				// The basket sits 0.1 in front of and 0.2 above the carrier.
				ironBasket.transform.position = carrier.pos + carrier.transform.forward * 0.1f + new Vector3(0,0.2f,0);
			}
		}
	}

	public bool FacingRock()
	{
		// Reads the cell one unit opposite the first child's forward direction.
		Cell cell = World.inst.GetCellData(transform.position + (-transform.GetChild(0).forward));

		if(cell != null && cell.Type == ResourceType.IronDeposit)
		{
			return true;
		}

		return false;
	}

	[Serializable]
	public class IronMineSaveData : SaveClass<IronMine, IronMineSaveData> 
	{
		int iron;

		/// <summary>
		/// Marked optional so saves without toolUsage still load, leaving it at 0.
		/// </summary>
		[OptionalField(VersionAdded = 2)]
		public int toolUsage;

		public override IronMineSaveData Pack (IronMine obj)
		{
			toolUsage = obj.toolUsage;
			iron = obj.resourceStack.Count();
			return this;
		}

		public override IronMine Unpack (IronMine obj)
		{
			obj.toolUsage = toolUsage;
			obj.resourceStack.Clear();
			obj.resourceStack.Add(iron);
			return obj;
		}
	}
}
