/*
 * Runs the town simulation for a single player: it keeps the villagers, buildings, resources and
 * happiness state, and advances them every frame from Update. Buildings enter through AddBuilding,
 * which feeds the building list, the storage and wage-payer lists and a lookup registry keyed by
 * name hash. CountResources rebuilds the resource totals each frame before food, happiness, fires,
 * arrivals, random events and deaths are processed. Deaths are queued during the worker loop and
 * applied afterwards so the worker array is not changed while it is being walked. PlayerSaveData
 * packs this state into a serializable form and rebuilds it on load, Reset first and buildings
 * placed last in a fixed order.
 */
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Interface;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

public class Player : MonoBehaviour
{
	/// <summary>
	/// Curves exposed for the inspector; nothing in this class reads them.
	/// </summary>
	public AnimationCurve showBounce;
	public AnimationCurve walkBounce;

	public ResourceAmount StartingResources;
	public ResourceAmount Resources;

	public int InitialWorkers = 5;
	/// <summary>
	/// Every homeless villager is also in Workers; this list only marks those without a residence,
	/// and UpdatePersonArrival drains it as homes open.
	/// </summary>
	internal ArrayExt<Villager> Homeless = new ArrayExt<Villager>(30);
	internal ArrayExt<Villager> Workers = new ArrayExt<Villager>(500);

	public List<IResidence> Residentials = new List<IResidence>();

	internal List<Building> Buildings = new List<Building>();
	internal List<IResourceStorage> ResourceStorage = new List<IResourceStorage>();
	internal ArrayExt<WagePayer> WagePayers = new ArrayExt<WagePayer>(50);
	//let us quickly look up if a specific building is around
	class BuildingRegistry
	{
		internal int uniqueNameHash;
		internal ArrayExt<Building> buildings = new ArrayExt<Building>(100);
	}
	ArrayExt<BuildingRegistry> buildingRegistry = new ArrayExt<BuildingRegistry>(100);
	/// <summary>
	/// Shared result returned by GetBuildingList when a name has no registry entry; callers should
	/// only read it, because anything added to it would show up for every unknown name.
	/// </summary>
	ArrayExt<Building> emptyBuildingList = new ArrayExt<Building>(1);

	public int CurrYear;

	public float timeScale = 1.0f;

	public string[] dragonThoughts;
	public string[] villagerThoughts;

	/// <summary>
	/// Singleton set in Start; the save code, AddBuilding and the dragon methods all reach the live
	/// player through it.
	/// </summary>
	public static Player inst;

	public float SecondsPerEat = 5;

	public int TownHappiness = 100;
	/// <summary>
	/// Fires every 3 seconds of scaled time; each tick moves TownHappiness one step toward its
	/// target.
	/// </summary>
	Timer HappinessTimer = new Timer(3.0f);

	/// <summary>
	/// Villagers whose army unit died; collected during the worker loop in Update and destroyed
	/// only after it finishes.
	/// </summary>
	List<Villager> DeferredPersonRemoval = new List<Villager>();
	List<Villager> PlagueDeathQueue = new List<Villager>();
	List<Villager> OldAgeDeathQueue = new List<Villager>();

	public ThoughtBubble thoughtPrefab;

	/// <summary>
	/// Compared against Building.categoryHash in CalcMaxResources to find granaries without a
	/// string compare per building.
	/// </summary>
	int granaryHash = "granary".GetHashCode();

	[HideInInspector]
	public GameObject buildingContainer;

	public bool quarriesCanUseTools = true;
	public bool forestersCanUseTools = true;
	public bool minesCanUseTools = true;

	/// <summary>
	/// Interval for random fires; after each firing it is given a new random duration of 20 to 39
	/// seconds.
	/// </summary>
	Timer combustionTimer = new Timer(30.0f);


	internal List<HappinessMod> happinessMods = new List<HappinessMod>();
	string despairString = string.Empty;
	/// <summary>
	/// Seconds of scaled time spent below 35 happiness on Hard; reaching more than 500 ends the
	/// game.
	/// </summary>
	internal float timeAtFailHappiness;
	public DifficultySettings[] difficultySettings = new DifficultySettings[3];

	internal Keep keep;
	internal int MaxFoodStorage;
	internal int MaxGoldStorage;

	int PlagueDeaths;
	float PlagueDeathTime;

	Timer personArrivalTimer = new Timer(60.0f);
	Timer randomEventTimer = new Timer(120.0f);
	/// <summary>
	/// Set once the first forced fire has been started, so that fire happens only once per game and
	/// survives save and load.
	/// </summary>
	bool bDidFirstFire = false;

	internal int CurrTargetHappiness;
	internal int HappinessFromMods = 0;
	public int HappinessFromFood = 20;
	internal int houseHappiness = 0;
	internal int PeopleWithoutHopeAccess = 0;
	internal int HappinessFromHope = 0;
	internal int HappinessFromHomeless = 0;
	/// <summary>
	/// Reused buffer for villagers chosen to starve this frame; EatFood clears it after each use.
	/// </summary>
	List<Villager> deathQueue = new List<Villager>(5);
	int StarvationDeaths;
	float StarvationTimer;

	bool disableFood = false;
	/// <summary>
	/// The ration taken from a house store each time a villager eats: one wheat.
	/// </summary>
	ResourceAmount personMeal = ResourceAmount.Make(FreeResourceType.Wheat, 1);
	[Serializable]
	public struct Production
	{
		public float foodFarm;
		public float foodOrchard;
		public float foodBakery;
		/// <summary>
		/// OptionalField lets saves written before this field existed still deserialize; the field
		/// is then left at zero.
		/// </summary>
		[OptionalField(VersionAdded = 2)]
		public float charcoalCharcoalMaker;
	}
	[Serializable]
	public struct Consumption
	{
		public float foodPeople;
		public float foodTaverns;
		public float foodRot;
		[OptionalField(VersionAdded = 2)]
		public float charcoalHomes;
		[OptionalField(VersionAdded = 2)]
		public float charcoalBlacksmiths;
		[OptionalField(VersionAdded = 2)]
		public float charcoalBakers;
	}
	public Production currProduction;
	public Production lastProduction;
	public Consumption currConsumption;
	public Consumption lastConsumption;
	[Serializable]
	public class PlayerSaveData : SaveClass<Player, PlayerSaveData>
	{
		public int bannerIdx;
		public int TownHappiness;
		public int HappinessFromReligion;
		public int HappinessFromFood;
		public int HappinessFromMods;
		ResourceAmount Resources;
		public List<Villager.VillagerSaveData> Workers;
		public List<Guid> HomelessData;

		public bool bDidFirstFire;

		public int TaxRate;

		public Difficulty Difficulty;
		public int CurrYear;
		public List<Building.BuildingSaveData[]> structures;
		public List<Building.BuildingSaveData[]> subStructures;
		public List<HappinessMod> happinessMods;

		/// <summary>
		/// Fields marked with a later VersionAdded may be missing from older saves; the formatter
		/// then leaves them at whatever SetDefaults assigned.
		/// </summary>
		[OptionalField(VersionAdded = 2)]
		public float timeAtFailHappiness;
		[OptionalField(VersionAdded = 3)]
		public bool quarriesCanUseTools = true;
		[OptionalField(VersionAdded = 3)]
		public bool forestersCanUseTool = true;
		[OptionalField(VersionAdded = 3)]
		public bool minesCanUseTools = true;
		[OptionalField(VersionAdded = 4)]
		public Player.Production currProduction;
		[OptionalField(VersionAdded = 4)]
		public Player.Production lastProduction;
		[OptionalField(VersionAdded = 4)]
		public Player.Consumption currConsumption;
		[OptionalField(VersionAdded = 4)]
		public Player.Consumption lastConsumption;

		/// <summary>
		/// Runs before the stream's values are assigned, so the three tool flags are true for saves
		/// that lack them and are overwritten for saves that have them.
		/// </summary>
		[OnDeserializing]
		private void SetDefaults(StreamingContext sc)
		{
			// Set default values
			quarriesCanUseTools = true;
			forestersCanUseTool = true;
			minesCanUseTools = true;
		}

