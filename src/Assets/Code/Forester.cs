/*
 * Runs a woodcutter building. Once the building is built, each tick checks whether the wood pile
 * is full. When the pile fills, it pauses the building's yield and raises an advisor message, and
 * it shows or hides the cutter's axe depending on remaining tool uses. OnAddJobs registers a
 * cutter job and a tool-gathering job, and the storage interface lets that gatherer deliver one
 * tool at a time, which refills toolUsage. The wood pile is also the resource provider, so haulers
 * claim and take wood through it. The save data keeps only the pile count and tool uses.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Assets.Code.Jobs;
using Assets.Interface;
using Assets.Code.Interface;
using Assets.Code;

public class Forester : Tickable, IOutputInfo, IResourceProvider, IOverlayUser, IResourceStorage
{
	/// <summary>
	/// Each delivered tool sets toolUsage to this many uses.
	/// </summary>
	static public int toolUsesBeforeBreaking = 20;

	/// <summary>
	/// Remaining tool uses. Above 0 means tools are in use, so the axe is shown and the explanation
	/// mentions faster chopping. Deposit sets it to toolUsesBeforeBreaking.
	/// </summary>
	internal int toolUsage = 0;
	Building b;
	GameObject woodActionContainer;
	/// <summary>
	/// Holds the cut wood. Its fill level decides halting, and the provider methods hand wood out
	/// from it.
	/// </summary>
	public ResourceStack woodStack;

	/// <summary>
	/// Wood per cycle, indexed by level. Since level is always 0, only element 0 is read.
	/// </summary>
	public int[] AmountPerTree = new int[2];
	public int Radius = 3;

    bool halted;

	void IResourceStorage.Deposit(ref ResourceAmount resources)
	{
		// Only tools matter here. Any other resource in the deposit is ignored and left in the
		// amount.
		if(resources.Get(FreeResourceType.Tools) > 0)
		{
			toolUsage = toolUsesBeforeBreaking;
		}
	}
	
	ResourceAmount IResourceStorage.StoredPublicResources()
	{
		return ResourceAmount.Make(FreeResourceType.Tree,woodStack.Count());
	}
	
	ResourceAmount IResourceStorage.SpaceAvailable()
	{
		// Offers room for exactly one tool, and only when current tool uses are spent and the
		// player allows foresters to use tools. Otherwise it reports 0, so gatherers bring none.
		return ResourceAmount.Make(FreeResourceType.Tools,(toolUsage > 0 || !Player.inst.forestersCanUseTools) ? 0 : 1);
	}

	ResourceAmount IResourceStorage.MaxStorage()
	{
		return new ResourceAmount();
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

	float BaseYearly()
	{
		// Example: AmountPerTree[0] = 4 and 3 cycles per year gives 12.
		return AmountPerTree[level] * b.CyclesPerYear();
	}

	string IOutputInfo.GetUnit()
	{
		return "per year";
	}
	
	public string GetTitle()
	{
		return "Wood Output:";
	}
	
	public string GetNum()
	{
		// Shows staffed output over full output. For example, 50% workers with a base of 12 gives
		// "6/12".
		return (b.GetWorkerPercent() * BaseYearly()).ToString() + "/" + (BaseYearly()).ToString();
	}
	
	public string GetExplanation(Assets.OutputTileUI tileOutput)
	{
		int baseYearlyOutput = (int)BaseYearly();
		
		string retVal = "基础产出：" + baseYearlyOutput.ToString() + "\n";
		if(toolUsage > 0)
		{
			retVal += "Using tools for 50% faster chopping.\n";
		}
		return retVal;
	}

	string IOutputInfo.GetError ()
	{
        // halted is set by CheckProductionPipeline when the wood pile is full.
        return halted ? "Production halted: can't store any more wood, need a stockpile." : null;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	internal int GetAmountPerTree()
	{
		return AmountPerTree[level];
	}

	//if we need to know which level we are on
	public int level
	{
		get
		{
			return 0;
		}
	}

	public bool OverlayWhenPlacing
	{
		get
		{
			return true;
		}
	}

	public bool OverlayWhenSelected
	{
		get
		{
			return true;
		}
	}

	public void DrawOverlay()
	{
		//show the color
		TerrainGen.inst.RedrawOverlayCircle(b.Center(),Radius,new Color(0.3f, 0.3f, 1f, 0.2f));
	}

	void Start () 
	{
		woodActionContainer = new GameObject();
		woodActionContainer.name = "woodActions";
		woodActionContainer.transform.SetParent(transform);
	}

	void OnWrecked()
	{

    }

	void OnDemolished()
	{
		if (woodStack.Count() > 0)
		{
			// Leftover wood is spawned as a loose stack at the pile's position instead of
			// vanishing with the building.
			FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Tree, woodStack.Count()).transform.position = woodStack.transform.position;
		}
	}

	void OnInit()
	{
		// Caches the building. Every method that reads b relies on OnInit having run first.
		b = GetComponent<Building>();
		woodStack.Clear();
	}
	
	public override void OnEnableInternal()
	{
		base.OnEnableInternal();
	}

	public override void OnDisableInternal()
	{
		base.OnDisableInternal();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Nothing runs until construction finishes, so an unbuilt forester never halts or toggles
		// axes.
		if(!b.IsBuilt())
		{
			return;
		}

		CheckProductionPipeline();

		if(b.jobs.Count > 0)
		{
			// Only job 0 is visited. OnAddJobs adds the cutter job first, so only the cutter shows
			// an axe.
			for(int i=0; i<1; i++)
			{
				if(b.jobs[i].employee == null)
				{
					continue;
				}
				b.jobs[i].employee.Axe.SetActive(toolUsage > 0);
			}
		}
	}

	void OnAddJobs(Building b)
	{
		// Order matters here: Tick treats jobs[0] as the cutter.
		WoodCutterJob cutterJob = new WoodCutterJob(b);
		JobSystem.inst.AddNewJob(cutterJob);
		b.jobs.Add(cutterJob);


		FreeResourceGathererJob gatherJob = new FreeResourceGathererJob(b, true);
		// This gatherer fetches tools into this building, and JobFilter accepts any provider.
		gatherJob.initialConstraintType = FreeResourceType.Tools;
		gatherJob.filter = JobFilter;
		JobSystem.inst.AddNewJob(gatherJob);
		b.jobs.Add(gatherJob);
	}

	void OnFinishedLoad ()
	{
		Building b = GetComponent<Building>();
		// Filter delegates are assigned again after loading, matching what OnAddJobs sets on a new
		// building.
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

	internal void ReplantAt(Cell cell)
	{
		TreeSystem.inst.GrowTree(cell);


		// Range(0,100) gives 0..99, so roll > 75 (76..99) tries a second tree 24 times in 100.
		int roll = UnityEngine.Random.Range(0,100);
		if(roll > 75)
		{
			//plant two trees with the forest
			int x = UnityEngine.Random.Range(0,100) > 50 ? -1 : 1 ;
			int z = UnityEngine.Random.Range(0,100) > 50 ? -1 : 1 ;
			
			// The clamped lookup keeps edge cells inside the world. The planting check still
			// decides whether a tree grows there.
			Cell neighbour = World.inst.GetCellDataClamped(new Vector3(cell.x + x, 0, cell.z + z));
			if(TreeGrowth.IsValidForTreePlanting(neighbour))
			{
				TreeSystem.inst.GrowTree(neighbour);
			}
		}
	}

	internal bool ValidToReplant(Cell cell)
	{
		return true;
	}

    public bool IsHalted()
    {
        return halted;
    }

    public void CheckProductionPipeline()
    {
        bool stockpileFull = woodStack.Count() >= woodStack.MaxCapacity();

        // The advisor message is sent only on the transition into full, because halted still holds
        // the previous tick's value here. It is also sent only if the player has a keep.
        if(stockpileFull && !halted && Player.inst.keep)
        {
        	Player.inst.keep.SetAdvisorMessage("productionhalt-forester");
        }

        if(b)
        {
            // The building's paused yield and the halted flag always move together, and both clear
            // once the pile has room.
            b.PauseYield = halted = stockpileFull;
        }
    }
	
	public void AddToWoodPile(int num)
	{
		woodStack.Add(num);
	}

	public Vector3 Position (FreeResourceType type)
	{
		return woodStack.Position(type);
	}

	public bool Available (FreeResourceType type)
	{
		return woodStack.Available(type);
	}

	public bool ProvidesType (FreeResourceType t)
	{
		return t == FreeResourceType.Tree;
	}

	public int MakeClaim (FreeResourceType forType, int count, Villager claimer)
	{
		return woodStack.MakeClaim(forType, count, claimer);
	}

	public void ReleaseClaim (FreeResourceType forType, Villager claimer)
	{
		woodStack.ReleaseClaim(forType, claimer);
	}

	public Assets.FreeResource ProvideResource (FreeResourceType type)
	{
		return woodStack.ProvideResource(type);
	}

	[Serializable]
	public class ForesterSaveData : SaveClass<Forester, ForesterSaveData> 
	{
		int wood;
		int toolUsage;

		/// <summary>
		/// Only tool uses and the wood count are stored. Unpack clears the pile before re-adding,
		/// so loading does not double it.
		/// </summary>
		public override ForesterSaveData Pack (Forester obj)
		{
			toolUsage = obj.toolUsage;
			wood = obj.woodStack.Count();
			return this;
		}
		
		public override Forester Unpack (Forester obj)
		{
			obj.toolUsage = toolUsage;
			obj.woodStack.Clear();
			obj.woodStack.Add(wood);
			return obj;
		}
	}
}
