/*
 * Removes a rock cell when StartDemo is called. It plays a collapse effect and sound, then after
 * 0.2 seconds removes the building and the stone, drops recovered ore if the cell was stone or
 * iron, and resets the cell to no type. The output UI shows only a title, and job validation
 * clears all jobs when the building needs no workers.
 */
using UnityEngine;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Code.Interface;

public class DestructionCrew : MonoBehaviour, IOutputInfo
{
	public GameObject DropOff;

	Building b;

	int collectedTools;

	[System.Serializable]
	public class DestructionCrewSaveData : SaveClass<DestructionCrew, DestructionCrewSaveData>
	{
		public int toolsCollected;
		public bool demoStarted;

		public override DestructionCrewSaveData Pack(DestructionCrew obj)
		{
			return this;
		}

		public override DestructionCrew Unpack(DestructionCrew obj)
		{
			return obj;
		}
	}

	private void Awake()
	{
		b = GetComponent<Building>();
	}

	public int toolsNeeded = 30;

	public int demoWorkersNeeded = 5;

	public int ToolsNeeded()
	{
		return toolsNeeded;
	}

	public void StartDemo()
	{
		KillStone();
	}

	void KillStone()
	{
		EffectsMan.inst.RemoveStonePoof.CreateAndPlay(transform.position);
		SfxSystem.inst.PlayFromBank("buildingcollapse", b.Center());
		// Invoke finds DelayRemoveBuilding by its name string, so renaming that method breaks this
		// delayed call.
		Invoke("DelayRemoveBuilding", 0.2f);
		
	}

	void DelayRemoveBuilding()
	{
		// instantly remove stone from map
		Cell cell = b.GetCell();

		// Only stone and iron deposits yield ore, 100 stone or 25 iron ore placed at the cell
		// center; unusable stone only logs a message.
		switch (cell.Type)
		{
			case ResourceType.UnusableStone:
				KingdomLog.TryLog("userdemoed", "Sire, we've just reclaimed some space by destroying some unusable stone.", KingdomLog.LogStatus.Neutral, target: cell.Center);
				break;
			case ResourceType.Stone:
				KingdomLog.TryLog("userdemoed", "Sire, we've forever removed a source of stone but managed to extract 100 <sprite name=icon_stone>.", KingdomLog.LogStatus.Neutral, target: cell.Center);
				GameObject stoneStack = FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Stone, 100);
				stoneStack.transform.position = cell.Center;
				break;
			case ResourceType.IronDeposit:
				KingdomLog.TryLog("userdemoed", "Sire, we've forever removed a source of iron but managed to extract 25 <sprite name=icon_iron>.", KingdomLog.LogStatus.Neutral, target: cell.Center);
				GameObject ironStack = FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.IronOre, 25);
				ironStack.transform.position = cell.Center;
				break;
		}
		World.inst.VanishBuilding(b);
		World.inst.RemoveStone(cell);

		// The cleared type is then recorded through StorePostGenerationType.
		cell.Type = ResourceType.None;
		cell.StorePostGenerationType();

		// go back to the default UI state, because our building no longer exists
		GameUI.inst.SelectCell(null);
		GameUI.inst.UpdateVisibilityForSelectedCellUI();
	}

	private void Update()
	{
	}

	public string GetTitle()
	{
		return "Rock Removal";
	}

	public string GetNum()
	{
		return string.Empty;
	}

	public string GetExplanation(Assets.OutputTileUI tileOutput)
	{
		return string.Empty;
	}

	public string GetUnit()
	{
		return string.Empty;
	}

	public string GetError()
	{
		return null;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	public void OnValidateJobs(Building building)
	{
		// my jobs should be cleared if no workers are needed

		if (building.WorkersForFullYield == 0)
		{
			// Each job is removed from JobSystem before the list is cleared, so none stay
			// registered there.
			for (int i = 0; i < b.jobs.Count; i++)
			{
				JobSystem.inst.RemoveJob(b.jobs[i]);
			}
			b.jobs.Clear();
		}
	}
}