		/// <summary>
		/// Villagers are stored in full while homeless ones are stored only by guid, because Unpack
		/// recreates all workers first and then looks the homeless up among them.
		/// </summary>
		public override PlayerSaveData Pack(Player p)
		{
			bannerIdx = p.bannerIdx;

			Workers = new List<Villager.VillagerSaveData>();
			for (int i = 0; i < p.Workers.Count; i++)
				Workers.Add(new Villager.VillagerSaveData().Pack(p.Workers.data[i]));

			HomelessData = new List<Guid>();
			for (int i = 0; i < p.Homeless.Count; i++)
				HomelessData.Add(p.Homeless.data[i].guid);

			structures = new List<Building.BuildingSaveData[]>();
			subStructures = new List<Building.BuildingSaveData[]>();

			// Walks every grid cell. A cell's building stack is saved only when the bottom
			// building's position coincides with the cell position, so a building spanning several
			// cells is written once, from the cell it is anchored on.
			World.inst.ForEachTile(0, 0, World.inst.GridWidth, World.inst.GridHeight, (x, z, cell) =>
			{
				if (cell.OccupyingStructure.Count > 0)
				{
					if (Vector3.Distance(cell.BottomStructure.transform.position, cell.Position) <= 0.00001)
					{
						// Keeps the whole stack of the anchor cell in bottom-to-top order; Unpack
						// uses each entry's index in this array as its load priority.
						Building.BuildingSaveData[] arr = new Building.BuildingSaveData[cell.OccupyingStructure.Count];
						for (int i = 0; i < cell.OccupyingStructure.Count; i++)
							arr[i] = new Building.BuildingSaveData().Pack(cell.OccupyingStructure[i]);

						structures.Add(arr);
					}
				}

				if (cell.SubStructure.Count > 0)
				{
					// Substructures use the top substructure's position as their anchor test,
					// unlike main structures which use the bottom one.
					if (Vector3.Distance(cell.TopSubStructure.transform.position, cell.Position) <= 0.00001)
					{
						Building.BuildingSaveData[] arr = new Building.BuildingSaveData[cell.SubStructure.Count];
						for (int i = 0; i < cell.SubStructure.Count; i++)
							arr[i] = new Building.BuildingSaveData().Pack(cell.SubStructure[i]);

						subStructures.Add(arr);
					}
				}
			});

			TownHappiness = p.TownHappiness;
			// Hope happiness is stored under the older name HappinessFromReligion and mapped back
			// to HappinessFromHope in Unpack.
			HappinessFromReligion = p.HappinessFromHope;
			HappinessFromMods = p.HappinessFromMods;
			HappinessFromFood = p.HappinessFromFood;
			Resources = p.Resources;

			bDidFirstFire = p.bDidFirstFire;
			TaxRate = p.taxRate;
			Difficulty = p.difficulty;
			CurrYear = p.CurrYear;
			timeAtFailHappiness = p.timeAtFailHappiness;
			happinessMods = p.happinessMods;
			quarriesCanUseTools = p.quarriesCanUseTools;
			forestersCanUseTool = p.forestersCanUseTools;
			minesCanUseTools = p.minesCanUseTools;
			currConsumption = p.currConsumption;
			lastConsumption = p.lastConsumption;
			currProduction = p.currProduction;
			lastProduction = p.lastProduction;

			return this;
		}

		/// <summary>
		/// Instantiates the prefab named in the save, initialises it, parents it under the building
		/// container, restores its stage-one data and registers it through AddBuilding. Returns
		/// null and logs an error when no placeable has that unique name, and callers then skip the
		/// entry.
		/// </summary>
		public Building ProcessBuilding(Building.BuildingSaveData structureData)
		{
			Building structurePrefab = GameState.inst.GetPlaceableByUniqueName(structureData.uniqueName);

			if (structurePrefab)
			{
				Building newBuilding = UnityEngine.Object.Instantiate(structurePrefab);
				newBuilding.Init();
				newBuilding.transform.parent = Player.inst.buildingContainer.transform;
				structureData.Unpack(newBuilding);

				Player.inst.AddBuilding(newBuilding);

				// A keep found while loading becomes Player.inst.keep, which Update needs before
				// any simulation step runs.
				if (newBuilding.GetComponent<Keep>() != null)
					Player.inst.keep = newBuilding.GetComponent<Keep>();

				return newBuilding;
			}
			else
			{
				Debug.LogError(structureData.uniqueName + " failed to load correctly");
				return null;
			}
		}

		/// <summary>
		/// Pairs a loaded building with its save data and a sort key so placement can happen after
		/// every building exists.
		/// </summary>
		class BuildingLoadHelper
		{
			public Building building;
			public Building.BuildingSaveData buildingSaveData;
			public int priority;

			public BuildingLoadHelper(Building b, Building.BuildingSaveData d, int loadPriority)
			{
				building = b;
				buildingSaveData = d;
				priority = loadPriority;
			}
		}

		/// <summary>
		/// Reset runs first so nothing from the previous game stays in the lists, the registry or
		/// the building container. Scalar state is then copied back, villagers are rebuilt,
		/// homeless are matched by guid, buildings are instantiated, placed in priority order and
		/// given their stage-two data, and finally path costs and storage caps are recomputed.
		/// </summary>
		public override Player Unpack(Player p)
		{
			p.Reset();

			p.bannerIdx = bannerIdx;
			p.TownHappiness = TownHappiness;
			p.HappinessFromHope = HappinessFromReligion;
			p.HappinessFromMods = HappinessFromMods;
			p.HappinessFromFood = HappinessFromFood;
			p.Resources = Resources;
			p.bDidFirstFire = bDidFirstFire;
			p.taxRate = TaxRate;
			p.difficulty = Difficulty;
			p.CurrYear = CurrYear;
			p.timeAtFailHappiness = timeAtFailHappiness;
			p.quarriesCanUseTools = quarriesCanUseTools;
			p.forestersCanUseTools = forestersCanUseTool;
			p.minesCanUseTools = minesCanUseTools;
			p.currConsumption = currConsumption;
			p.lastConsumption = lastConsumption;
			p.currProduction = currProduction;
			p.lastProduction = lastProduction;

			// Called after the tool flags are assigned so the UI toggles reflect the loaded
			// values.
			ToolInfo.inst.SetTogglesFromPlayerData();

			p.happinessMods = happinessMods;
			// Older saves may have stored no modifier list; an empty list keeps the loops over
			// happinessMods working.
			if (p.happinessMods == null)
				p.happinessMods = new List<HappinessMod>();

			p.Workers.Clear();
			p.Homeless.Clear();
			for (int i = 0; i < Workers.Count; i++)
			{
				Villager villager = World.inst.personModel.Create(Workers[i].pos);
				Workers[i].Unpack(villager);
				p.Workers.Add(villager);
			}

			// A guid that matches no recreated worker is silently dropped.
			for (int i = 0; i < HomelessData.Count; i++)
			{
				Villager homeless = p.GetWorker(HomelessData[i]);
				if (homeless)
					p.Homeless.Add(homeless);
			}

			#region Load Buildings
			List<BuildingLoadHelper> structures2Load = new List<BuildingLoadHelper>();

			//process structures
			for (int i = 0; i < structures.Count; i++)
			{
				Building.BuildingSaveData[] arr = structures[i];
				for (int j = 0; j < arr.Length; j++)
				{
					string uniqueName = arr[j].uniqueName;
					Building building = ProcessBuilding(arr[j]);
					if (building != null)
						structures2Load.Add(new BuildingLoadHelper(building, arr[j], j));
				}
			}

			//process substructures
			for (int i = 0; i < subStructures.Count; i++)
			{
				Building.BuildingSaveData[] arr = subStructures[i];
				for (int j = 0; j < arr.Length; j++)
				{
					string uniqueName = arr[j].uniqueName;
					Building building = ProcessBuilding(arr[j]);
					if (building != null)
						structures2Load.Add(new BuildingLoadHelper(building, arr[j], j + 1000)); //make sure substructures load after main structures
				}
			}

			// Placement and stage-two unpacking are deferred to this ordered pass, so a building
			// is placed only after everything below it in the sort order is already placed.
			var sorted = from structure in structures2Load
						 orderby structure.priority ascending
						 select structure;
			foreach (var structure in sorted)
			{
				World.inst.PlaceFromLoad(structure.building);
				structure.buildingSaveData.UnpackStage2(structure.building);
			}

			// Road rotation depends on neighbouring roads, so it is updated only after every
			// building is placed.
			foreach (BuildingLoadHelper s in structures2Load)
			{
				if (s.building.CategoryName == "path")
				{
					s.building.GetComponent<Road>().UpdateRotation();
				}
			}

			// Tells every object under the building container that the keep exists, in the same
			// way a newly built keep would be announced; receivers are optional.
			if (Player.inst.keep != null)
				p.buildingContainer.BroadcastMessage("OnAnyBuildingAdded", Player.inst.keep.GetComponent<Building>(), SendMessageOptions.DontRequireReceiver);

			#endregion

			World.inst.SetupInitialPathCosts();

			// Storage caps depend on which granaries and throne rooms exist, so they are
			// recomputed only after all buildings are registered.
			Player.inst.CalcMaxResources();

			return p;
		}
	}

