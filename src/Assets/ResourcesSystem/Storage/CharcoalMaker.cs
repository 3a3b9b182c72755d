/*
 * Runs a building that burns wood held inside it into charcoal kept on a single ResourceStack.
 * Villagers deposit wood through the storage interface, which reports room against a cap of three.
 * Each yield event spends one wood and adds the building's charcoal yield to the stack, clipped to
 * the room the stack has left. Charcoal leaves through the provider methods, which all pass
 * straight to the stack and its claim bookkeeping. Each tick sets the fire effects from the
 * building's state, tracks how long the building has stood built without wood, and pauses yield
 * while the stack is full.
 */
using UnityEngine;
using System.Collections.Generic;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Code.Interface;
using Assets.Interface;

/// <summary>
/// Turns wood into coal, holds a certain amount of wood internally.
/// </summary>
public class CharcoalMaker : Tickable, IResourceProvider, IOutputInfo, IResourceStorage
{
	/// <summary>
	/// Wood waiting to be burned: Deposit raises it, each yield event lowers it by one, and it is
	/// compared against maxInternalWood when room is reported.
	/// </summary>
	int internalWood;
	public ResourceStack charcoalStack;
	float skillBonus;

	/// <summary>
	/// Tick time accumulated while the building is built but has no wood. It resets to zero
	/// whenever wood is present or the building is unbuilt, and GetError reads it once it passes
	/// 120.
	/// </summary>
	float timeWithoutPrereqs;

	public ParticleSystem fire;
	public Light fireLight;

	[System.Serializable]
	public class CharcoalMakerSaveData : SaveClass<CharcoalMaker, CharcoalMakerSaveData>
	{
		int internalWood;
		int stackCount;

		/// <summary>
		/// Only the wood count and the stack's count are saved; claims on the stack are not.
		/// </summary>
		public override CharcoalMakerSaveData Pack(CharcoalMaker obj)
		{
			internalWood = obj.internalWood;
			stackCount = obj.charcoalStack.Count();
			return this;
		}

		public override CharcoalMaker Unpack(CharcoalMaker obj)
		{
			obj.internalWood = internalWood;
			// Add is used here, so the restored count lands on top of whatever the stack already
			// holds at load time.
			obj.charcoalStack.Add(stackCount);
			return obj;
		}
	}

	#region resourceprovider
	public Vector3 Position(FreeResourceType type)
	{
		return charcoalStack.Position(type);
	}

	public bool Available(FreeResourceType type)
	{
		return charcoalStack.Available(type);
	}

	public bool ProvidesType(FreeResourceType t)
	{
		return t == FreeResourceType.Charcoal;
	}

	public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
	{
		return charcoalStack.MakeClaim(forType, count, claimer);
	}

	public void ReleaseClaim(FreeResourceType forType, Villager claimer)
	{
		charcoalStack.ReleaseClaim(forType, claimer);
	}

	public FreeResource ProvideResource(FreeResourceType type)
	{
		return charcoalStack.ProvideResource(type);
	}


	#endregion

	#region Storage

	/// <summary>
	/// Only the Tree part of the deposit is counted into internal wood.
	/// </summary>
	void IResourceStorage.Deposit(ref ResourceAmount resources)
	{
		internalWood += resources.Get(FreeResourceType.Tree);
	}

	/// <summary>
	/// The public stock reported is the charcoal on the stack, not the internal wood.
	/// </summary>
	ResourceAmount IResourceStorage.StoredPublicResources()
	{
		return ResourceAmount.Make(charcoalStack.StackType, charcoalStack.Count());
	}

	/// <summary>
	/// Example: with 1 wood inside, this reports room for 2 Tree.
	/// </summary>
	ResourceAmount IResourceStorage.SpaceAvailable()
	{
		return ResourceAmount.Make(FreeResourceType.Tree, maxInternalWood - internalWood);
	}

	ResourceAmount IResourceStorage.MaxStorage()
	{
		return ResourceAmount.Make(FreeResourceType.Tree, maxInternalWood);
	}

	bool IResourceStorage.AcceptsType(FreeResourceType t)
	{
		return t == FreeResourceType.None;
	}

	Vector3 IResourceStorage.DropOffLocation(FreeResourceType type)
	{
		return transform.position;
	}

	/// <summary>
	/// Succeeds only when the request names no type other than charcoal and the stack's unclaimed
	/// charcoal covers the charcoal asked for. For example, a request for 1 Tree fails even with
	/// charcoal on hand.
	/// </summary>
	bool IResourceStorage.HasResources(ResourceAmount amount)
	{
		for (int i = 0; i < 8; i++)
		{
			FreeResourceType a = (FreeResourceType)i;

			if (a == FreeResourceType.Charcoal)
			{
				if (charcoalStack.AvailableAmount().Get(a) < amount.Get(a))
				{
					return false;
				}
			}
			else if (amount.Get(a) > 0)
			{
				return false;
			}
		}

		return true;
	}

