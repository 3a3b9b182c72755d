/*
 * Collects a building's yield into one resource stack and offers that stack to villagers through
 * IResourceProvider, with each interface method delegating straight to resourceStack. Each tick it
 * compares the stack against its capacity and pauses the building's yield while the stack is full.
 * Subclasses hook in through Init, Built and ConsumePrereqs.
 */
using Assets;
using Assets.Code.Interface;
using System;
using UnityEngine;

public class ProducerBase : Tickable, IResourceProvider {
    public Assets.Code.ResourceStack resourceStack;
    protected bool halted;
    protected Building b;
    public string productionPipelineBlockedMsg = string.Empty;
	private void OnInit()
	{
		b = GetComponent<Building>();
		resourceStack.Clear();
		Init();
	}

	public virtual void Init() {
	}

	public Vector3 Position(FreeResourceType type) {
		return resourceStack.Position(type);
	}
	public bool Available(FreeResourceType type) {
		return resourceStack.Available(type);
	}
	public bool ProvidesType(FreeResourceType t) {
		return t == resourceStack.StackType;
	}
	public int MakeClaim(FreeResourceType forType, int count, Villager claimer) {
		return resourceStack.MakeClaim(forType, count, claimer);
	}
	public void ReleaseClaim(FreeResourceType forType, Villager claimer) {
		resourceStack.ReleaseClaim(forType, claimer);
	}
	public FreeResource ProvideResource(FreeResourceType type) {
		return resourceStack.ProvideResource(type);
	}

	void OnBuilt() {
		halted = false;
		Built();
	}

	public virtual void Built() {
	}

	public override void Tick(float dt) {
        base.Tick(dt);
        CheckProductionPipeline();
    }

    public void CheckProductionPipeline() {
        // Full means a count at or above capacity. The advisor message appears only when halted
        // was already set by an earlier tick, so from the second full tick on. It also needs a
        // keep and a non-empty message.
        bool shouldBeHalted = resourceStack.Count() >= resourceStack.MaxCapacity();
        if(shouldBeHalted && halted && Player.inst.keep && productionPipelineBlockedMsg.Length>0)
            Player.inst.keep.SetAdvisorMessage(productionPipelineBlockedMsg);

        b.PauseYield = halted = shouldBeHalted;
    }

    void OnShutdown() {
    }

    public virtual bool ConsumePrereqs() {
        return true;
    }

    void OnYieldResources(Assets.Code.ResourceAmount Yield) {
        if(!ConsumePrereqs())
            return;

        // Walks the first eight resource types and adds each positive amount to the single stack,
        // clamped to the space left. With capacity 10, count 8 and a yield of 5, only 2 are added
        // and shown.
        for (int i = 0; i < 8; i++) {
            var type = (FreeResourceType)i;
            int count = Yield.Get(type);
            if (count > 0 && resourceStack.Count() < resourceStack.MaxCapacity()) {
                count = Math.Min(count, resourceStack.MaxCapacity() - resourceStack.Count());
                ResourceTextStackManager.inst.ShowResourceAmount(this, b.Center(), type, count);
                resourceStack.Add(count);
            }
        }
    }

    void OnDemolished() {
        // Leftover resources move into an auto stack of the same type and amount, placed where the
        // producer's stack stood.
        if (resourceStack.Count() > 0) {
            GameObject autoStack = FreeResourceManager.inst.GetAutoStackFor(resourceStack.StackType, resourceStack.Count());
            autoStack.transform.position = resourceStack.transform.position;
        }
    }
}