	/// <summary>
	/// Looks the name up by its string hash and returns the live list of buildings with that name,
	/// or the shared empty list when none was ever registered.
	/// </summary>
	internal ArrayExt<Building> GetBuildingList(string uniqueName)
	{
		int hash = uniqueName.GetHashCode();
		for (int i = 0, imax = buildingRegistry.Count; i < imax; i++)
		{
			if (hash == buildingRegistry.data[i].uniqueNameHash)
			{
				return buildingRegistry.data[i].buildings;
			}
		}
		return emptyBuildingList;
	}

	/// <summary>
	/// Empties each registry entry's list before dropping the entries.
	/// </summary>
	internal void ClearRegistry()
	{
		for (int i = 0, imax = buildingRegistry.Count; i < imax; i++)
		{
			buildingRegistry.data[i].buildings.Clear();
		}
		buildingRegistry.Clear();
	}

	/// <summary>
	/// Adds the building to the entry for its name hash, creating the entry on first use; entries
	/// are never removed, only emptied.
	/// </summary>
	internal void AddToRegistry(Building b)
	{
		BuildingRegistry reg = null;
		int hash = b.uniqueNameHash;

		for (int i = 0, imax = buildingRegistry.Count; i < imax; i++)
		{
			if (hash == buildingRegistry.data[i].uniqueNameHash)
			{
				reg = buildingRegistry.data[i];
				break;
			}
		}

		if (reg == null)
		{
			reg = new BuildingRegistry();
			reg.uniqueNameHash = hash;
			buildingRegistry.Add(reg);
		}
		reg.buildings.Add(b);
	}

	/// <summary>
	/// Removes the building from its hash entry; an emptied entry stays in the registry.
	/// </summary>
	internal void RemoveFromRegistry(Building b)
	{
		int hash = b.uniqueNameHash;
		for (int i = 0, imax = buildingRegistry.Count; i < imax; i++)
		{
			if (hash == buildingRegistry.data[i].uniqueNameHash)
			{
				buildingRegistry.data[i].buildings.Remove(b);
				return;
			}
		}
	}

	/// <summary>
	/// An entry only counts while it still holds a building, because RemoveFromRegistry leaves
	/// empty entries behind.
	/// </summary>
	internal bool DoesAnyBuildingHaveUniqueName(string uniqueName)
	{
		int hash = uniqueName.GetHashCode();
		for (int i = 0, imax = buildingRegistry.Count; i < imax; i++)
		{
			if (hash == buildingRegistry.data[i].uniqueNameHash && buildingRegistry.data[i].buildings.Count > 0)
				return true;
		}
		return false;
	}

	public void AddResidential(IResidence res)
	{
		Residentials.Add(res);
	}

	public void RemoveResidential(IResidence res)
	{
		Residentials.Remove(res);
	}

	/// <summary>
	/// Lines the homeless up along a two-unit segment through the cell centre, skipping the
	/// endpoint fractions 0 and 1. With 3 homeless the divisor is 5, so they are placed at
	/// fractions 0.2, 0.4 and 0.6 of the segment.
	/// </summary>
	public void TeleportHomelessToCell(Cell cell)
	{
		for (int i = 0; i < Homeless.Count + 2; ++i)
		{
			//disallow 0 and length-1
			if (i != 0 && i != Homeless.Count + 1)
			{
				var v = Homeless.data[i - 1];
				v.pos = Vector3.Lerp(cell.Center - new Vector3(1, 0, 0), cell.Center + new Vector3(1, 0, 0), ((float)i / ((float)Homeless.Count + 2)));
			}
		}
	}


	/// <summary>
	/// Compares squared distances on the ground plane only, so height is ignored and no square root
	/// is taken; returns null when there are no workers.
	/// </summary>
	public Villager GetNearestWorker(Vector3 p)
	{
		Villager nearest = null;
		float minDist = float.MaxValue;
		for (int i = 0, imax = Workers.Count; i < imax; i++)
		{
			float dist = Mathff.DistSqrdXZ(p, Workers.data[i].pos);
			if (dist < minDist)
			{
				minDist = dist;
				nearest = Workers.data[i];
			}
		}
		return nearest;
	}

	/// <summary>
	/// A villager counts as available only with no job and no army unit.
	/// </summary>
	public int AvailableWorkers()
	{
		int numAvailable = 0;
		for (int i = 0, imax = Workers.Count; i < imax; i++)
		{
			if (Workers.data[i].job == null && Workers.data[i].ArmyUnit == null)
				numAvailable++;
		}
		return numAvailable;
	}

	public int TotalWorkers()
	{
		int total = Workers.Count;
		for (int i = 0; i < Barracks.barracks.Count; i++)
		{
			total += Barracks.barracks[i].soldiersReady.Count;
		}
		for (int i = 0; i < UnitSystem.inst.ArmyCount(); i++)
		{
			UnitSystem.Army army = UnitSystem.inst.GetAmry(i);
			for (int j = 0; j < army.groups.Count; j++)
			{
				UnitSystem.UnitGroup group = army.groups.data[j];
				for (int k = 0; k < group.units.Count; k++)
				{
					total += group.units.Count;
				}
			}
		}
		return Workers.Count;
	}

