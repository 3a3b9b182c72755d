/*
 * Stores loose resources in physical stacks, one per child of StackPositions, and each stack holds
 * a single resource type at a time. Deposit and Collect move amounts into and out of matching or
 * empty stacks, then call CalcSpaceRemaining. That method rebuilds the stored, available and max
 * totals that the storage queries read. Villagers reserve units with MakeClaim before taking them
 * through ProvideResource, and claims are subtracted from stored counts when answering
 * availability. Reported space and capacity go through a per-type filter, and the save data keeps
 * each stack's type and count plus that filter.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assets.Interface;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Code.Interface;

public class Stockpile : MonoBehaviour, IResourceStorage, IResourceProvider, IResourceFilterable
{

    /// <summary>
    /// The six types this pile accepts and provides. AcceptsType and ProvidesType both scan this
    /// list.
    /// </summary>
    private static FreeResourceType[] acceptedResourceTypes = new FreeResourceType[] { FreeResourceType.Stone, FreeResourceType.Tree, FreeResourceType.Charcoal, FreeResourceType.IronOre, FreeResourceType.Tools, FreeResourceType.Armament };

    public FreeResourceType[] AcceptedResourceTypes
    {
        get
        {
            return acceptedResourceTypes;
        }
    }

    [Serializable]
    public class StockpileSaveData : SaveClass<Stockpile, StockpileSaveData>
    {
        [Serializable]
        struct stockPileStack
        {
            public FreeResourceType type;
            public int amount;
        }

        /// <summary>
        /// Optional so saves without a filter still load. SetCountryRegionDefault fills it with 1
        /// for each accepted type before fields are read.
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        public ResourceAmount filter;

        stockPileStack[] stacks;

        public override StockpileSaveData Pack(Stockpile s)
        {
            stacks = new stockPileStack[s.stackDatas.Length];

            for (int i = 0; i < stacks.Length; i++)
            {
                int amount = 0;
                FreeResourceType type = FreeResourceType.None;
                // A type is recorded only if the stack exists and is in use, and its slot list is
                // long enough to index by that type.
                if(s.stackDatas[i] != null && s.stackDatas[i].stack != null && s.stackDatas[i].Type != FreeResourceType.None && s.stackDatas[i].stack.Count > (int)s.stackDatas[i].Type)
                {
                    type = s.stackDatas[i].Type;
                    if(s.stackDatas[i].stack[(int)type] != null)
                    {
                        amount = s.stackDatas[i].stack[(int)type].Count();
                    }
                    else
                    {
                        amount = 0;
                    }
                }
                stacks[i] = new stockPileStack() {type = type, amount = amount };
            }

            filter = s.filter;

            return this;
        }

        public override Stockpile Unpack(Stockpile s)
        {
            // Empties every stack first, so loading over an existing pile does not add to old
            // contents.
            s.ResetStacks();

            // Stops at the shorter of the saved and current stack counts, so extra saved stacks
            // are dropped.
            for (int i = 0; i < stacks.Length && i < s.stackDatas.Length; i++)
            {
                if(stacks[i].amount > 0)
                {
                    s.stackDatas[i].stack[(int)stacks[i].type].Add(stacks[i].amount);
                    s.stackDatas[i].Type = stacks[i].type;
                }
            }

            // Totals are rebuilt from the refilled stacks rather than saved.
            s.CalcSpaceRemaining();
            
            s.filter = filter;

            return s;
        }

        [OnDeserializing]
        void SetCountryRegionDefault(StreamingContext sc)
        {
            filter = new ResourceAmount();
            filter.Add(FreeResourceType.Tree, 1);
            filter.Add(FreeResourceType.Stone, 1);
            filter.Add(FreeResourceType.Charcoal, 1);
            filter.Add(FreeResourceType.IronOre, 1);
            filter.Add(FreeResourceType.Tools, 1);
            filter.Add(FreeResourceType.Armament, 1);
        }
    }

    public Transform StackPositions;
    /// <summary>
    /// Indexed by FreeResourceType as an int. A null entry means that type has no visual stack.
    /// </summary>
    public Stack[] stackPrefabs = new Stack[8];

    /// <summary>
    /// One entry per stack position. Each entry holds 8 type slots and the Type currently occupying
    /// it, where None means empty.
    /// </summary>
    StockpileStackData[] stackDatas;

    /// <summary>
    /// Per-type totals, recomputed by CalcSpaceRemaining after every change.
    /// </summary>
    ResourceAmount stored = new ResourceAmount();
    ResourceAmount available = new ResourceAmount();
    ResourceAmount max = new ResourceAmount();
    /// <summary>
    /// Per-type factor applied to reported space and capacity. OnInit sets each accepted type to 1.
    /// </summary>
    ResourceAmount filter;

    /// <summary>
    /// One list per type index, with one entry per claimed unit, so a villager claiming 3 units
    /// appears 3 times.
    /// </summary>
    List<Villager>[] peopleClaiming = new List<Villager>[8];

    public bool AcceptsType(FreeResourceType t)
    {
        for (int i = 0; i < acceptedResourceTypes.Length; i++)
        {
            if(acceptedResourceTypes[i] == t)
            {
                return true;
            }
        }
        return false;
    }

	void OnAddJobs(Building b)
	{
		// Adds gatherer jobs until the job count reaches WorkersForFullYield. Jobs already present
		// count toward it.
		while(b.WorkersForFullYield > b.jobs.Count)
		{
			FreeResourceGathererJob jobby = new FreeResourceGathererJob(b, false);
			JobSystem.inst.AddNewJob(jobby);
			b.jobs.Add(jobby);
		}
	}

    void ResetStacks()
    {
        for (int s = 0; s < stackDatas.Length; s++)
        {
            for (int i = 0; i < 8; i++)
            {
                if(stackDatas[s].stack[i] != null)
                {
                    stackDatas[s].stack[i].Remove(stackDatas[s].stack[i].Count());
                }

                // Marks the stack empty so any type may use it next.
                stackDatas[s].Type = FreeResourceType.None;
                
            }
        }
    }

	void OnInit()
	{
	    for(int i = 0; i < peopleClaiming.Length; i++)
        {
            peopleClaiming[i] = new List<Villager>();
        }

		// The array size comes from the child count, and the foreach below fills it in child
		// order.
		stackDatas = new StockpileStackData[StackPositions.childCount];

		int count = 0;
		foreach(Transform stackNode in StackPositions)
		{
			StockpileStackData stack = new StockpileStackData();

			for (int i = 0; i < 8; i++)
			{
                if(stackPrefabs[i])
				{
				    // Each stack position gets its own instance of each available prefab, placed
				    // at the node's origin.
				    Stack pile = Instantiate(stackPrefabs[i], Vector3.zero, Quaternion.identity, stackNode);
				    pile.transform.localPosition = Vector3.zero;
				    stack.stack.Add(pile);
                }
                else
                {
                    stack.stack.Add(null);
                }

				stack.Type = FreeResourceType.None;

			}
			stackDatas[count++] = stack;
		}

		stored = new ResourceAmount();
		ResetStacks();

        CalcSpaceRemaining();

        filter = new ResourceAmount();
        filter.Add(FreeResourceType.Tree,  1);
        filter.Add(FreeResourceType.Stone, 1);
        filter.Add(FreeResourceType.Charcoal, 1);
        filter.Add(FreeResourceType.IronOre, 1);
        filter.Add(FreeResourceType.Tools,   1);
        filter.Add(FreeResourceType.Armament,   1);
	}
	
	void OnDemolished()
	{
        for (int i = 0; i < stackDatas.Length; i++)
        {
			FreeResourceType type = stackDatas[i].Type;

			if(type != FreeResourceType.None)
			{
				int count = stackDatas[i].stack[(int)type].Count();
				if(count > 0 )
				{
					// Each occupied stack drops its contents as a loose stack at its own position.
					FreeResourceManager.inst.GetAutoStackFor(type, count).transform.position = stackDatas[i].stack[(int)type].transform.position.xz();
				}
			}
        }
	}

    /// <summary>
    /// resources is passed by ref. Whatever fits is subtracted, so the caller sees the leftover.
    /// </summary>
    public void Deposit(ref ResourceAmount resources)
	{
        for (int r = 0; r < 8; r++)
        {
            FreeResourceType curType = (FreeResourceType)r;
            for (int i = 0; i < stackDatas.Length && resources.Get(curType) > 0; i++)
            {
                StockpileStackData stack = stackDatas[i];
                // Any stack that already holds this type, or is empty, is filled in index order.
                // The loop stops once nothing of the type is left.
                if (stack.Type == curType || stack.Type == FreeResourceType.None)
                {
                    stack.Type = curType;
                    if (stack.stack[(int)curType] != null)
                    {
                        // Add returns how many units fit, which may be fewer than asked when the
                        // stack reaches capacity.
                        int numAdded = stack.stack[(int)curType].Add(resources.Get(curType));
                        stored.Add(curType, numAdded);
                        resources.Add(curType, -numAdded);
                    }
                }
            }
        }

        // stored is rebuilt here, so the running stored.Add above is replaced by totals read from
        // the stacks.
        CalcSpaceRemaining();
    }

    void Collect(ResourceAmount resources)
    {
        for (int r = 0; r < 8; r++)
        {
            FreeResourceType curType = (FreeResourceType)r;
            for (int i = 0; i < stackDatas.Length && resources.Get(curType) > 0; i++)
            {
                StockpileStackData stack = stackDatas[i];
                if (stack.Type == curType)
                {
                    // Remove returns the number actually taken. A stack emptied this way is freed
                    // for any type.
                    int numRemoved = stack.stack[(int)curType].Remove(resources.Get(curType));
                    if(stack.stack[(int)curType].Count() == 0)
                    {
                        stack.Type = FreeResourceType.None;
                    }
                    stored.Add(curType, -numRemoved);
                    resources.Add(curType, -numRemoved);
                }
            }
        }

        CalcSpaceRemaining();
    }

    /// <summary>
    /// Each stack of a type, plus each empty stack, counts toward that type's room and capacity.
    /// Example: if each stack's slot holds 10 and one of four stacks has 3 stone, stone available =
    /// 7 + 30 = 37 and tree available = 30.
    /// </summary>
    public void CalcSpaceRemaining()
    {
        for (int r = 0; r < 8; r++)
        {
            FreeResourceType curType = (FreeResourceType)r;
            available.Set(curType, 0);
            stored.Set(curType, 0);
            max.Set(curType, 0);
			for (int i = 0; i < stackDatas.Length; i++)
			{
				if(stackDatas[i].Type == curType || stackDatas[i].Type == FreeResourceType.None)
				{
					Stack stack = stackDatas[i].stack[(int)curType];

					if(stack)
					{
						available.Add(curType, stack.MaxCapacity() - stack.Count());
						stored.Add(curType, stack.Count());
						max.Add(curType, stack.MaxCapacity());
					}
				}
			}
        }
	}

    public ResourceAmount SpaceAvailable()
	{
        // Available space is combined with the filter through ResourceAmount's * operator, and
        // MaxStorage does the same with max.
        return available * filter;
	}

    ResourceAmount IResourceStorage.MaxStorage()
    {
        return max * filter;
    }

    ResourceAmount IResourceStorage.StoredPublicResources()
    {
        return stored;
    }

    public Vector3 DropOffLocation(FreeResourceType type)
    {
        return GetComponent<Building>().Center();
    }

    public Vector3 Position(FreeResourceType t)
    {
        return GetComponent<Building>().Center();
    }

    void IResourceStorage.Remove(ResourceAmount amount)
    {
        Collect(amount);
    }

    bool IResourceStorage.HasResources(ResourceAmount amount)
    {
        for (int i = 0; i < 8; i++)
        {
            FreeResourceType curType = (FreeResourceType)i;
            
            // A type fails if its stored count minus outstanding claims is below the requested
            // amount. All 8 type indexes are checked.
            if(stored.Get(curType) - peopleClaiming[i].Count < amount.Get(curType))
            {
                return false;
            }
        }
        return true;
    }

    public bool Available(FreeResourceType type)
    {
        // True only if at least one unit is still unclaimed.
        return stored.Get(type) > peopleClaiming[(int)type].Count;
    }

    public Assets.FreeResource ProvideResource(FreeResourceType type)
    {
        // Takes one unit out of the stacks, then spawns it at the building center.
        Collect(ResourceAmount.Make(type, 1));

        return FreeResourceManager.inst.GetPrefabFor(type).Create(Position(type));
    }

    public bool ProvidesType(FreeResourceType t)
    {
        for (int i = 0; i < acceptedResourceTypes.Length; i++)
        {
            if(acceptedResourceTypes[i] == t)
            {
                return true;
            }
        }
        return false;
    }

    public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
    {
        // Example: 5 stored, 3 already claimed and a request for 4 leaves 2 available, so 2 are
        // claimed and returned.
        int resAvailable = stored.Get(forType) - peopleClaiming[(int)forType].Count;
        int numClaimed = Mathf.Min(resAvailable, count);

        for (int i = 0; i < numClaimed; i++)
        {
            peopleClaiming[(int)forType].Add(claimer);
        }

        return numClaimed;
    }

    public void ReleaseClaim(FreeResourceType forType, Villager claimer)
    {
        for (int j = 0; j < peopleClaiming[(int)forType].Count; j++)
        {
            if (peopleClaiming[(int)forType][j] == claimer)
            {
                peopleClaiming[(int)forType].RemoveAt(j);
                // Stepping back makes the element shifted into j get checked too, so every claim
                // by this villager is released.
                j--;
            }

        }
    }

    /// <summary>
    /// Exposes the filter for outside changes. SpaceAvailable and MaxStorage read it on each call.
    /// </summary>
    public ResourceAmount ResourceFilter
    {
        get
        {
            return filter;
        }
        set
        {
            filter = value;
        }
    }
}
