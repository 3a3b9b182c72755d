/*
 * Holds wheat and charcoal in a ResourceAmount, reports resourceStorageMax as its limit, and
 * refreshes ResourceStacks to mirror the stored amounts after each change. Its own gatherer jobs,
 * one per worker slot, fetch from any provider except homes, markets and bakers. Once per 50
 * ticks, offset per instance, the market points those jobs at charcoal or wheat depending on which
 * is relatively fuller. Villagers claim units through peopleClaiming, and availability subtracts
 * those claims from the stored count. Demolition drops every stored type as loose stacks at the
 * building's center.
 */
using UnityEngine;
using System.Collections.Generic;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Code.Interface;
using Assets.Interface;

public class Market : Tickable, IOutputInfo, IWorkerUIDisplay, IEmployer, IResourceStorage, IResourceProvider
{
	public ResourceAmount resourceStorageMax;
	/// <summary>
	/// The actual store. Deposit, Remove and ProvideResource change it, and each then refreshes the
	/// stacks.
	/// </summary>
	ResourceAmount resourcesStored;
	public Transform dropOff;

	Building b;

	public ResourceStacks stacks;

	#region Saving
	[System.Serializable]
	public class MarketSaveData : SaveClass<Market, MarketSaveData>
	{
		ResourceAmount stored;

		public override MarketSaveData Pack(Market obj)
		{
			stored = obj.resourcesStored;
			
			return this;
		}

		public override Market Unpack(Market obj)
		{
			obj.resourcesStored = stored;
			obj.stacks.UpdateAmounts(obj.resourcesStored);
			return obj;
		}
	}
	#endregion

	private void Awake()
	{
		b = GetComponent<Building>();
		for (int i = 0; i<peopleClaiming.Length; i++)
		{
			peopleClaiming[i] = new List<Villager>();
		}

		// Instances take successive offsets from a static counter, so the first market updates
		// when frameCount % 50 is 0, the second when it is 1, and so on, spreading the work across
		// frames.
		updateFrame = updateID % frameSpread;
		updateID++;
	}

	void OnAddJobs(Building b)
	{
		// Adds jobs until the job count matches the workers needed for full yield; jobs already
		// present are kept.
		while (b.WorkersForFullYield > b.jobs.Count)
		{
			FreeResourceGathererJob job = new FreeResourceGathererJob(b, false);
			job.filter = JobFilter;
			job.bonusCarryCapacity = 2;
			JobSystem.inst.AddNewJob(job);
			b.jobs.Add(job);
		}
	}

	private void OnFinishedLoad()
	{
		Building b = GetComponent<Building>();
		foreach (Job j in b.jobs)
		{
			if (j is FreeResourceGathererJob)
			{
				(j as FreeResourceGathererJob).filter = JobFilter;
			}
		}
	}

	private bool JobFilter(IResourceProvider x)
	{
		// Compares exact runtime types, so subclasses of Home, Market or Baker are not excluded.
		return x.GetType() != typeof(Home) && x.GetType() != typeof(Market) && x.GetType() != typeof(Baker);
	}

	void OnWrecked()
	{
	}

	int frameSpread = 50;

	int frameCount = 0;

	static int updateID = 0;
	int updateFrame = 0;

	public override void Tick(float dt)
	{
		frameCount++;
		// Runs only in this instance's slot of each 50-tick cycle, and only once the building is
		// built.
		if (updateFrame == frameCount % frameSpread && b.IsBuilt())
		{
			// here we decide if its more important to charcoal or food
			float amountFood = resourcesStored.Get(FreeResourceType.Wheat);
			float charcoalPFull = (float)resourcesStored.Get(FreeResourceType.Charcoal) / (float)resourceStorageMax.Get(FreeResourceType.Charcoal); // how full is the charcoal stack
			float foodPFull = amountFood / resourceStorageMax.Get(FreeResourceType.Wheat); // how full is the food stack

			for (int i = 0; i < b.jobs.Count; i++)
			{
				// Jobs go for charcoal only when charcoal is proportionally emptier than food,
				// food is more than a quarter full and the player holds some charcoal; otherwise
				// they go for wheat. Example: 10 of 50 charcoal is 0.2 and 30 of 60 wheat is 0.5,
				// so with charcoal in stock the jobs target charcoal.
				if (charcoalPFull < foodPFull && foodPFull > 0.25f && Player.inst.Resources.Get(FreeResourceType.Charcoal) > 0)
				{
					(b.jobs[i] as FreeResourceGathererJob).initialConstraintType = FreeResourceType.Charcoal;
				}
				else
				{
					(b.jobs[i] as FreeResourceGathererJob).initialConstraintType = FreeResourceType.Wheat;
				}
			}
		}


		base.Tick(dt);
	}

	void OnDemolished()
	{
		// Loops over type indices 0 through 7 and drops each nonzero stored amount.
		for (int i = 0; i < 8; i++)
		{
			FreeResourceType t = (FreeResourceType)i;
			int count = resourcesStored.Get(t);
			if (count > 0)
			{
				FreeResourceManager.inst.GetAutoStackFor(t, count).transform.position = b.Center();
			}
		}
	}

