/*
 * Runs a workshop building that turns one charcoal and one iron ore into one crate of tools or one
 * armament, alternating between the two products. Raw materials arrive through the
 * IResourceStorage methods into a private input store. Tick uses that store to steer its gatherer
 * jobs toward whichever input is scarcer and to drive the forge fire effects. StartYield, which
 * the base class triggers for each production cycle, spends the inputs through ConsumePrereqs and
 * adds the product to the base class's claimable output store. The nested save class stores both
 * stores and the two product toggles.
 */
using System.Collections.Generic;
using Assets;
using Assets.Code;
using System;
using System.Runtime.Serialization;
using Assets.Code.Jobs;
using UnityEngine;
using Assets.Code.Interface;
using Assets.Interface;

public class Blacksmith : ProducerBasePlural, IOutputInfo, IResourceStorage
{
    /// <summary>
    /// Serialized snapshot of a Blacksmith: the input store counts, the output amount and the two
    /// product toggles. Pack copies them out of a live building, and Unpack writes them back.
    /// </summary>
    [System.Serializable]
    public class BlacksmithSaveData : SaveClass<Blacksmith, BlacksmithSaveData>
    {
        int internalCharcoal;
        int internalIron;
        [OptionalField(VersionAdded = 2)]
        public bool makeTools;
        [OptionalField(VersionAdded = 2)]
        public bool makeWeapons;
        [OptionalField(VersionAdded = 2)]
        public ResourceAmount storedAmount;

        int stackCount = 0;

        public override BlacksmithSaveData Pack(Blacksmith obj)
        {
            storedAmount = obj.Resources.Amount;

            internalCharcoal = obj.resourcesStored.Get(FreeResourceType.Charcoal);
            internalIron = obj.resourcesStored.Get(FreeResourceType.IronOre);

            makeTools = obj.MakeTools;
            makeWeapons = obj.MakeWeapons;


            return this;
        }

        /// <summary>
        /// The visual stacks are refreshed after the output amount is restored, so a loaded
        /// building shows its stored products straight away.
        /// </summary>
        public override Blacksmith Unpack(Blacksmith obj)
        {
            obj.resourcesStored.Set(FreeResourceType.Charcoal, internalCharcoal);
            obj.resourcesStored.Set(FreeResourceType.IronOre, internalIron);

            obj.Resources.Amount = storedAmount;

            obj.MakeTools = makeTools;
            obj.MakeWeapons = makeWeapons;


            obj.VisualStacks.UpdateAmounts(obj.Resources.Amount);

            return obj;
        }

        /// <summary>
        /// Runs before field data is read, so saves that lack the optional toggle fields load with
        /// both products enabled.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext sc)
        {
            makeTools = true;
            makeWeapons = true;
        }
    }

    public Transform pickupLocation;

    /// <summary>
    /// Caps for the input store. SpaceAvailable and the job rebalancing in Tick both measure
    /// against these values.
    /// </summary>
    public ResourceAmount resourceStorageMax;
    /// <summary>
    /// Input store for charcoal and iron, kept apart from the base class's output store Resources.
    /// </summary>
    ResourceAmount resourcesStored;

    float skillBonus = 0;

    /// <summary>
    /// Staggers the job rebalancing. Each instance takes a phase from the shared static counter
    /// modulo 60 and acts only when its own tick count hits that phase. For example, the third
    /// blacksmith initialized gets phase 2 and runs on ticks 2, 62, 122 and so on.
    /// </summary>
    int frameCount;
    int frameSpread = 60;
    static int updateFrameId = 0;
    int updateFrame = 0;
    /// <summary>
    /// Seconds spent built while missing charcoal or iron. GetError reports the missing input only
    /// once this passes 90.
    /// </summary>
    float timeWithNoPrereqs = 0;

    bool makeTools = true;
    public bool MakeTools
    {
        get { return makeTools; }
        set { makeTools = value; }
    }

    bool makeWeapons = true;
    public bool MakeWeapons
    {
        get { return makeWeapons; }
        set { makeWeapons = value; }
    }

    public ParticleSystem fire;
    public ParticleSystem fire2;
    public Light fireLight;


