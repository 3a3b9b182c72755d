///
/// This component handles both creation/registration of freeResources,
/// and searching for nearby resources.
///
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class FreeResourceManager : MonoBehaviour
{
	/// <summary>
	/// Set in Start, so it is null until this component's Start has run. Other code reaches the
	/// manager through it.
	/// </summary>
	public static FreeResourceManager inst;

	/// <summary>
	/// Used by FindClosestResourceProviderFor: a provider for which the filter returns false is
	/// skipped.
	/// </summary>
	public delegate bool providerFilter(Assets.Code.Interface.IResourceProvider x);

	[Serializable]
	public struct ResourceToPrefab
	{
		public Assets.FreeResource prefab;
		public FreeResourceType type;
	}

	/// <summary>
	/// One bucket per resource type. A provider that supplies several types sits in every matching
	/// bucket.
	/// </summary>
	private class ResourceListRegistry
	{
		internal FreeResourceType type;
		internal ArrayExt<Assets.Code.Interface.IResourceProvider> resources = new ArrayExt<Assets.Code.Interface.IResourceProvider>(200);
	};

	/// <summary>
	/// Start fills this with eight buckets for types 0 to 7 in order, so data[(int)type] is that
	/// type's bucket. FindClosestResourceProviderFor and GetResourceListFor depend on this order.
	/// </summary>
	ArrayExt<ResourceListRegistry> registry = new ArrayExt<ResourceListRegistry>(8);

	public ResourceToPrefab[] prefabs = new ResourceToPrefab[4];

	[Serializable]
	public struct ResourceToStackPrefab
	{
		public GameObject prefab;
		public FreeResourceType type;
	}

	public ResourceToStackPrefab[] autoStackPrefabs = new ResourceToStackPrefab[4];

	/// <summary>
	/// The first entry with a matching type wins; null means no prefab is configured.
	/// </summary>
	public Assets.FreeResource GetPrefabFor(FreeResourceType t)
	{
		for(int i = 0; i < this.prefabs.Length; ++i)
		{
			if(prefabs[i].type == t)
			{
				return prefabs[i].prefab;
			}
		}

		return null;
	}

	/// <summary>
	/// The count is written onto the prefab's Stack component and the prefab is then instantiated,
	/// so the new object starts with InitCount and maxStackCount both equal to count. Returns null
	/// when no entry matches.
	/// </summary>
	public GameObject GetAutoStackFor(FreeResourceType t, int count)
	{
		for(int i = 0; i < this.autoStackPrefabs.Length; ++i)
		{
			if(autoStackPrefabs[i].type == t)
			{
				Stack stack = autoStackPrefabs [i].prefab.GetComponent<Stack>();
				stack.InitCount = count;
				stack.maxStackCount = count;

				return GameObject.Instantiate(autoStackPrefabs[i].prefab);
			}
		}

		return null;
	}

	// Use this for initialization
	void Start () {
		FreeResourceManager.inst = this;

		for(int i = 0; i < 8; ++i)
		{
			ResourceListRegistry rl = new ResourceListRegistry();
			rl.type = (FreeResourceType)i;
			registry.Add(rl);
		}
	}

	/// <summary>
	/// Auto-managed stacks are collected before the buckets are cleared, then every free resource
	/// is released, and the collected stacks are destroyed last.
	/// </summary>
	public void Reset()
	{
		List<MonoBehaviour> destroyMe = new List<MonoBehaviour>(500);
		for(int i = 0; i < this.registry.Count; ++i)
		{
			var tlist = registry.data[i].resources;
			for(int j = 0; j < tlist.Count; ++j)
			{
				var resource = tlist.data[j];
				MonoBehaviour res = resource as MonoBehaviour;
				// Only providers that carry both components are destroyed; other providers are
				// just dropped from the buckets.
				if(res.GetComponent<Assets.Code.ResourceStackAutoManager>() && res.GetComponent<Assets.Code.ResourceStack>())
				{
					destroyMe.Add(res);
				}
			}
			registry.data[i].resources.Clear();
		}
		
		// The loop ends only once Release takes the item out of freeResources, so each call has to
		// shrink the list.
		while(Assets.FreeResource.freeResources.Count > 0)
		{
			Assets.FreeResource.freeResources.data[0].Release();
		}
		Assets.FreeResource.freeResources.Clear();
		
		for(int i = 0; i < destroyMe.Count(); ++i)
		{
			GameObject.Destroy(destroyMe[i].gameObject);
		}
	}

	/// <summary>
	/// Adds the provider to each bucket whose type it provides. There is no duplicate check, so
	/// adding it twice lists it twice.
	/// </summary>
	public void AddResourceProvider(Assets.Code.Interface.IResourceProvider resource)
	{
		for(int i = 0; i < registry.Count; ++i)
		{
			if(resource.ProvidesType(registry.data[i].type))
			{
				this.registry.data[i].resources.Add(resource);
			}
		}
	}

	/// <summary>
	/// Finds buckets through ProvidesType, so it only removes fully if ProvidesType answers as it
	/// did when the provider was added.
	/// </summary>
	public void RemoveResourceProvider(Assets.Code.Interface.IResourceProvider resource)
	{
		for(int i = 0; i < registry.Count; ++i)
		{
			if(resource.ProvidesType(this.registry.data[i].type))
			{
				this.registry.data[i].resources.Remove(resource);
			}
		}
	}

	/// <summary>
	/// Picks the nearest available provider that passes the filter by squared XZ distance, which
	/// orders the same as true distance. Example: squared distances 4 and 9 give the first. Returns
	/// null when no provider qualifies.
	/// </summary>
	public Assets.Code.Interface.IResourceProvider FindClosestResourceProviderFor(FreeResourceType type, Villager villager, providerFilter filter = null)
	{
		Assets.Code.Interface.IResourceProvider ret = null;
		float distance = float.MaxValue;

		ArrayExt<Assets.Code.Interface.IResourceProvider> resources = this.registry.data[(int)type].resources;
		for(int i = 0, n = resources.Count; i < n; ++i)
		{
			var r = resources.data[i];
			if(r.Available(type) == false)
				{
					continue;
				}

			if(filter != null && !filter(r))
			{
				continue;
			}


			float distTemp = Mathff.DistSqrdXZ(r.Position(type), villager.pos);

			if(distTemp < distance)
			{
				distance = distTemp;
				ret = r;
			}
		}

		return ret;
	}

	public ArrayExt<Assets.Code.Interface.IResourceProvider> GetResourceListFor(FreeResourceType type)
	{
		return registry.data[(int)type].resources;
	}

	/// <summary>
	/// Makes up to two passes. The first skips storages whose free fraction for rtype is above
	/// 0.75, so a storage with 80 of 100 free is skipped. The second pass runs only if the first
	/// found nothing, and drops that test. resourceType decides acceptance and drop-off point,
	/// while rtype and ramount decide the space check.
	/// </summary>
	public Assets.Interface.IResourceStorage FindClosestBuilidngAccepting(FreeResourceType resourceType, FreeResourceType rtype, int ramount, Villager employee, UnityEngine.Vector3 loc)
	{
		var sa = Assets.Code.ResourceAmount.Make (rtype, ramount);

		Assets.Interface.IResourceStorage building = null;
		float bDist = float.MaxValue;

		for(int k = 0; k < 2 && building == null; k++)
		{
			for(int i = 0, n = Player.inst.ResourceStorage.Count; i < n; ++i)
			{
				var resourceStorage = Player.inst.ResourceStorage[i];

				if(!resourceStorage.AcceptsType(resourceType))
					continue;

				if(!(resourceStorage.SpaceAvailable() >= sa))
					continue;

				if(k == 0)
				{
					float quarterMax = (float)resourceStorage.SpaceAvailable().Get(rtype) / (float)resourceStorage.MaxStorage().Get(rtype);
					if(quarterMax > 0.75f)
						continue;
				}

				// Storages whose Building is not yet built are never chosen.
				Building bb = (resourceStorage as MonoBehaviour).GetComponent<Building> ();
				if(!bb.IsBuilt())
					continue;

				float d = Mathff.DistSqrdXZ (loc, resourceStorage.DropOffLocation (resourceType));
				if (d < bDist) {
					bDist = d;
					building = resourceStorage;
				}
			}
		}

		return building;
	}

	/// <summary>
	/// Only buckets for types the provider currently reports are checked.
	/// </summary>
	internal bool Contains(Assets.Code.Interface.IResourceProvider provider)
	{
		for(int i = 0; i < registry.Count; ++i)
		{
			if(provider.ProvidesType(registry.data[i].type))
			{
				if(registry.data[i].resources.Contains(provider))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Saves free resources that have no Holder and auto-managed resource stacks, and recreates
	/// them on load.
	/// </summary>
	[Serializable]
	public class FreeResourceManagerSaveData : SaveClass<FreeResourceManager, FreeResourceManagerSaveData>
	{
		private List<Assets.FreeResource.FreeResourceSaveData> orphanedResources;
		
		private List<Assets.Code.ResourceStack.ResourceStackSaveData> orphanedStacks;

		public FreeResourceManagerSaveData()
		{

		}

		public override FreeResourceManagerSaveData Pack(FreeResourceManager f)
		{
			orphanedResources = new List<Assets.FreeResource.FreeResourceSaveData>();
			for(int i = 0; i < Assets.FreeResource.freeResources.Count; ++i)
			{
				var fr = Assets.FreeResource.freeResources.data[i];
				if(fr != null && fr.Holder == null)
				{
					var saveData = new Assets.FreeResource.FreeResourceSaveData().Pack(fr);
					this.orphanedResources.Add(saveData);
				}
			}

			this.orphanedStacks = new List<Assets.Code.ResourceStack.ResourceStackSaveData>();
			
			for(int i = 0; i < f.registry.Count; ++i)
			{
				var list = f.registry.data[i].resources;
				for(int j = 0; j < list.Count; ++j)
				{
					var resource = list.data[j];
					if((resource as MonoBehaviour).GetComponent<Assets.Code.ResourceStackAutoManager>() != null && (resource as MonoBehaviour).GetComponent<Assets.Code.ResourceStack>() != null)
					{
						var saveData = new Assets.Code.ResourceStack.ResourceStackSaveData().Pack((resource as MonoBehaviour).GetComponent<Assets.Code.ResourceStack>());
						orphanedStacks.Add(saveData);
					}
				}
			}

			return this;
		}

		public override FreeResourceManager Unpack(FreeResourceManager f)
		{	
			// Each saved resource is recreated from its type's prefab at the saved position.
			// Holder is cleared after r.Unpack so it stays unheld.
			foreach(var r in this.orphanedResources)
			{
				var res = f.GetPrefabFor(r.type).Create(r.position);
				r.Unpack(res);
				res.Holder = null;
			}
			
			if(orphanedStacks != null)
			{
				foreach(var r in orphanedStacks)
				{
					if(r.count > 1) // otherwise we get stack count 1 'free resources', which are resources the player can't use, but can see, and don't get scavenge anims for.
					{
						GameObject stack = f.GetAutoStackFor(r.type, r.count);
						stack.transform.position = r.pos;
					}
				}
			}
			
			return f;
		}
	}
}