	void IResourceStorage.Remove(ResourceAmount amount)
	{
		charcoalStack.Remove(amount.Get(FreeResourceType.Charcoal));
	}

	#endregion

	#region UI
	string IOutputInfo.GetError()
	{
		// The missing-wood error shows only after more than 120 units of accumulated tick time
		// without wood, so brief gaps between deliveries stay silent. It takes priority over the
		// halted message.
		if (timeWithoutPrereqs > 120 && internalWood <= 0)
		{
			return "没有可用的木头来制造木炭";
		}
		if (halted)
		{
			return "产出中止：无法储藏更多木炭，需要仓库";
		}

		return null;
	}

	string IOutputInfo.GetUnit()
	{
		return "per 1" + ResourceAmount.FriendlyName(FreeResourceType.Tree);
	}

	public string GetTitle()
	{
		return "制造木炭";
	}

	public string GetNum()
	{
		Building b = GetComponent<Building>();
		return b.Yield.Get(FreeResourceType.Charcoal).ToString();
	}

	public string GetExplanation(Assets.OutputTileUI tileOutput)
	{
		string str = "Makes charcoal from wood:\n";

		str += ResourceAmount.ExplainAmounts(ResourceAmount.Make(FreeResourceType.Tree, internalWood), ResourceAmount.Make(FreeResourceType.Tree, maxInternalWood));
		return str;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	#endregion

	#region internal Wood
	/// <summary>
	/// Adds one gathering job constrained to Tree and registers it with both JobSystem and the
	/// building's job list.
	/// </summary>
	private void OnAddJobs(Building b)
	{
		FreeResourceGathererJob job = new FreeResourceGathererJob(b, true);
		job.initialConstraintType = FreeResourceType.Tree;
		job.filter = JobFilter;
		JobSystem.inst.AddNewJob(job);
		b.jobs.Add(job);
	}

	/// <summary>
	/// After loading, re-attaches JobFilter to each FreeResourceGathererJob in the building's list,
	/// matching what OnAddJobs sets on new jobs.
	/// </summary>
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

	/// <summary>
	/// Accepts every provider, so wood may be fetched from any source.
	/// </summary>
	private bool JobFilter(IResourceProvider x)
	{
		return true;
	}

	void OnInit()
	{
		charcoalStack.Clear();
		timeWithoutPrereqs = 0;
	}

	/// <summary>
	/// Any charcoal still on the stack is dropped as a loose stack at the stack's position;
	/// internal wood is not dropped.
	/// </summary>
	void OnDemolished()
	{
		if (charcoalStack.Count() > 0)
		{
			FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Charcoal, charcoalStack.Count()).transform.position = charcoalStack.transform.position;
		}
	}

	int maxInternalWood = 3;

	public override void Tick(float dt)
	{
		base.Tick(dt);
		Building b = GetComponent<Building>();
		// The fire shows only when the building is built, open and staffed above 99.9 percent.
		// Otherwise the particles stop and the light goes out.
		if (!b.IsBuilt() || !b.IsOpen() || b.GetWorkerPercent() <= 0.999f)
		{
			if (!fire.isStopped)
				fire.Stop();
			fireLight.enabled = false;
		}
		else
		{
			if (!fire.isPlaying)
				fire.Play();
			fireLight.enabled = true;
		}

		if (b.IsBuilt() && internalWood <= 0)
		{
			timeWithoutPrereqs += dt;
		}
		else
		{
			timeWithoutPrereqs = 0;
		}

		// Runs every tick, so yield pauses or resumes as soon as the stack fills or is emptied.
		CheckProductionPipeline();
	}

	/// <summary>
	/// Each yield event spends one wood even when the stack is full and no charcoal is added.
	/// Example: a yield of 3 with the stack at 8 of 10 adds only 2, and only those 2 are shown and
	/// counted in production.
	/// </summary>
	void OnYieldResources(ResourceAmount Yield)
	{
		if (internalWood > 0)
		{
			internalWood--;

			Building b = GetComponent<Building>();
			int charcoalAmount = Yield.Get(FreeResourceType.Charcoal);

			if (charcoalAmount > 0 && charcoalStack.Count() < charcoalStack.MaxCapacity())
			{
				charcoalAmount = Mathf.Min(charcoalAmount, charcoalStack.MaxCapacity() - charcoalStack.Count());
				ResourceTextStackManager.inst.ShowResourceAmount(this, b.Center(), FreeResourceType.Charcoal, charcoalAmount);

				charcoalStack.Add(charcoalAmount);

				Player.inst.currProduction.charcoalCharcoalMaker += charcoalAmount;
			}
		}
	}

	bool halted = false;
	public void CheckProductionPipeline()
	{
		Building b = this.GetComponent<Building>();
		// One assignment sets both the building's yield pause and the halted flag that GetError
		// reads.
		b.PauseYield = halted = charcoalStack.Count() >= charcoalStack.MaxCapacity();
	}

	#endregion
}
