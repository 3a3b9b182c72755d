/*
 * Runs a bakery that consumes wheat and charcoal and turns them into loaves. The loaves are shown
 * as active children of breadStack. breadCount is the number of loaves and always matches the
 * active children at the front of the stack. Two gatherer jobs added by OnAddJobs keep
 * resourcesStored supplied. Each yield tick, OnYieldResources pays breadCost and activates more
 * loaves. When the stack is full, CheckProductionPipeline pauses the yield. The bakery offers its
 * loaves to villagers as type Wheat through IResourceProvider, using per-loaf claims. The
 * IResourceStorage removal methods take loaves from the top of the stack.
 */
using Assets;
using Assets.Code;
using Assets.Code.Interface;
using Assets.Code.Jobs;
using Assets.Interface;
using System;
using System.Collections.Generic;
using UnityEngine;

public class Baker : Tickable, IResourceStorage, IOutputInfo, IResourceProvider
{
    /// <summary>
    /// Holds one entry per claimed loaf, repeating the claimer when it claims several. Loaves left
    /// unclaimed are breadCount minus this count.
    /// </summary>
    private List<Villager> resourceClaims = new List<Villager>();

    [Serializable]
    public class BakerSaveData : SaveClass<Baker, BakerSaveData>
    {
        int internalCharcoal;
        int internalWheat;
        int stackCount;

        public override BakerSaveData Pack(Baker obj)
        {
            internalWheat = obj.resourcesStored.Get(FreeResourceType.Wheat);
            internalCharcoal = obj.resourcesStored.Get(FreeResourceType.Charcoal);
            stackCount = obj.breadCount;

            return this;
        }

        public override Baker Unpack(Baker obj)
        {
            obj.resourcesStored.Set(FreeResourceType.Wheat, internalWheat);
            obj.resourcesStored.Set(FreeResourceType.Charcoal, internalCharcoal);

            // Activates the first stackCount children, so the saved count must not exceed the
            // number of children in breadStack.
            for (int c = 0; c < stackCount; c++)
            {
                obj.breadStack.GetChild(c).gameObject.SetActive(true);
            }
            obj.breadCount = stackCount;

            return obj;
        }
    }

    public FreeResource breadPrefab;

    ResourceAmount resourcesStored;
    public ResourceAmount resourceStorageMax;

    public Transform breadStack;

    int breadCount;

    float skillBonus;

    Building b;

    //should probably be stored in the core level building controller
    float timeWithNoPrereqs = 0;

    public ParticleSystem fire;
    public ParticleSystem fire2;
    public ParticleSystem fire3;

    public ResourceAmount breadCost;

    //RESOURCE PROVIDER

    Vector3 IResourceProvider.Position(FreeResourceType type)
    {
        // The topmost active loaf is the one handed out next. When there is none, the building
        // centre is used.
        if (breadCount > 0)
            return breadStack.GetChild(breadCount - 1).position;
        else
            return b.Center();
    }

    bool IResourceProvider.Available(FreeResourceType type)
    {
        if (type == FreeResourceType.Wheat)
        {
            // Loaves are offered under the Wheat type. A loaf is available only while some loaf is
            // still unclaimed.
            return breadCount > resourceClaims.Count;
        }

        return false;
    }

    bool IResourceProvider.ProvidesType(FreeResourceType t)
    {
        return t == FreeResourceType.Wheat;
    }

    int IResourceProvider.MakeClaim(FreeResourceType forType, int count, Villager claimer)
    {
        // Example: with 5 loaves, 3 claimed and a request for 4, the result is min(2, 4) = 2
        // loaves.
        int claimed = Mathf.Min(breadCount - resourceClaims.Count, count);

        for (int i = 0; i < claimed; i++)
        {
            resourceClaims.Add(claimer);
        }

        return claimed;
    }

    void IResourceProvider.ReleaseClaim(FreeResourceType forType, Villager claimer)
    {
        // Removes every claim held by this villager, matched by guid. The i-- makes the loop look
        // again at the index that the next entry has shifted into.
        for (int i = 0; i < resourceClaims.Count; i++)
        {
            if (resourceClaims[i].guid == claimer.guid)
            {
                resourceClaims.RemoveAt(i);
                i--;
            }
        }
    }

