/*
 * Produces stone while the quarry's front faces rock, and works faster while workers have tools.
 * Villagers deliver tools through the storage interface, which offers a slot only once the
 * previous tools are used up, and each production cycle spends one use. Tick sets the yield
 * interval modifier, scrubs the mining animation by yield progress and shows hammers. Tick also
 * marks the quarry as out of resource when the facing cell is not stone.
 */
using System;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Interface;
using UnityEngine;

public class Quarry : ProducerBase, IOutputInfo, IResourceStorage
{
	private float BaseYearly()
	{
		Building building = base.GetComponent<Building>();
		// Stone per cycle times cycles per year.
		return building.Yield.Get(FreeResourceType.Stone) * building.CyclesPerYear();
	}


	string IOutputInfo.GetUnit()
	{
		return "per year";
	}

	public string GetTitle()
	{
		return "Stone Output:";
	}

	public string GetNum()
	{
		Building building = base.GetComponent<Building>();
		return (building.GetWorkerPercent() * this.BaseYearly()).ToString() + "/" + this.BaseYearly().ToString();
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		int baseYield = (int)this.BaseYearly();
		string text = "基础产出：" + baseYield.ToString() + "\n";
		Building building = base.GetComponent<Building>();
		if (building.DoSkillBonus())
		{
			text += "Master workers cut 20% faster.\n";
		}
		if (this.toolUsage > 0)
		{
			text += "Good tools increase cutting by 50%.\n";
		}
		return text;
	}

	string IOutputInfo.GetError()
	{
		if (this.noResource)
		{
			return "The resource that this quarry was extracting has been removed.";
		}
		if (this.halted)
		{
			return "产出中止：无法出场更多石头，需要仓库";
		}
		return null;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	void IResourceStorage.Deposit(ref ResourceAmount resources)
	{
		// Any delivery containing tools refills the count to toolUsesBeforeBreaking uses, however
		// many tools arrive.
		if (resources.Get(FreeResourceType.Tools) > 0)
		{
			this.toolUsage = Quarry.toolUsesBeforeBreaking;
		}

	}

	ResourceAmount IResourceStorage.SpaceAvailable()
	{
		// Room for exactly one tool, offered only after uses run out and only if the player allows
		// quarries to use tools.
		return ResourceAmount.Make(FreeResourceType.Tools, (this.toolUsage > 0 || !Player.inst.quarriesCanUseTools) ? 0 : 1);
	}

	ResourceAmount IResourceStorage.MaxStorage()
	{
		return default(ResourceAmount);
	}

	ResourceAmount IResourceStorage.StoredPublicResources()
	{
		return ResourceAmount.Make(FreeResourceType.Stone, this.resourceStack.Count());
	}

	bool IResourceStorage.AcceptsType(FreeResourceType t)
	{
		// Only None is accepted, so no ordinary deliveries are stored here.
		return t == FreeResourceType.None;
	}

	UnityEngine.Vector3 IResourceStorage.DropOffLocation(FreeResourceType type)
	{
		return this.b.Center();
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
		if (this.noResource)
		{
			return false;
		}
		// Spends one tool use per cycle. The count can fall below zero, and every tool check here
		// tests for a positive value.
		this.toolUsage--;
		return base.ConsumePrereqs();
	}

	public override void Init()
	{
		this.Stone.enabled = false;
		base.Init();
	}
	private void SetupAnim()
	{
		this.Stone.enabled = true;
		Animation animation = base.GetComponent<Animation>();
		animation.Play("MineStone");
		// Speed 0 freezes the clip so Tick can set its time from yield progress.
		animation["MineStone"].speed = 0f;
		animation.wrapMode = WrapMode.Once;
	}

	private void OnAddJobs(Building b)
	{
		FreeResourceGathererJob toolJob = new FreeResourceGathererJob(b, true);
		toolJob.initialConstraintType = FreeResourceType.Tools;
		// The filter accepts every provider; OnFinishedLoad sets it again on loaded jobs.
		toolJob.filter = new FreeResourceManager.providerFilter(this.JobFilter);
		JobSystem.inst.AddNewJob(toolJob);
		b.jobs.Add(toolJob);
	}

	private void OnFinishedLoad()
	{
		this.SetupAnim();
		foreach (Job job in base.GetComponent<Building>().jobs)
		{
			if (job is FreeResourceGathererJob)
			{
				(job as FreeResourceGathererJob).filter = new FreeResourceManager.providerFilter(this.JobFilter);
			}
		}
	}

	private bool JobFilter(Assets.Code.Interface.IResourceProvider x)
	{
		return true;
	}

	public override void Built()
	{
		base.Built();
		this.SetupAnim();
	}



	public override void Tick(float dt)
	{
		base.Tick(dt);
		Animation animation = base.GetComponent<Animation>();
		// Nothing in this class clears the flag once it is set, and ConsumePrereqs then blocks
		// production.
		if (this.b.IsBuilt() && !this.FacingRock())
		{
			this.noResource = true;
		}
		float intervalMod = 1f;
		if (this.b.DoSkillBonus())
		{
			intervalMod -= 0.2f;
		}
		if (this.toolUsage > 0)
		{
			// Skill and tools combine: 1 - 0.2 = 0.8, halved to 0.4 with tools.
			intervalMod *= 0.5f;
		}
		this.b.YieldIntervalMod = intervalMod;
		if (this.b.GetWorkerPercent() > 0f && !this.noResource)
		{
			animation["MineStone"].time = this.b.GetYieldProgress();
		}
		else
		{
			animation["MineStone"].time = 0f;
		}
		for (int i = 0; i < this.b.jobs.Count; i++)
		{
			if (!(this.b.jobs[i].employee == null))
			{
				this.b.jobs[i].employee.Hammer.SetActive(this.toolUsage > 0);
			}
		}
	}

	public bool FacingRock()
	{
		// Checks the cell one unit along the first child's right direction from the quarry's
		// position.
		Cell facingCell = World.inst.GetCellData(base.transform.position + base.transform.GetChild(0).right);
		return facingCell != null && facingCell.Type == ResourceType.Stone;
	}

	public static int toolUsesBeforeBreaking = 20;

	private bool noResource;

	public MeshRenderer Stone;

	private int toolUsage;

	// This class contains data used for persistent savegames.
	[System.Serializable]
	public class QuarrySaveData : SaveClass<Quarry, Quarry.QuarrySaveData>
	{
		public override Quarry.QuarrySaveData Pack(Quarry obj)
		{
			this.toolUsage = obj.toolUsage;
			this.stone = obj.resourceStack.Count();
			return this;
		}

		public override Quarry Unpack(Quarry obj)
		{
			obj.toolUsage = this.toolUsage;
			obj.resourceStack.Clear();
			obj.resourceStack.Add(this.stone);
			return obj;
		}

		private int stone;

		private int toolUsage;
	}
}