	/// <summary>
	/// Can we build a road or house, will anyone respond?
	/// </summary>
	/// <returns></returns>
	public bool AnyPossibleBuilders()
	{
		for (int i = 0, imax = Workers.Count; i < imax; i++)
		{
			if (Workers.data[i].job == null || Workers.data[i].job is BuilderJob)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Unbuilt houses are skipped, so slots only count once construction is done.
	/// </summary>
	public int TotalResidentialSlots()
	{
		int total = 0;
		for (int i = 0; i < Residentials.Count; i++)
		{
			IResidence res = Residentials[i];
			// Only include built houses in total            
			if (((MonoBehaviour)res).GetComponent<Building>().IsBuilt())
				total += res.GetTotalResidentialSlots();
		}
		return total;
	}

	public Villager GetWorker(Guid id)
	{
		for (int i = 0, imax = Workers.Count; i < imax; i++)
		{
			if (Workers.data[i].guid == id)
				return Workers.data[i];
		}
		return null;
	}

	public Building GetBuilding(Guid id)
	{
		// Linear search; returns null when no building has that guid.
		return Buildings.Find(delegate (Building p) { return p.guid == id; });
	}

	void Start()
	{
		inst = this;
	}

	public void Create()
	{
		Reset();
	}

	/// <summary>
	/// The keep's first child must hold transforms named InitialWorker1 up to InitialWorker plus
	/// InitialWorkers, or the Find lookup returns null. Each new villager starts homeless and with
	/// a random hunger between 0 and 1 so that meals are staggered.
	/// </summary>
	public void SetupInitialWorkers(Keep keep)
	{
		for (int i = 0; i < InitialWorkers; i++)
		{
			Villager newPerson = World.inst.personModel.Create(Vector3.zero);
			newPerson.hunger = UnityEngine.Random.value;
			Workers.Add(newPerson);
			Homeless.Add(newPerson);
			newPerson.TeleportTo(keep.transform.GetChild(0).Find("InitialWorker" + (i + 1)).transform.position);
		}
	}

	/// <summary>
	/// Returns the player to an empty town: the registry, building objects, static job lists,
	/// villagers and all building lists are cleared, and resources and happiness go back to their
	/// starting values. Unpack and Create both depend on this to start from a clean state.
	/// </summary>
	public void Reset()
	{
		ClearRegistry();

		if (buildingContainer)
		{
			//replacement of buildingContainer.DestroyChildren();
			var buildings = buildingContainer.transform.GetComponentsInChildren<Building>();
			for (int i = 0; i < buildings.Length; i++)
			{
				Destroy(buildings[i].gameObject);
			}
		}
		FreeResourceGathererJob.Reset();
		BuilderJob.builders.Clear();
		FreeResourceManager.inst.Reset();
		ResourceStackAutoManager.stacks.Clear();

		// The container is replaced with a new empty object rather than reused.
		Destroy(buildingContainer);
		buildingContainer = new GameObject();
		buildingContainer.name = "Buildings";

		for (int i = 0; i < Workers.Count; i++)
		{
			Workers.data[i].Release();
		}
		Workers.Clear();

		for (int i = 0; i < Homeless.Count; i++)
		{
			Homeless.data[i].Release();
		}
		Homeless.Clear();

		Residentials.Clear();
		Buildings.Clear();
		ResourceStorage.Clear();
		WagePayers.Clear();
		JobSystem.inst.ClearAllJobs();
		timeAtFailHappiness = 0;

		MaxFoodStorage = 0;
		MaxGoldStorage = 0;
		PeopleWithoutHopeAccess = 0;

		// ResourceAmount is copied by value here; later changes to Resources do not alter
		// StartingResources.
		Resources = StartingResources;

		bannerIdx = 0;
		TownHappiness = 100;
		HappinessFromHope = 0;
		HappinessFromFood = 50;
		HappinessFromHomeless = 0;
		despairString = string.Empty;

		happinessMods.Clear();

		forestersCanUseTools = true;
		quarriesCanUseTools = true;
		minesCanUseTools = true;

		PlagueDeathQueue.Clear();
		OldAgeDeathQueue.Clear();
	}


	/// <summary>
	/// Rebuilds Resources from scratch every frame by summing house and storage stocks, cart loads,
	/// builders' loads, loose resources without a holder and resource stacks. Gold is not
	/// recounted: its previous value is kept and capped at MaxGoldStorage.
	/// </summary>
	void CountResources()
	{
		int goldSaved = Resources.Get(FreeResourceType.Gold);
		Resources = new ResourceAmount();
		for (int i = 0; i < ResourceStorage.Count; ++i)
		{
			IResourceStorage store = ResourceStorage[i];
			Resources.Add(store.StoredPublicResources());
		}

		// Count transporter carts storage
		List<FreeResourceGathererJob> transporters = FreeResourceGathererJob.transporters;
		for (int i = 0; i < transporters.Count; ++i)
		{
			// Carts that consume on pickup have not yet removed their claimed goods from a store,
			// so the claim is subtracted to avoid counting the same goods as available.
			if (!transporters[i].ConsumeOnPickup)
				Resources.Add(transporters[i].employee.GetCarriedResourceAmount());
			else
				Resources.Add(transporters[i].ClaimedType, -transporters[i].Claimed);
		}
		// Count temporary gatherers
		List<Villager> builders = BuilderJob.builders;
		for (int i = 0; i < builders.Count; ++i)
		{
			Resources.Add(builders[i].GetCarriedResourceAmount());
		}


		ArrayExt<FreeResource> freeResources = FreeResource.freeResources;
		for (int i = 0, imax = freeResources.Count; i < imax; i++)
		{
			if (freeResources.data[i].Holder == null)
				Resources.Add(freeResources.data[i].currAmount);
		}

		// Count resource stacks
		List<ResourceStack> stacks = ResourceStackAutoManager.stacks;
		for (int i = 0; i < stacks.Count; ++i)
		{
			Resources.Add(stacks[i].StackType, stacks[i].Count());
		}

		int robber = 0;

		int throneroomHash = ("throneroom").GetHashCode();
		for (int i = 0, imax = Buildings.Count; i < imax; i++)
		{
			// For a building under construction, the full cost is reserved and what has already
			// been delivered is added back, so only the still-missing part is treated as spent.
			if (!Buildings[i].IsBuilt())
			{
				// Buildable buildings which have cost that should be subtracted back
				// off to total

				Resources -= Buildings[i].Cost;
				Resources += Buildings[i].CollectedForBuild;
			}
		}

		// A building held on the cursor also reserves its cost, so the totals shown already
		// reflect what placing it would spend.
		if (GameUI.inst.CursorObj != null) // We are holding a building (to build)
		{
			Resources -= GameUI.inst.CursorObj.Cost;
		}

		// Example: with 1500 gold saved from the last frame and one throne room, gold is set to
		// 1000.
		Resources.Set(FreeResourceType.Gold, Math.Min(goldSaved, MaxGoldStorage));
	}

	void Update()
	{
		// Scaled frame time used by most of the simulation; timeScale scales the game speed.
		float dt = Time.deltaTime * timeScale;

		Tickable.TickAll(dt);
		ThoughtBubble.TickThoughts(dt);

		//dev overrides
		if (Application.isEditor && GameState.inst.AlphaNumericHotkeysEnabled)
		{
			if (Input.GetKeyDown(KeyCode.P))
			{
				int numHoused = 0;
				int numToTry = 10;
				bool housingShortage = false;
				TrySettlePeople(numToTry, ref numHoused, ref housingShortage);
			}
		}

		// On Hard the fail timer climbs while happiness is below 35 and falls at twice that rate
		// otherwise, floored at zero. Warnings fire on the frame the timer crosses 10, 300 and
		// 400, and crossing 500 sends the game to the failure screen and pauses it. Example: 120
		// seconds below 35 followed by 30 happier seconds leaves the timer at 60.
		if (difficulty == Difficulty.Hard)
			if (timeAtFailHappiness <= 500)
			{
				if (TownHappiness < 35)
				{
					if (timeAtFailHappiness <= 10 && timeAtFailHappiness + dt > 10)
						KingdomLog.TryLog("failwarning", "Our peasants are deeply unhappy. They will riot soon if we can't improve conditions!", KingdomLog.LogStatus.Warning, 20.0f);
					if (timeAtFailHappiness <= 300 && timeAtFailHappiness + dt > 300)
						KingdomLog.TryLog("failwarning", "The peasants grow more angry, there is talk of having you overthrown.", KingdomLog.LogStatus.Warning, 20.0f);
					if (timeAtFailHappiness <= 400 && timeAtFailHappiness + dt > 400)
						KingdomLog.TryLog("failwarning", "Our peasants are on the verge of rioting, soon you could be overthrown!", KingdomLog.LogStatus.Warning, 20.0f);

					timeAtFailHappiness += dt;
				}
				else
					timeAtFailHappiness -= dt * 2;

				if (timeAtFailHappiness < 0)
					timeAtFailHappiness = 0;

				if (timeAtFailHappiness > 500)
				{
					GameState.inst.SetNewMode(GameState.inst.mainMenuMode);
					GameState.inst.mainMenuMode.TransitionTo(MainMenuMode.State.Failure);
					SpeedControlUI.inst.SetSpeed(0, true);
				}
			}

		// Counted before the food and happiness steps so they read this frame's totals.
		CountResources();

		// When no keep is set, the buildings are scanned for one named keep; without a keep none
		// of the simulation below runs.
		if (!keep)//temporary but required for testing
			for (int i = 0; i < Buildings.Count; i++)
			{
				if (Buildings[i].UniqueName == "keep")
					keep = Buildings[i].GetComponent<Keep>();
			}

		if (keep)
		{
			EatFood(dt);
			UpdateHappiness();
			UpdateSpontaneousCombustion();
			UpdatePersonArrival();
			UpdateRandomEvents();
			UpdateTaxes();

			DeferredPersonRemoval.Clear();
			// Villagers serving in an army are skipped until their unit is released. A released
			// unit with no life left marks the villager for removal; otherwise the villager is
			// reactivated at the unit's position and resumes normal updates.
			for (int i = 0, imax = Workers.Count; i < imax; i++)
			{
				Villager p = Workers.data[i];
				if (p.ArmyUnit != null)
				{
					if (!p.ArmyUnit.inUse)
					{
						if (p.ArmyUnit.life <= 0)
						{
							p.ArmyUnit = null;
							DeferredPersonRemoval.Add(p);
							continue;
						}

						p.gameObject.SetActive(true);
						p.TeleportTo(p.ArmyUnit.pos);
						p.UpdatePlacement();
						p.ArmyUnit = null;
					}
					else
					{
						continue;
					}
				}

				p.UpdateMind(dt);
				// Remove worker
				if (p.life <= 0)
				{
					OldAgeDeathQueue.Add(p);
				}
				else if (p.sick)
				{
					p.sickTime += dt;
					// Sick villagers die after 40 seconds plus a small offset by index, so
					// simultaneous infections do not all die on one frame; the worker at index 100
					// dies after 42 seconds.
					if (p.sickTime > 40 + i / 50f)
					{
						PlagueDeathQueue.Add(p);
					}
				}
			}

			// Deaths are applied only after the worker loop so Workers is not shrunk while it is
			// being walked. Each dead villager is also taken out of DeferredPersonRemoval so it is
			// not destroyed a second time below.
			for (int i = 0; i < PlagueDeathQueue.Count; i++)
			{
				DestroyPerson(PlagueDeathQueue[i]);
				PlagueDeaths++;
				PlagueDeathTime = 0f;
				DeferredPersonRemoval.Remove(PlagueDeathQueue[i]);
			}
			PlagueDeathQueue.Clear();

			// Plague deaths are reported together: the log and happiness penalty come once three
			// seconds pass with no new death, at minus 2 per death, floored at minus 50. Ten
			// deaths give a penalty of 20 lasting 60 seconds.
			if (PlagueDeaths > 0)
			{
				PlagueDeathTime += dt;
				if (PlagueDeathTime > 3)
				{
					KingdomLog.TryLog("plaguedeath", PlagueDeaths + " peasants have died of plague.", KingdomLog.LogStatus.Warning, 20.0f);
					AddHappinessMod("plaguedeaths", 60, Mathf.Clamp(-2 * PlagueDeaths, -50, 0), " sadness from recent plague deaths.");
					PlagueDeaths = 0;
					PlagueDeathTime = 0f;
				}
			}

			for (int i = 0; i < OldAgeDeathQueue.Count; i++)
			{
				DestroyPerson(OldAgeDeathQueue[i]);
				KingdomLog.TryLog("oldagedeath", OldAgeDeathQueue[i].name + " has died of old age.", KingdomLog.LogStatus.Neutral, 1.0f);
				DeferredPersonRemoval.Remove(OldAgeDeathQueue[i]);
			}
			OldAgeDeathQueue.Clear();

			for (int i = 0; i < DeferredPersonRemoval.Count; i++)
			{
				DestroyPerson(DeferredPersonRemoval[i]);
			}
			DeferredPersonRemoval.Clear();

			// Rebuilt after all removals so the villager grid matches the final worker list for
			// this frame.
			World.inst.RebuildVillagerGrid();
		}
	}

	/// <summary>
	/// Without a throne room the tax rate is forced to zero; with one it is left as set.
	/// </summary>
	void UpdateTaxes()
	{

		//no taxes possible
		if (DoesAnyBuildingHaveUniqueName("throneroom"))
		{
		}
		else
			taxRate = 0;
		return;
	}

	internal float GetTaxesPerYear()
	{
		return 0;
	}

	/// <summary>
	/// Food capacity is a base of 50 plus the storage of each finished granary. Gold capacity is
	/// 1000 per registered throne room, so two give 2000; unlike granaries, throne rooms are
	/// counted here whether or not they are built.
	/// </summary>
	internal void CalcMaxResources()
	{
		MaxFoodStorage = 50;
		for (int i = 0, imax = Buildings.Count; i < imax; i++)
		{
			if (!Buildings[i].IsBuilt())
				continue;

			if (Buildings[i].categoryHash == granaryHash)
				MaxFoodStorage += Buildings[i].GetComponent<Granary>().Storage;
		}


		MaxGoldStorage = 0;
		var throneRooms = GetBuildingList("throneroom");

		for (int i = 0, imax = throneRooms.Count; i < imax; i++)
		{
			MaxGoldStorage += 1000;
		}
	}

	/// <summary>
	/// The first fire is placed at the burnable non-path building closest to where the camera's
	/// forward ray meets the ground plane, so it starts where the player is looking.
	/// </summary>
	void UpdateSpontaneousCombustion()
	{
		// Once you reach more than 25 citizens one will be sacrificed to start the first fire
		if (TotalWorkers() > 25 && !bDidFirstFire)
		{
			Ray r = new Ray(Camera.main.transform.position, Camera.main.transform.forward);
			Plane p = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));

			float distance;
			p.Raycast(r, out distance);

			Cell closestCell = null;
			float closestDist = float.MaxValue;

			Vector3 center = r.GetPoint(distance);

			for (int i = 0; i < Buildings.Count; i++)
			{
				if (Buildings[i].CategoryName == "path")
					continue;
				if (!World.IsBurnable(Buildings[i].uniqueNameHash))
					continue;

				float dist = Vector3.Distance(Buildings[i].cachedPos, center);
				if (dist < closestDist)
				{
					closestDist = dist;
					closestCell = Buildings[i].GetCell();
				}
			}

			if (closestCell != null)
			{
				FireManager.inst.StartFireAt(closestCell, 0, 0, 0, 0);
				KingdomLog.TryLog("FireWarning", "起火了，陛下！一定要建造水井！", KingdomLog.LogStatus.Warning, 20.0f);
				bDidFirstFire = true;
			}
		}

		// Once the village is large enough fires will start randomly
		if (TotalWorkers() > 50 && combustionTimer.Update(Time.deltaTime))
		{
			combustionTimer.Duration = UnityEngine.Random.Range(20, 40);

			float rand = UnityEngine.Random.value;

			// Select a random building
			int buildingIndex = UnityEngine.Mathf.RoundToInt(UnityEngine.Random.Range(0, Buildings.Count));

			// Check that the building can be set alight
			for (int i = 0; (Buildings[buildingIndex].UniqueName == "road" || !World.IsBurnable(Buildings[buildingIndex].uniqueNameHash)) && i < 30; ++i)
			{
				// If not, select another one and check it for a chance of being are lit
				buildingIndex = UnityEngine.Mathf.RoundToInt(UnityEngine.Random.Range(0, Buildings.Count));
			}

			if (Buildings[buildingIndex].UniqueName != "road" && World.IsBurnable(Buildings[buildingIndex].uniqueNameHash))
			{
				Cell cell = Buildings[buildingIndex].GetCell();

				float flammability = Buildings[buildingIndex].fireChance;

				float coveredByWell = 1 - Well.GetProtectionPercentageOfCell(cell);
				flammability = Mathf.Clamp(flammability, 0.05f, flammability * coveredByWell * 0.5f);

				// Any weather other than None cuts the chance to three quarters, and castle blocks
				// never ignite.
				if (Weather.inst.currentWeather != Weather.WeatherType.None) // decrease chance of fires in rain
				{
					flammability *= 0.75f;
				}
				if (Buildings[buildingIndex].GetComponent<CastleBlock>()) //CastleBlocks can't burn
				{
					flammability = 0f;
				}

				if (rand < flammability)
					FireManager.inst.StartFireAt(cell);
			}
		}
	}