    FreeResource IResourceProvider.ProvideResource(FreeResourceType type)
    {
        // The position is read before removal, so the new loaf appears where the top loaf stood.
        Vector3 position = ((IResourceProvider)this).Position(type);

        ((IResourceStorage)this).Remove(ResourceAmount.Make(FreeResourceType.Wheat, 1));

        return breadPrefab.Create(position);
    }

    //RESOURCE STORAGE

    void IResourceStorage.Deposit(ref ResourceAmount resources)
    {
        // Adds without limiting to resourceStorageMax. SpaceAvailable reports the remaining room.
        resourcesStored += resources;
    }

    ResourceAmount IResourceStorage.SpaceAvailable()
    {
        return resourceStorageMax - resourcesStored;
    }

    ResourceAmount IResourceStorage.MaxStorage()
    {
        return resourceStorageMax;
    }

    ResourceAmount IResourceStorage.StoredPublicResources()
    {
        return new ResourceAmount();
    }

    bool IResourceStorage.AcceptsType(FreeResourceType t)
    {
        return t == FreeResourceType.None;
    }

    Vector3 IResourceStorage.DropOffLocation(FreeResourceType type)
    {
        return b.Center();
    }

    bool IResourceStorage.HasResources(ResourceAmount amount)
    {
        // Looks at resource types 0 to 7. Wheat is checked against breadCount, and a request for
        // any other type with an amount above zero fails.
        for (int i = 0; i < 8; i++)
        {
            FreeResourceType type = (FreeResourceType) i;

            if (type == FreeResourceType.Wheat)
            {
                if (breadCount < amount.Get(type))
                {
                    return false;
                }
            }

            else if (amount.Get(type) > 0)
            {
                return false;
            }
        }

        return true;
    }

    void IResourceStorage.Remove(ResourceAmount amount)
    {
        // Hides loaves from the top down and stops at zero, so a request larger than the stack is
        // silently cut short. resourcesStored is not touched.
        int loavesToRemove = amount.Get(FreeResourceType.Wheat);

        //we want to remove the last bread with the actual chosenbread being the best one/closest to the removee
        for (int j = 0; j < loavesToRemove; j++)
        {
            if (this.breadCount > 0)
            {
                this.breadStack.GetChild(this.breadCount - 1).gameObject.SetActive(false);
                this.breadCount--;
            }
        }
    }

    //OUTPUT INFO

    string IOutputInfo.GetError()
    {
        // Missing inputs are reported only after more than 60 seconds without them. Wheat is
        // checked before charcoal. Otherwise the message reports staffing below 99%.
        if (timeWithNoPrereqs > 60)
        {
            if (resourcesStored.Get(FreeResourceType.Wheat) <= 0)
            {
                return "没有可用的小麦可用于制作面包";
            }
            else if (resourcesStored.Get(FreeResourceType.Charcoal) <= 0)
            { 
                return "没有可用的木炭可用于制作面包";
            }
        }

        if (b.GetWorkerPercent() < 0.99f)
        {
            return "没有足够的员工来烘焙面包";
        }

        return null;
    }

    string IOutputInfo.GetUnit()
    {
        return "per 1 " + ResourceAmount.FriendlyName(FreeResourceType.Wheat) + ", 1 " + ResourceAmount.FriendlyName(FreeResourceType.Charcoal);
    }

    public string GetTitle()
    {
        return "Bread";
    }

    public string GetNum()
    {
        // Shows the building's configured Wheat yield per cycle, not the loaves actually made.
        return b.Yield.Get(FreeResourceType.Wheat).ToString();
    }

    public string GetExplanation(OutputTileUI tileOutput)
    {
        string str = breadCount + " loaves of bread ready to be picked up by heads of household." + "\n";

        str += ResourceAmount.ExplainAmounts(resourcesStored, resourceStorageMax);

        return str;
    }

    public bool ShowStaffDeficiencyMessage()
    {
        return true;
    }


    //TICKABLE

    bool resourceFilter(IResourceProvider x)
    {
        // Rejects other bakeries as sources. They offer loaves as Wheat, so without this the wheat
        // job could collect bread.
        return x.GetType() != typeof(Baker);
    }

