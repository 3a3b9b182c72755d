using UnityEngine;

namespace Assets.Code.Interface
{
	// Something villagers can claim resources from and pick them up at.
	public interface IResourceProvider
	{
		Vector3 Position(FreeResourceType type);
		bool Available(FreeResourceType type);
		bool ProvidesType(FreeResourceType t);
		/// <summary>
		/// Returns how many were claimed; 0 means nothing was granted.
		/// </summary>
		int MakeClaim(FreeResourceType forType, int count, Villager claimer);
		void ReleaseClaim(FreeResourceType forType, Villager claimer);
		FreeResource ProvideResource(FreeResourceType type);
	}
}