	/// <summary>
	/// Counts every modifier down by the frame time and sums those still running. HappinessMod is a
	/// struct, so each changed copy must be written back into the list; after RemoveAt the index
	/// steps back so the next element is not skipped.
	/// </summary>
	void UpdateHappinessFromMods(float dt)
	{
		int amt = 0;
		for (int i = 0; i < happinessMods.Count; i++)
		{
			var h = happinessMods[i];
			h.time -= dt;
			happinessMods[i] = h;
			if (happinessMods[i].time < 0)
			{
				happinessMods.RemoveAt(i);
				i--;
			}
			else
				amt += happinessMods[i].amount;
		}
		HappinessFromMods = amt;
	}

	/// <summary>
	/// Modifiers tick every frame, while the other parts of the target and the step toward it run
	/// only on the 3-second timer.
	/// </summary>
	void UpdateHappiness()
	{
		float dt = Time.deltaTime * timeScale;


		UpdateHappinessFromMods(dt);

		if (HappinessTimer.Update(dt))
		{
			UpdateHomelessHappiness();
			UpdateHope();
			UpdateFood();

			houseHappiness = 0;
			if (Residentials.Count > 0)
			{
				for (int i = 0; i < Residentials.Count; ++i)
				{
					houseHappiness += Residentials[i].GetHappiness();
				}
				// Integer division: three houses at 60, 70 and 71 average to 67.
				houseHappiness /= Residentials.Count;
			}
			else
			{
				// No residents so counting as average or 50%
				houseHappiness = 50;
			}

			// The target adds house, food, hope, homeless and modifier terms. Happiness rises by 1
			// but falls by 2 per tick and stays within 0 to 100; for example a target of 40 from
			// 60 takes ten ticks, or 30 seconds.
			CurrTargetHappiness = houseHappiness
				+ HappinessFromFood
				+ HappinessFromHope
				+ HappinessFromHomeless
				+ HappinessFromMods;

			if (CurrTargetHappiness > TownHappiness)
				TownHappiness++;
			else if (CurrTargetHappiness < TownHappiness)
				TownHappiness -= 2;

			TownHappiness = Mathf.Clamp(TownHappiness, 0, 100);
		}
	}

