/*
 * Base class for buildings that make several product types into one claimable output store capped
 * by Capacity. Subclasses supply StartYield, the pickup Position and optionally ConsumePrereqs.
 * DoYield adds products up to capacity and refreshes VisualStacks. Each Tick pauses the building's
 * yield while the store is full. The IResourceProvider methods let villagers claim and take tools
 * and armaments out of the store.
 */
using UnityEngine;

using Assets.Code;
using System;
using Assets;
using Assets.Code.Interface;
using UnityEngine.Events;


public abstract class ProducerBasePlural : Tickable, IResourceProvider
{
    public ResourceAmountClaimable Resources;
    public ResourceAmount Capacity;
    public ResourceStacks VisualStacks;

    protected bool halted = false;
    protected Building b;

    public abstract Vector3 Position(FreeResourceType type);

    protected abstract void StartYield();
    public string productionPipelineBlockedMsg = string.Empty;

    void Awake()
    {
        // Creates the store in Awake so Resources exists before OnInit. OnInit replaces it with a
        // fresh, empty store.
        Resources = new ResourceAmountClaimable(Capacity);
    }

    void OnInit()
    {
        b = this.GetComponent<Building>();
        Resources = new ResourceAmountClaimable(Capacity);
        // The Building reference is set before Init runs, so subclass Init overrides can use b.
        Init();
    }

    public virtual void Init()
    {

    }

    #region IResourceProvider implementations
    public bool Available(FreeResourceType type)
    {
        return Resources.Available(type);
    }

    public bool ProvidesType(FreeResourceType t)
    {
        // Only armaments and tools are offered, whatever else the store holds.
        return (FreeResourceType.Armament == t || FreeResourceType.Tools == t);
    }

    public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
    {
        return Resources.MakeClaim(forType, count, claimer);
    }

    public void ReleaseClaim(FreeResourceType forType, Villager claimer)
    {
        Resources.ReleaseClaim(forType, claimer);
    }

    public virtual FreeResource ProvideResource(FreeResourceType type)
    {
        // Takes one unit out of the store, refreshes the visible stacks and moves the spawned
        // object to the subclass's pickup point.
        FreeResource ret = Resources.ProvideResource(type);
        VisualStacks.UpdateAmounts(Resources.Amount);

        ret.transform.position = Position(type);
        return ret;
    }

    #endregion IResourceProvider implementations

    public virtual void Built()
    {

    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        CheckProductionPipeline();
    }

    public void CheckProductionPipeline() //public for easing the BuildInfo wood amount choosey stuff
    {
        bool full = Resources.Amount >= Capacity;

        if (full)
        {
            // One-time resource full message.
            // This is done here with halted, because we want to wait until the work done by the staff is complete,
            // before notifying of the full condition. This is a minor enhancement, but a polish.
            if (halted && Player.inst.keep && productionPipelineBlockedMsg.Length > 0)
            {
                Player.inst.keep.SetAdvisorMessage(productionPipelineBlockedMsg);
            }
            b.PauseYield = halted = true;
        }
        else
        {
            b.PauseYield = halted = false;
        }
    }

    public virtual bool ConsumePrereqs()
    {
        //overwrite me to consume things
        return true;
    }


    protected virtual void DoYield(ResourceAmount Yield)
    {

        // Walks resource types 0 through 7 and clamps each positive amount to the room left. For
        // example, with capacity 5, 4 held and 3 yielded, only 1 is added and shown. A type
        // already at capacity adds nothing and shows no text.
        for (int i = 0; i < 8; i++)
        {
            FreeResourceType t = (FreeResourceType)i;
            int amount = Yield.Get(t);
            if (amount > 0) //did we yield this resource
            {
                if (amount > 0)
                {
                    if (Resources.Amount.Get(t) < Capacity.Get(t))
                    {
                        amount = Math.Min(amount, Capacity.Get(t) - Resources.Amount.Get(t));
                        ResourceTextStackManager.inst.ShowResourceAmount(this, b.Center(), t, amount);
                        Resources.Amount.Add(t, amount);
                    }
                }
            }
        }

        VisualStacks.UpdateAmounts(Resources.Amount);
    }

    protected virtual void DoDemolished()
    {
        int count = 0;
        for (int i = 0; i < 8; i++)
        {
            if (Resources.Amount.Get((FreeResourceType)i) > 0)
            {
                // Each held type drops one stack, laid out four to a row at 0.25 spacing from the
                // cell position. The fifth type (count 4) lands at (0, 0, 0.25).
                FreeResourceManager.inst.GetAutoStackFor((FreeResourceType)i, Resources.Amount.Get((FreeResourceType)i)).transform.position = b.GetCell().Position + new Vector3((count % 4) * .25f, 0, (count / 4) * .25f);
                count++;
            }
        }
    }

    void OnBuilt()
    {
        this.halted = false;
        Built();
    }

    //Begin a time to yield a resource
    void OnYieldResources(ResourceAmount Yield)
    {
        // The yield amount passed in is ignored. StartYield decides what to make.
        StartYield();
    }

    void OnShutdown()
    {
    }

    void OnDemolished()
    {
        DoDemolished();
    }
}