    #region IResourceStorage implementations 
    /// <summary>
    /// Adds the whole deposit to the input store. Nothing here clamps it to resourceStorageMax.
    /// </summary>
    void IResourceStorage.Deposit(ref ResourceAmount resources)
    {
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
    /// <summary>
    /// Reports the output store (tools and armaments), not the charcoal and iron input store.
    /// </summary>
    ResourceAmount IResourceStorage.StoredPublicResources()
    {
        return this.Resources.Amount;
    }
    /// <summary>
    /// Returns true only for FreeResourceType.None.
    /// </summary>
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
        return false;
    }
    void IResourceStorage.Remove(ResourceAmount amount)
    {
        throw new System.Exception("not implemented");
    }
    #endregion IResourceStorage implementations 


    #region IOutputInfo implementations

    /// <summary>
    /// Checks run in priority order, so only one message is ever shown. Understaffing comes first,
    /// then, after 90 seconds without inputs, missing iron before missing charcoal. Null means no
    /// error.
    /// </summary>
    string IOutputInfo.GetError()
    {
        if (b.GetWorkerPercent() < 0.99f)
        {
            return "需要满员工，当前员工不足";
        }
        else if (timeWithNoPrereqs > 90)
        {
            if (resourcesStored.Get(FreeResourceType.IronOre) <= 0)
            {
                return "需要铁，当前不可用";
            }
            else if (resourcesStored.Get(FreeResourceType.Charcoal) <= 0)
            {
                return "需要木炭，当前不可用";
            }
        }
        return null;
    }

    string IOutputInfo.GetUnit()
    {
        return string.Empty;
    }


    #endregion IOutputInfo implementations

    public string GetTitle()
    {
        return "制作工具";
    }

    public string GetNum()
    {
        return string.Empty;
    }

    public string GetExplanation(OutputTileUI tileOutput)
    {
        string ret = "Consumes 1 charcoal and 1 iron and makes 1 crate of tools or 1 armament.\n";
        ret += ResourceAmount.ExplainAmounts(resourcesStored, resourceStorageMax);
        return ret;
    }

    public bool ShowStaffDeficiencyMessage()
    {
        return true;
    }

    enum NextMakeThing
    {
        Tools,
        Armaments
    }
    NextMakeThing nextMakeThing = NextMakeThing.Tools;

    public override void Init()
    {
        timeWithNoPrereqs = 0;
        // Takes this instance's update phase before advancing the shared counter, then lets the
        // base class finish initializing.
        updateFrame = updateFrameId % frameSpread;
        updateFrameId++;
        base.Init();
    }

    void OnAddJobs(Building b)
    {
        //adding 2 jobs at start of game. One for iron and one for charcoal.
        FreeResourceGathererJob ironJob = new FreeResourceGathererJob(b, true);
        ironJob.initialConstraintType = FreeResourceType.IronOre;
        ironJob.filter = JobFilter;

        // Each job is registered both with the global job system and on the building's own job
        // list. Tick later retargets these jobs by walking the building's list.
        JobSystem.inst.AddNewJob(ironJob);
        b.jobs.Add(ironJob);

        FreeResourceGathererJob charcoalJob = new FreeResourceGathererJob(b, true);
        charcoalJob.initialConstraintType = FreeResourceType.Charcoal;
        charcoalJob.filter = JobFilter;

        JobSystem.inst.AddNewJob(charcoalJob);
        b.jobs.Add(charcoalJob);



    }
    /// <summary>
    /// Jobs restored from a save are found by type on the building, and each one gets this
    /// building's filter, as OnAddJobs does for new jobs.
    /// </summary>
    void OnFinishedLoad()
    {
        //loaded in any jobs it needs. attach callback if the job is the type we wanna edit
        foreach (var j in GetComponent<Building>().jobs)
        {
            if (j is FreeResourceGathererJob)
            {
                (j as FreeResourceGathererJob).filter = JobFilter;
            }
        }
    }

    /// <summary>
    /// Accepts every provider, so gatherer jobs are not restricted by source.
    /// </summary>
    bool JobFilter(Assets.Code.Interface.IResourceProvider x)
    {
        return true;
    }


