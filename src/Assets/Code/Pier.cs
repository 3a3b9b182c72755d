/*
 * Changes the cell under the pier while it stands. Once built, the building's cell type is set to
 * None, and wrecking or demolition sets it back to Water. The save data holds no fields, and
 * unpacking re-applies the built state so the cell change survives loading.
 */
using UnityEngine;
using Assets.Code;
using System;

namespace Assets
{
	public class Pier : MonoBehaviour
	{
		private void OnBuilt()
		{
			var building = GetComponent<Building>();
			var cell = building.GetCell();
			cell.Type = ResourceType.None;
		}
		
		private void Remove()
		{
			var building = GetComponent<Building>();
			var cell = building.GetCell();
			cell.Type = ResourceType.Water;
		}
		
		private void OnWrecked()
		{
			Remove();
		}
		
		private void OnDemolished()
		{
			Remove();
		}
		
		[Serializable]
		public class PierSaveData : SaveClass<Pier, PierSaveData> 
		{
			public override PierSaveData Pack (Pier obj)
			{
				return this;
			}
			
			public override Pier Unpack (Pier obj)
			{
				var building = obj.GetComponent<Building>();
				if (building.IsBuilt())
					obj.OnBuilt();
				
				return obj;
			}
		}
	}
}