	/// <summary>
	/// Returns the open house with free slots and the highest happiness; houses at zero happiness
	/// or below are never chosen, and null means none qualifies.
	/// </summary>
	IResidence FindHappiestOpenResidential()
	{
		IResidence happiest = null;
		int highestHappiness = 0;
		for (int i = 0; i < Residentials.Count; i++)
		{
			IResidence res = Residentials[i];
			if (!res.Open())
				continue;
			if (res.GetAvailableResidentialSlots() <= 0)
				continue;
			if (res.GetHappiness() > highestHappiness)
			{
				highestHappiness = res.GetHappiness();
				happiest = res;
			}
		}
		return happiest;
	}

	/// <summary>
	/// Each attempt picks the happiest open house and admits a new villager when a roll of 0 to 99
	/// is below the average of house and town happiness. The first attempt always succeeds when
	/// that average is above 65. Example: house 80 and town 70 give 75, so each attempt succeeds
	/// three times in four. Stops early and sets housingShortage when no house has room.
	/// </summary>
	public void TrySettlePeople(int numToTry, ref int numHoused, ref bool housingShortage)
	{
		housingShortage = false;
		numHoused = 0;
		for (int i = 0; i < numToTry; i++)
		{
			IResidence happiestResidential = FindHappiestOpenResidential();
			if (happiestResidential == null)
			{
				housingShortage = true;
				break;
			}

			// Give a chance at decent housing though if the town happiness is good guaranteed the first round
			int chance = UnityEngine.Random.Range(0, 100);
			int chanceNum = (happiestResidential.GetHappiness() + TownHappiness) / 2;
			if (chance < chanceNum || (i == 0 && chanceNum > 65))
			{
				Villager newPerson = World.inst.personModel.Create(Vector3.zero);
				Workers.Add(newPerson);
				newPerson.SetHome(happiestResidential);
				newPerson.TeleportTo(happiestResidential.GetPositionForPerson(newPerson));
				numHoused++;
			}
		}
	}

	/// <summary>
	/// Does nothing while there are ten or fewer workers. A random pick that lands on an army
	/// villager returns null and nobody leaves for that attempt, so fewer than count may go.
	/// </summary>
	int UnhappyPeopleLeave(int count)
	{
		int numLeft = 0;
		if (TotalWorkers() <= 10)
			return 0;

		for (int i = 0; i < count; i++)
		{
			Villager p = GetRandomPerson();
			if (p)
			{
				numLeft++;
				DestroyPerson(p);
			}
		}
		return numLeft;
	}

	/// <summary>
	/// Add a happiness modifier that only lasts so long
	/// </summary>
	/// <param name="id"></param>
	/// <param name="time"></param>
	/// <param name="amount"></param>
	/// <param name="description"></param>
	public void AddHappinessMod(string id, float time, int amount, string description, bool addition = false)
	{
		for (int i = 0; i < happinessMods.Count; i++)
		{
			if (happinessMods[i].id == id)
			{
				var h = happinessMods[i];
				h.time = time;
				if (addition)
				{
					h.amount = h.amount + amount;
				}
				else
				{
					h.amount = amount;
				}
				h.description = description;
				happinessMods[i] = h;
				return;
			}
		}

		HappinessMod h2 = new HappinessMod();
		h2.id = id;
		h2.time = time;
		h2.amount = amount;
		h2.description = description;
		happinessMods.Add(h2);
	}

