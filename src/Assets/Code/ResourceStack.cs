/*
 * Wraps a Stack of item models as a resource provider. Count, capacity, adding and removing all go
 * to GraphicalStack, while a claims list reserves items for villagers before they pick them up.
 * ProvideResource takes one item off the Stack and spawns it as a free resource at the stack's
 * position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Code.Interface;

namespace Assets.Code
{
	// A building's (or a loose) pile of one resource type that villagers claim and take from.
	public class ResourceStack : MonoBehaviour, IResourceProvider
	{
		public FreeResourceType StackType;
		public Stack GraphicalStack;

		/// <summary>
		/// Holds the claimer once per claimed unit, so its length is the number of reserved items
		/// and Count() minus it is what is still free.
		/// </summary>
		List<Villager> claims = new List<Villager>();

		[Serializable]
		public class ResourceStackSaveData
		{
			public FreeResourceType type;
			public int count;
			public SerializableVector3 pos;

			/// <summary>
			/// Fills this record from a live stack and returns itself, so it can be packed and
			/// stored in one expression.
			/// </summary>
			public ResourceStackSaveData Pack(ResourceStack s)
			{
				type = s.StackType;
				count = s.Count();
				pos = s.transform.position;
				return this;
			}
		}

		public int Count()
		{
			return GraphicalStack.Count();
		}

		public int MaxCapacity()
		{
			return GraphicalStack.MaxCapacity();
		}

		public int Add(int num)
		{
			return GraphicalStack.Add(num);
		}

		public int Remove(int num)
		{
			return GraphicalStack.Remove(num);
		}

		public void Clear()
		{
			GraphicalStack.Set(0);
		}

		public ResourceAmount AvailableAmount()
		{
			return ResourceAmount.Make(StackType, Count() - claims.Count);
		}

		public Vector3 Position(FreeResourceType type)
		{
			return transform.position;
		}

		public bool Available(FreeResourceType type)
		{
			return Count() > claims.Count;
		}

		public bool ProvidesType(FreeResourceType t)
		{
			return t == StackType;
		}

		public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
		{
			// Grants no more than the unclaimed items; e.g. 5 items with 3 claimed and a request
			// for 4 grants 2.
			int claimed = Mathf.Min(count, Count() - claims.Count);
			for (int i = 0; i < claimed; i++)
				claims.Add(claimer);
			return claimed;
		}

		public void ReleaseClaim(FreeResourceType forType, Villager claimer)
		{
			// Drops every unit this villager claimed in one go, whatever forType is.
			claims.RemoveAll(v => v == claimer);
		}

		public FreeResource ProvideResource(FreeResourceType type)
		{
			Remove(1);
			return FreeResourceManager.inst.GetPrefabFor(type).Create(Position(type));
		}
	}
}
