using UnityEngine;
using Assets.Code;

namespace Assets.Interface
{
	// A building that takes in and hands out resources it stores.
	public interface IResourceStorage
	{
		void Deposit(ref ResourceAmount resources);
		ResourceAmount SpaceAvailable();
		ResourceAmount MaxStorage();
		ResourceAmount StoredPublicResources();
		bool AcceptsType(FreeResourceType t);
		Vector3 DropOffLocation(FreeResourceType type);
		bool HasResources(ResourceAmount amount);
		void Remove(ResourceAmount amount);
	}
}