    public override void Tick(float dt)
    {
        base.Tick(dt);

        // The shortage timer grows only while the building is built and at least one input is at
        // zero. Any tick with both inputs present resets it.
        if (b.IsBuilt() && (resourcesStored.Get(FreeResourceType.Charcoal) <= 0 || resourcesStored.Get(FreeResourceType.IronOre) <= 0))
        {
            timeWithNoPrereqs += dt;
        }
        else
        {
            timeWithNoPrereqs = 0;
        }

        frameCount++;
        // The phase check runs this block once every frameSpread ticks for this building.
        if (updateFrame == frameCount % frameSpread && b.IsBuilt())
        {

            //proportion each of available iron
            float ironP = resourcesStored.Get(FreeResourceType.IronOre);
            var coalP = (float)resourcesStored.Get(FreeResourceType.Charcoal) / resourceStorageMax.Get(FreeResourceType.Charcoal);
            var ironTotalP = ironP / resourceStorageMax.Get(FreeResourceType.IronOre);


            for (int i = 0; i < b.jobs.Count; i++)
            {
                if (b.jobs[i] is FreeResourceGathererJob)
                {
                    // Every gatherer job is pointed at the input with the lower fill fraction. For
                    // example, charcoal 2/10 = 0.2 against iron 5/10 = 0.5 sends all jobs for
                    // charcoal. A tie sends them for iron.
                    if (coalP < ironTotalP)
                    {
                        (b.jobs[i] as FreeResourceGathererJob).initialConstraintType = FreeResourceType.Charcoal;

                    }
                    else
                    {
                        (b.jobs[i] as FreeResourceGathererJob).initialConstraintType = FreeResourceType.IronOre;

                    }
                }
            }

        }

        // The forge effects run only when the building is built, open and fully staffed. The
        // isPlaying check keeps Play and Stop from restarting the particle systems every tick.
        if (b.IsBuilt() && b.IsOpen() && b.GetWorkerPercent() > 0.999f)
        {
            if (!fire.isPlaying)
            {
                fire.Play();
                fire2.Play();
            }
            fireLight.enabled = true;
        }
        else
        {
            if (fire.isPlaying)
            {
                fire.Stop();
                fire2.Stop();
            }
            fireLight.enabled = false;
        }
    }


    public override bool ConsumePrereqs()
    {
        ResourceAmount res = new ResourceAmount();
        res.Set(FreeResourceType.Charcoal, 1);
        res.Set(FreeResourceType.IronOre, 1);

        // Production needs one charcoal and one iron together. Only a successful subtraction
        // counts the charcoal toward the player's blacksmith consumption figure.
        if (resourcesStored.TrySubtract(res))
        {
            Player.inst.currConsumption.charcoalBlacksmiths += res.Get(FreeResourceType.Charcoal);

            return true;
        }
        else
        {
            return false;
        }
    }

    public override Vector3 Position(FreeResourceType type)
    {
        return pickupLocation.position;
    }

    protected override void StartYield()
    {
        NextMakeThing make = nextMakeThing;
        // If the product due next is switched off or already at capacity, this cycle tries the
        // other one instead. For example, with next = Tools and makeTools off, armaments are
        // attempted.
        if (nextMakeThing == NextMakeThing.Tools && (!makeTools || Resources.Amount.Get(FreeResourceType.Tools) >= Capacity.Get(FreeResourceType.Tools)))
        {
            make = NextMakeThing.Armaments;
        }
        else if (nextMakeThing == NextMakeThing.Armaments && (!makeWeapons || Resources.Amount.Get(FreeResourceType.Armament) >= Capacity.Get(FreeResourceType.Armament)))
        {
            make = NextMakeThing.Tools;
        }

        if (make == NextMakeThing.Tools)
        {
            // ConsumePrereqs comes last in the condition, so inputs are spent only when the chosen
            // product is enabled and has room. If both products are blocked, the cycle consumes
            // and yields nothing.
            if (makeTools && Resources.Amount.Get(FreeResourceType.Tools) < Capacity.Get(FreeResourceType.Tools) && ConsumePrereqs())
            {
                DoYield(ResourceAmount.Make(FreeResourceType.Tools, 1));
                // The alternation flips only after a successful yield, so a failed cycle retries
                // the same product next time.
                nextMakeThing = NextMakeThing.Armaments;
            }
        }
        else if (make == NextMakeThing.Armaments)
        {
            if (makeWeapons && Resources.Amount.Get(FreeResourceType.Armament) < Capacity.Get(FreeResourceType.Armament) && ConsumePrereqs())
            {
                DoYield(ResourceAmount.Make(FreeResourceType.Armament, 1));
                nextMakeThing = NextMakeThing.Tools;
            }
        }


    }
}