	bool HasHappinessMod(string id)
	{
		for (int i = 0; i < happinessMods.Count; i++)
		{
			if (happinessMods[i].id == id)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Blocks arrivals while the vikingattack modifier lasts; UpdatePersonArrival logs
	/// despairString in place of the usual arrival message.
	/// </summary>
	public void SetDespairForVikings()
	{
		despairString = "陛下，今年没人来拜访，我们抵御维京人失利的消息吓跑了访客。";
		AddHappinessMod("vikingattack", 90, -35, "trauma from recent viking attack");
	}

	/// <summary>
	/// Drops from Homeless anyone who already has a residence, then houses at most one homeless
	/// villager per frame in the first open house with space. The rest runs only when the 60-second
	/// arrival timer fires.
	/// </summary>
	void UpdatePersonArrival()
	{
		//home removed, gets rid of homeless peasents if homes are built, shouldnt happen normally
		for (int i = 0; i < Homeless.Count; ++i)
		{
			if (Homeless.data[i].Residence != null)
				Homeless.RemoveAt(i--);
		}

		if (Homeless.Count > 0)
		{
			IResidence openRes = Residentials.Find((IResidence res) => { return res.GetAvailableResidentialSlots() > 0 && res.Open(); });
			if (openRes != null)
			{
				Villager person = Homeless.data[0];
				Homeless.RemoveAt(0);
				person.SetHome(openRes);
				person.UpdatePlacement();
			}
		}

		if (personArrivalTimer.Update(Time.deltaTime * timeScale))
		{
			if (HasHappinessMod("vikingattack"))
			{
				KingdomLog.TryLog("personadd", despairString, KingdomLog.LogStatus.Warning);
				return;
			}

			bool housingShortage = false;
			// Random.Range with ints excludes the upper bound, so the base is 2 to 4, plus 7.5
			// percent of the workforce capped at 35. Example: 200 workers give 15, so 17 to 19
			// attempts.
			int numToTry = Mathf.Max(2, UnityEngine.Random.Range(2, 5) + (int)Mathf.Min(TotalWorkers() * 0.075f, 35));
			int numHoused = 0;

			string msg = string.Empty;
			KingdomLog.LogStatus status = KingdomLog.LogStatus.Neutral;
			// Below 35 happiness three or four people try to leave; from 35 to 49 one leaves with
			// a 59 percent chance and otherwise nobody arrives; from 50 to 74 settlement is tried
			// with a 69 percent chance; 75 and above always tries to settle.
			if (TownHappiness >= 0 && TownHappiness < 35)
			{
				int numLeaving = UnityEngine.Random.Range(3, 5);
				int numLeft = UnhappyPeopleLeave(numLeaving);
				if (numLeft > 0)
					msg = "我们的平民们真的很惨，他们担心事情不会变好了。" + PeasentAffectCountString(numLeft, "red") + " left the kingdom.";
			}
			else if (TownHappiness >= 35 && TownHappiness < 50)
			{
				int chance = UnityEngine.Random.Range(0, 100);
				if (chance > 40)
				{
					// The int overload excludes the upper bound, so exactly one person is asked to
					// leave.
					int numLeaving = UnityEngine.Random.Range(1, 2);
					int numLeft = UnhappyPeopleLeave(numLeaving);
					if (numLeft > 0)
						msg = "我们的民众情绪低落，" + PeasentAffectCountString(numLeft, "red") + " left the kingdom.";
				}
				else
					msg = "我们的王国今天无法吸引新的居民。平民们很不高兴。";
			}
			else if (TownHappiness >= 50 && TownHappiness < 75)
			{
				int chance = UnityEngine.Random.Range(0, 100);
				if (chance > 30)
				{
					TrySettlePeople(numToTry, ref numHoused, ref housingShortage);

					if (numToTry == 0)
					{
						msg = "陛下，有人拜访了我们的王国，但是都觉得不适合定居。我们能改善下平民的生活条件吗？";
					}
					else if (numHoused != numToTry)
					{
						msg = "My lord, <color=#00FFFF>" + QuanityToEnglish(numToTry, "person", "people") + "</color> visited, but ";
						if (numHoused == 0)
							msg += "none could find a home.";
						else
							msg += "only <color=green>" + Util.NumberToWord(numHoused) + "</color> found a satisfactory home and decided to stay to serve you.";

						if (housingShortage)
							msg += " We need more homes!";
					}
					else
					{
						msg = "My lord, <color=green>" + QuanityToEnglish(numToTry, "person", "people") + "</color> found a satisfactory home and decided to stay to serve you.";
					}
				}
				else
					msg = "陛下，有人拜访了我们的王国，但是都觉得不适合定居。我们能改善下平民的生活条件吗？";
			}
			else
			{
				TrySettlePeople(numToTry, ref numHoused, ref housingShortage);

				if (numToTry == 0)
				{
					msg = "陛下，有人拜访了我们的王国，但是都觉得不适合定居。我们能改善下平民的生活条件吗？";
				}
				else if (numHoused != numToTry)
				{
					msg = "My lord, <color=#00FFFF>" + QuanityToEnglish(numToTry, "person", "people") + "</color> visited, but ";
					if (numHoused == 0)
						msg += "none could find a home.";
					else
						msg += "only <color=green>" + Util.NumberToWord(numHoused) + "</color> found a satisfactory home and decided to stay to serve you.";

					if (housingShortage)
						msg += " Our city is full, We need more homes!";
				}
				else
				{
					msg = "My lord, life is good here. Our kingdom attracted <color=green>"
							+ Util.NumberToWord(numHoused) + "</color> new residents.";
				}
			}

			if (msg != string.Empty)
				KingdomLog.TryLog("personadd", msg, status, 20.0f);
		}
	}

	/// <summary>
	/// Needs at least 40 workers. When the 120-second timer fires, a roll above 33 picks an event
	/// type from 0 to 9: 4 or 5 is a possible single death, 8 or 9 a plague; other values do
	/// nothing.
	/// </summary>
	void UpdateRandomEvents()
	{
		if (TotalWorkers() < 40)
			return;

		if (randomEventTimer.Update(Time.deltaTime * timeScale))
		{
			int chance = UnityEngine.Random.Range(0, 100);
			if (chance > 33)
			{
				int eventType = UnityEngine.Random.Range(0, 10);
				if (eventType >= 4 && eventType < 6)
				{
					// Random Deaths
					bool hasForester = DoesAnyBuildingHaveUniqueName("forester");
					bool hasQuarry = DoesAnyBuildingHaveUniqueName("quarry");
					bool hasMoat = DoesAnyBuildingHaveUniqueName("moat");
					bool bDeath = true;
					Villager p = GetRandomPerson();
					if (p)
					{
						// Some causes need a matching building; a roll whose building is missing,
						// such as a moat accident with no moat, means nobody dies.
						int rnd = UnityEngine.Random.Range(0, 5);
						if (rnd == 0)
							KingdomLog.TryLog("death", "一位平民不幸死亡，死因不明。", KingdomLog.LogStatus.Neutral);
						else if (rnd == 1)
							KingdomLog.TryLog("death", "陛下，我们其中一位平民不幸溺死了。", KingdomLog.LogStatus.Neutral);
						else if (rnd == 2 && hasForester)
							KingdomLog.TryLog("death", "陛下，我们其中一位平民不幸死于木材砍伐事故中。", KingdomLog.LogStatus.Neutral);
						else if (rnd == 3 && hasQuarry)
							KingdomLog.TryLog("death", "Sire, one of our peasants died in a stone mining accident", KingdomLog.LogStatus.Neutral);
						// Peasant can fall into a moat and die
						else if (rnd == 4 && hasMoat)
							KingdomLog.TryLog("death", "Sire, one of our peasants has drowned in a moat", KingdomLog.LogStatus.Neutral);
						else
							bDeath = false;

						if (bDeath)
							DestroyPerson(p);
					}
				}
				// Plague
				else if (eventType >= 8)
				{
					if (TotalWorkers() < 75)
						return;

					// Plague needs at least 75 workers and infects between 5 and a third of the
					// workforce; picks can repeat the same villager or land on an army member, so
					// numInfected counts successful picks rather than distinct villagers.
					int numToInfect = (int)UnityEngine.Random.Range(5, (TotalWorkers() * 0.33f));
					int numInfected = 0;
					for (int i = 0; i < numToInfect; ++i)
					{
						Villager p = GetRandomPerson();
						if (p != null)
						{
							numInfected++;
							p.BecomeSick();
						}
					}
					KingdomLog.TryLog("plague", "可怕的瘟疫席卷了王国领地！" + PeasentAffectCountString(numInfected, "yellow") + " taken ill.", KingdomLog.LogStatus.Warning, 20.0f);
					AddHappinessMod("plagueonset", 50, -15, "unease from recent plague infections.");
				}
			}
		}
	}

	/// <summary>
	/// All four dragon outcomes share the afraidofdragons id, so the latest outcome replaces the
	/// earlier modifier instead of adding to it.
	/// </summary>
	public void DragonWarning()
	{
		AddHappinessMod("afraidofdragons", 50, -15, "worried about future dragon attacks.");
		inst.keep.SetAdvisorMessage("dragonwarn");
	}

	public void DragonKill()
	{
		Assets.Achievements.inst.AchieveFirstDragonKill();
		AddHappinessMod("afraidofdragons", 100, 20, "excited about the recent dragon kill!");
		inst.keep.SetAdvisorMessage("dragonkill");
	}
	public void DragonAlmostKill()
	{
		AddHappinessMod("afraidofdragons", 100, 10, "赶走巨龙");
		inst.keep.SetAdvisorMessage("dragonnokillretreat");
	}
	public void DragonEscape()
	{
		AddHappinessMod("afraidofdragons", 50, -25, "devastated about the recent dragon attack.");
		inst.keep.SetAdvisorMessage("dragonnokill");
	}

	/// <summary>
	/// Picks one random worker; returns null when the list is empty or the chosen worker is in an
	/// army, and callers treat null as no pick.
	/// </summary>
	Villager GetRandomPerson()
	{
		if (Workers.Count == 0)
			return null;

		int idx = UnityEngine.Random.Range(0, Workers.Count);
		if (Workers.data[idx].ArmyUnit == null)
		{
			return Workers.data[idx];
		}
		return null;
	}

	/// <summary>
	/// Quits the job and leaves the home before removing the villager from both lists and releasing
	/// it.
	/// </summary>
	public void DestroyPerson(Villager p)
	{
		p.QuitJob(true);
		p.LeaveHome();
		Workers.Remove(p);
		Homeless.Remove(p);
		p.Release();
	}

	/// <summary>
	/// Like DestroyPerson but without Release, so the villager still exists and can be handed back
	/// through ReturnPerson.
	/// </summary>
	public void AbductPerson(Villager p)
	{
		p.paralyzed = true;
		p.QuitJob(true);
		p.LeaveHome();
		Workers.Remove(p);
		Homeless.Remove(p);
	}

	/// <summary>
	/// A returned villager goes back into Workers and, having left its home when abducted, into
	/// Homeless to be rehoused.
	/// </summary>
	public void ReturnPerson(Villager p)
	{
		p.paralyzed = false;
		Workers.Add(p);
		Homeless.Add(p);
	}

	/// <summary>
	/// Food happiness drops by 2 per tick while wheat is at zero or below and recovers by 1
	/// otherwise, kept between -25 and 0.
	/// </summary>
	void UpdateFood()
	{
		if (Resources.Get(FreeResourceType.Wheat) <= 0)
		{
			HappinessFromFood -= 2;
		}
		else
		{
			HappinessFromFood += 1;
		}
		HappinessFromFood = Mathf.Clamp(HappinessFromFood, -25, 0);
	}

	/// <summary>
	/// The penalty grows while more than 2.5 percent of workers are homeless; with 200 workers that
	/// means more than 5. Its floor is minus 5 per homeless villager, capped at minus 70, so 4
	/// homeless allow at most minus 20.
	/// </summary>
	void UpdateHomelessHappiness()
	{
		if (Homeless.Count > Workers.Count * 0.025f)
		{
			HappinessFromHomeless -= 2;
		}
		else
		{
			HappinessFromHomeless += 1;
		}
		int mncap = Mathf.Clamp(-5 * Homeless.Count, -70, 0);
		HappinessFromHomeless = Mathf.Clamp(HappinessFromHomeless, mncap, 0);
	}

	/// <summary>
	/// At most 15 percent of the workforce, and at least one, can be queued to starve per frame; 40
	/// workers allow 6. Starvation is skipped entirely with five or fewer workers, though the queue
	/// is still cleared.
	/// </summary>
	void EatFood(float dt)
	{
		int maxDeaths = (int)Mathf.Clamp(Workers.Count * 0.15f, 1, Workers.Count);
		for (int j = 0; j < Workers.Count; j++)
		{
			Villager p = Workers.data[j];
			p.hunger += dt;
			IResourceStorage store = null;
			if (p.home != null)
			{
				// The home's own store is used, so a villager can go hungry while other stores
				// still hold food.
				store = (p.home as MonoBehaviour).GetComponent<IResourceStorage>();
			}

			// For food they need
			if (!PersonEatFood(store, p))
			{
				// When you don't have food peasents might die
				if (deathQueue.Count < maxDeaths)
				{
					deathQueue.Add(p);
				}
			}
		}

		if (deathQueue.Count > 0)
		{
			if (Workers.Count > 5) //dont bother starving people unless theres a few
			{
				for (int i = 0; i < deathQueue.Count; i++)
				{
					DestroyPerson(deathQueue[i]);
					StarvationDeaths++;
					StarvationTimer = 0f;
				}
			}
			deathQueue.Clear();
		}

		// Starvation deaths are reported together once five seconds pass with no new death.
		if (StarvationDeaths > 0)
		{
			StarvationTimer += dt;
			if (StarvationTimer > 5f)
			{
				KingdomLog.TryLog("starvedeath", "我的陛下，" + PeasentAffectCountString(StarvationDeaths, "red") + " died of starvation!", KingdomLog.LogStatus.Warning, 4.5f);
				StarvationDeaths = 0;
				StarvationTimer = 0f;
			}
		}
	}

	public string PeasentAffectCountString(int affected, string color = "")
	{
		if (color == string.Empty)
		{
			return QuanityToEnglish(affected, "peasant has", "peasants have");
		}
		return "<color=" + color + ">" + QuanityToEnglish(affected, "peasant</color> has", "peasants</color> have");
	}

	public string QuanityToEnglish(int quanity, string singular, string plural)
	{
		return Util.NumberToWord(quanity) + " " + (quanity == 1 ? singular : plural);
	}

	/// <summary>
	/// Removes the meal only when the storage holds all of it, and records its wheat in this year's
	/// consumption.
	/// </summary>
	public bool Eat(IResourceStorage storage, ResourceAmount meal)
	{
		if (storage.HasResources(meal))
		{
			currConsumption.foodPeople += meal.Get(FreeResourceType.Wheat);
			storage.Remove(meal);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Only does anything once hunger exceeds SecondsPerEat, then resets hunger. A villager with no
	/// house counts as fed. A failed meal raises missedMeal to 1, then 2; from then on each failed
	/// meal has a 40 percent chance to return false, meaning the villager starves.
	/// </summary>
	bool PersonEatFood(IResourceStorage house, Villager person)
	{
		if (disableFood)
			return true;

		if (person.hunger > SecondsPerEat)
		{
			person.hunger = 0;
			// If they can't eat figure out why
			if (house == null || Eat(house, personMeal))
			{
				person.missedMeal = 0;
			}
			else if (person.missedMeal <= 1)
			{
				person.missedMeal++;
			}
			else if (person.missedMeal == 2)
			{

				// Roll for a chance to starve
				int chance = UnityEngine.Random.Range(0, 100);

				if (chance < 40)
				{
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Runs only above 50 workers or while a hope penalty remains. Occupants of houses without hope
	/// access are counted as total slots minus free slots. Each tick the value moves by 1 toward 0
	/// or down, floored by a cap sliding from -3 to -10 as that count goes from 0 to 150; 75 such
	/// people give a cap of -6.5, which the int cast brings to -6.
	/// </summary>
	void UpdateHope()
	{
		PeopleWithoutHopeAccess = 0;

		if (TotalWorkers() > 50 || HappinessFromHope < 0)
		{
			for (int i = 0, imax = Residentials.Count; i < imax; i++)
			{
				if (!Residentials[i].HasHopeAccess())
				{
					PeopleWithoutHopeAccess += Residentials[i].GetTotalResidentialSlots() -
						Residentials[i].GetAvailableResidentialSlots();
				}
			}

			if (PeopleWithoutHopeAccess <= 0)
			{
				HappinessFromHope += 1;
			}
			else
			{
				HappinessFromHope -= 1;
			}
			float cap = Mathf.Lerp(-3, -10, PeopleWithoutHopeAccess / 150.0f);
			HappinessFromHope = (int)Mathf.Clamp(HappinessFromHope, cap, 0);
		}
	}

	/// <summary>
	/// Moves this year's production and consumption into last year's fields and starts fresh
	/// totals.
	/// </summary>
	public void OnNewYear()
	{
		CurrYear++;
		KingdomLog.TryLog("year", "- Year " + inst.CurrYear + " -", KingdomLog.LogStatus.Neutral, 20f, null, true);

		lastProduction = currProduction;
		currProduction = new Production();
		lastConsumption = currConsumption;
		currConsumption = new Consumption();
	}

	int fixedRate;
	public int taxRate;

	/// <summary>
	/// Cycles the tax rate through 0, 1, 2, 3 and back to 0.
	/// </summary>
	public void CycleTaxRate()
	{
		taxRate++;
		if (taxRate > 3)
			taxRate = 0;
	}


	public Difficulty difficulty = Difficulty.Easy;
	/// <summary>
	/// NumSettings follows the real settings and serves as their count.
	/// </summary>
	public enum Difficulty
	{
		Peaceful,
		Easy,
		Hard,
		NumSettings,
	}

	internal int bannerIdx;
	public Material[] bannerMaterials;
	/// <summary>
	/// bannerIdx must be a valid index into bannerMaterials; Reset sets it to 0.
	/// </summary>
	public Material GetBannerMaterial()
	{
		return bannerMaterials[bannerIdx];
	}

	/// <summary>
	/// Registers the building everywhere the simulation looks for it: the building list, the
	/// storage list when it has an IResourceStorage, the wage-payer list and the name registry.
	/// </summary>
	internal void AddBuilding(Building b)
	{
		inst.Buildings.Add(b);
		IResourceStorage storage = b.GetComponent<IResourceStorage>();
		if (storage != null)
			inst.ResourceStorage.Add(storage);

		WagePayer wagePayer = b.GetComponent<WagePayer>();
		if (wagePayer != null)
			inst.WagePayers.Add(wagePayer);

		AddToRegistry(b);
	}
	/// <summary>
	/// Undoes each step of AddBuilding, so a building removed here is no longer counted by
	/// CountResources, CalcMaxResources or the name lookups.
	/// </summary>
	internal void RemoveBuilding(Building b)
	{
		inst.Buildings.Remove(b);
		IResourceStorage storage = b.GetComponent<IResourceStorage>();
		if (storage != null)
			inst.ResourceStorage.Remove(storage);

		WagePayer wagePayer = b.GetComponent<WagePayer>();
		if (wagePayer != null)
			inst.WagePayers.Remove(wagePayer);

		RemoveFromRegistry(b);
	}

	[Serializable]
	public struct HappinessMod
	{
		public float time;
		public int amount;
		public string id;
		public string description;
	}
	int PeoplePerChurch = 100;
}