    /// <summary>
    /// Creates one gatherer job for wheat and one for charcoal. Each job is registered both with
    /// the job system and in the building's own job list.
    /// </summary>
    void OnAddJobs(Building b)
    {
        FreeResourceGathererJob wheatJob = new FreeResourceGathererJob(b, true);
        wheatJob.initialConstraintType = FreeResourceType.Wheat;

        wheatJob.filter = resourceFilter;

        JobSystem.inst.AddNewJob(wheatJob);

        b.jobs.Add(wheatJob);


        FreeResourceGathererJob charcoalJob = new FreeResourceGathererJob(b, true);
        charcoalJob.initialConstraintType = FreeResourceType.Charcoal;

        charcoalJob.filter = resourceFilter;

        JobSystem.inst.AddNewJob(charcoalJob);

        b.jobs.Add(charcoalJob);

    }



    /// <summary>
    /// Sets the filter delegate again on loaded gatherer jobs, so they keep excluding bakeries
    /// after a load.
    /// </summary>
    void OnFinishedLoad()
    {
        Building b = GetComponent<Building>();

        foreach (Job job in b.jobs)
        {
            //all their resource gather jobs will have delegates to reset
            if (job is FreeResourceGathererJob)
            {
                (job as FreeResourceGathererJob).filter = resourceFilter;
            }
        }
    }

    //-----------
    void OnInit()
    {
        // Starts with an empty stack, hiding every loaf child so the display matches breadCount =
        // 0.
        b = GetComponent<Building>();

        breadCount = 0;

        for (int i = 0; i < breadStack.childCount; i++)
        {
            breadStack.GetChild(i).gameObject.SetActive(false);
        }

        timeWithNoPrereqs = 0;
    }

    public override void Tick(float dt)
	{
		base.Tick(dt);

	    //If we are not built or have no output of fire
	    if (!b.IsBuilt() || !b.IsOpen() || b.GetWorkerPercent() <= 0.999f
            || resourcesStored.Get(FreeResourceType.Charcoal) <= 0 || resourcesStored.Get(FreeResourceType.Wheat) <= 0)
	    {
            if(!fire.isStopped)
			{
				fire.Stop(true);
				fire2.Stop(true);
            	fire3.Stop(true);
			}
	    }
	    else
	    {
            if(!fire.isPlaying)
			{
				fire.Play(true);
				fire2.Play(true);
            	fire3.Play(true);
			}
	    }

        // Measures how long a built bakery has gone without wheat or charcoal. Any tick with both
        // inputs resets it. GetError uses it for its 60-second threshold.
        if (b.IsBuilt() && (resourcesStored.Get(FreeResourceType.Charcoal) <= 0 || resourcesStored.Get(FreeResourceType.Wheat) <= 0))
        {
            timeWithNoPrereqs += dt;
        }
        else
        {
            timeWithNoPrereqs = 0;
        }

	    CheckProductionPipeline();
	}

    void OnYieldResources(ResourceAmount Yield)
    {
        // If breadCost cannot be paid, nothing is produced this cycle.
        if (resourcesStored.TrySubtract(breadCost))
        {
            Player.inst.currConsumption.charcoalBakers += breadCost.Get(FreeResourceType.Charcoal);

            int technicalBreadCount = Yield.Get(FreeResourceType.Wheat);

            int stackSize = breadStack.childCount;
    
            if(technicalBreadCount > 0 && breadCount < stackSize)
            {
                // Limits output to the free slots. Example: with 10 slots, 8 loaves and a yield of
                // 3, only 2 loaves are added.
                technicalBreadCount = Mathf.Min(technicalBreadCount, stackSize - breadCount);

                for (int i = breadCount; i < breadCount + technicalBreadCount; i++)
                {
                    breadStack.GetChild(i).gameObject.SetActive(true);
                }

                Player.inst.currProduction.foodBakery += technicalBreadCount;

                breadCount += technicalBreadCount;
            }
        }

        CheckProductionPipeline();
    }

    //updates whether we are currently running production or should stop
    bool halted = false;
    public void CheckProductionPipeline()
    {
        // Yield pauses while the stack is full. It resumes at the first tick after a loaf is
        // taken.
        b.PauseYield = halted = (breadCount >= breadStack.childCount);
    }
}