	string Explaination()
	{
		string str = "Resources available for pick up:";
		for (int i = 0; i < 8; i++)
		{
			FreeResourceType r = (FreeResourceType)i;
			int amount = StoredPublicResources().Get(r);
			int max = resourceStorageMax.Get(r);
			// Only types with a nonzero maximum are listed.
			if (max > 0)
			{
				str += ResourceAmount.FriendlyName(r) + ": " + amount + " / " + max + System.Environment.NewLine;
			}
		}

		return str;
	}

	public string GetTitle()
	{
		return "Market";
	}

	public string GetNum()
	{
		return string.Empty;
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		return Explaination();
	}

	public string GetUnit()
	{
		return string.Empty;
	}

	public string GetError()
	{
		return null;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	#region IWorkerUIDisplay
	public bool ShowCustomButton()
	{
		return false;
	}

	public bool ShowOpenClose()
	{
		return true;
	}

	public bool ShowDemolish()
	{
		return true;
	}

	public string CustomButtonTitle()
	{
		return string.Empty;
	}

	public string CustomButtonText()
	{
		return string.Empty;
	}

	public Sprite CustomButtonImage()
	{
		return null;
	}

	public void CustomButtonClicked()
	{
	}

	public Vector3 GetPositionForPerson(Villager p)
	{
		return b.GetPositionForPerson(p);
	}

	public bool IsOpen()
	{
		return b.IsOpen();
	}

	public void OnAssigned(Villager p)
	{
	}

	public void OnUnAssigned()
	{
	}

	public string GetUsedSkill()
	{
		return b.skillUsed;
	}

	#endregion

	public void Deposit(ref ResourceAmount resources)
	{
		resourcesStored += resources;
		resources.TrySubtract(resources);
		stacks.UpdateAmounts(resourcesStored);
	}

	public ResourceAmount SpaceAvailable()
	{
		return resourceStorageMax - resourcesStored;
	}

	public ResourceAmount StoredPublicResources()
	{
		return resourcesStored;
	}

	public ResourceAmount MaxStorage()
	{
		return resourceStorageMax;
	}

	public bool AcceptsType(FreeResourceType t)
	{
		return t == FreeResourceType.Wheat || t == FreeResourceType.Charcoal;
	}

	public Vector3 DropOffLocation(FreeResourceType type)
	{
		return dropOff.position;
	}

	public bool HasResources(ResourceAmount amount)
	{
		for (int i = 0; i < 8; i++)
		{
			FreeResourceType t = (FreeResourceType)i;
			// Each claim entry stands for one unit, so the unclaimed amount is the stored amount
			// minus the entries at that index. Every type must cover its part of the request.
			if (resourcesStored.Get(t) - peopleClaiming[i].Count < amount.Get(t))
			{
				return false;
			}
		}
		return true;
	}

	public void Remove(ResourceAmount amount)
	{
		resourcesStored.TrySubtract(amount);
		stacks.UpdateAmounts(resourcesStored);
	}

	public Vector3 Position(FreeResourceType forType)
	{
		return dropOff.position;
	}

	public bool Available(FreeResourceType forType)
	{
		return resourcesStored.Get(forType) > peopleClaiming[(int)forType].Count;
	}

	public FreeResource ProvideResource(FreeResourceType type)
	{
		// Takes one unit out of the store directly and spawns a resource object at the drop-off
		// point.
		resourcesStored -= ResourceAmount.Make(type, 1);
		stacks.UpdateAmounts(resourcesStored);
		return FreeResourceManager.inst.GetPrefabFor(type).Create(Position(type));
	}

	public bool ProvidesType(FreeResourceType t)
	{
		return t == FreeResourceType.Wheat || t == FreeResourceType.Charcoal;
	}

	/// <summary>
	/// One list per type index 0 through 7, filled in Awake; a villager appears once for each unit
	/// claimed.
	/// </summary>
	List<Villager>[] peopleClaiming = new List<Villager>[8];
	public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
	{
		// Example: with 5 wheat stored and 3 units claimed, 2 are left, so a request for 4 grants
		// 2 and adds the claimer twice.
		int availible = resourcesStored.Get(forType) - peopleClaiming[(int)forType].Count;
		int ret = Mathf.Min(availible, count);
		for (int i = 0; i < ret; i++)
		{
			peopleClaiming[(int)forType].Add(claimer);
		}
		return ret;
	}

	public void ReleaseClaim(FreeResourceType forType, Villager claimer)
	{
		// Removes every entry for the claimer. The index steps back after each removal so the
		// entry that shifts into its place is not skipped.
		for (int i = 0; i < peopleClaiming[(int)forType].Count; i++)
		{
			if (peopleClaiming[(int)forType][i] == claimer)
			{
				peopleClaiming[(int)forType].RemoveAt(i);
				i--;
			}
		}
	}
}
