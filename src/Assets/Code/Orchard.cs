/*
 * Runs an orchard whose trees grow to full size over YearsToMature years while the building is
 * open, then bear fruit each summer. The harvest goes into AppleStack, which villagers draw from
 * through the provider methods. OnInit builds a tree model, post and fruit for each child of
 * treeContainer; Tick scales trees and fruit and drives the building's yield timer;
 * OnYieldResources adds fertility and skill bonuses to each harvest. Stored fruit rots when winter
 * ends, and the save class keeps tree age and stack size.
 */
using System;
using System.Collections.Generic;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using UnityEngine;

public class Orchard : Tickable, IOutputInfo, Assets.Code.Interface.IResourceProvider
{
	public Vector3 Position(FreeResourceType type)
	{
		return this.AppleStack.Position(type);
	}

	public bool Available(FreeResourceType type)
	{
		return this.AppleStack.Available(type);
	}

	public bool ProvidesType(FreeResourceType t)
	{
		// Orchard food is offered under the Wheat resource type and held in AppleStack.
		return t == FreeResourceType.Wheat;
	}

	public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
	{
		return this.AppleStack.MakeClaim(forType, count, claimer);
	}

	public void ReleaseClaim(FreeResourceType forType, Villager claimer)
	{
		this.AppleStack.ReleaseClaim(forType, claimer);
	}

	public FreeResource ProvideResource(FreeResourceType type)
	{
		return this.AppleStack.ProvideResource(type);
	}


	string IOutputInfo.GetError()
	{
		return null;
	}

	private float BaseYearly()
	{
		return this.building.Yield.Get(FreeResourceType.Wheat);
	}

	string IOutputInfo.GetUnit()
	{
		return "per year";
	}

	public string GetTitle()
	{
		return "食物产出：";
	}

	public string GetNum()
	{
		float staffedYield = this.building.GetWorkerPercent() * this.BaseYearly();
		// Staffing scales only the base yield, fertility and skill are added in full, and both
		// figures are truncated to whole units.
		return ((int)(staffedYield + this.bonus * this.fertilityBonus + this.skillBonus)).ToString() + "/" + ((int)(this.BaseYearly() + this.bonus * this.fertilityBonus + this.skillBonus)).ToString();
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		int baseYield = (int)this.BaseYearly();
		string text = "基础产出：" + baseYield.ToString() + "\n";
		text += "Fertility Bonus: +";
		text += ((int)(this.bonus * this.fertilityBonus)).ToString();
		if (this.skillBonus > 0)
		{
			text += "\nMaster workers: +3 ";
		}
		return text;
	}


	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	private void Start()
	{
		int treeIndex = 0;
		// Indexes fruits in the container's child order, matching the order OnInit adds them, and
		// treats child 1 of each tree as its post.
		foreach (Transform tree in this.treeContainer)
		{
			this.fruits[treeIndex].ResetSharedMaterials();
			Transform post = tree.GetChild(1);
			post.GetChild(0).GetComponent<MeshRenderer>().material = this.sharedOrchardWoodMat;
			treeIndex++;
		}
	}

	private void OnAddJobs(Building b)
	{
		while (b.WorkersForFullYield > b.jobs.Count)
		{
			HarvesterJob harvesterJob = new HarvesterJob(b);
			harvesterJob.freeResourceType = FreeResourceType.Wheat;
			JobSystem.inst.AddNewJob(harvesterJob);
			b.jobs.Add(harvesterJob);
		}
	}

	private void OnInit()
	{
		this.building = base.GetComponent<Building>();
		// Each tree's model is turned 90 degrees further than the one before, so four trees face
		// four directions.
		float angle = 0f;
		foreach (Transform tree in this.treeContainer)
		{
			GameObject treeModel = UnityEngine.Object.Instantiate<GameObject>(this.treePrefab, Vector3.zero, Quaternion.identity, tree);
			GameObject post = UnityEngine.Object.Instantiate<GameObject>(this.postPrefab, Vector3.zero, Quaternion.identity, tree);
			treeModel.transform.localPosition = Vector2.zero;
			post.transform.localPosition = Vector2.zero;
			// Trees start at zero scale, and UpdateTreeScale grows them.
			treeModel.transform.localScale = Vector3.zero;
			tree.GetChild(0).rotation = Quaternion.Euler(0f, angle, 0f);
			OrchardFruit fruit = tree.GetChild(0).GetComponent<OrchardFruit>();
			this.fruits.Add(fruit);
			fruit.SetFruitScale(Vector3.zero);
			angle += 90f;
		}
		this.lifeTime = 0f;
		this.AppleStack.Clear();
	}


	private void OnBuilt()
	{
		this.UpdateYieldBonus();
	}

	private void OnShutdown()
	{
	}

	private void UpdateYieldBonus()
	{
		// Fertility is summed over every tile of the footprint. For example, four tiles of
		// fertility 1 give bonus 4, worth 4 * 3 = 12 per harvest with the default fertilityBonus.
		this.bonus = 0f;
		base.GetComponent<Building>().ForEachTileInBounds(delegate(int x, int z, Cell cell)
		{
			this.bonus += cell.fertile;
		});
	}



	private float MatureTime()
	{
		float matureTime = this.YearsToMature * Weather.inst.TimeInYear();
		// A zero or negative YearsToMature would leave UpdateTreeScale dividing by zero, so the
		// time is floored at 0.01.
		if (matureTime <= 0f)
		{
			matureTime = 0.01f;
		}
		return matureTime;
	}

	private void UpdateTreeScale()
	{
		// Scale is age over maturity time, clamped to 0..1, so a tree halfway to maturity is drawn
		// at half size.
		float growth = Mathf.Clamp01(this.lifeTime / this.MatureTime());
		Vector3 localScale = new Vector3(growth, growth, growth);
		for (int i = 0; i < this.treeContainer.childCount; i++)
		{
			this.treeContainer.GetChild(i).GetChild(0).localScale = localScale;
		}
	}

	private bool IsOrchardMature()
	{
		return this.lifeTime >= this.MatureTime();
	}


	public override void Tick(float dt)
	{
		base.Tick(dt);
		// The interval is reset to the summer length on every tick, before the built check, so one
		// harvest cycle spans a summer.
		this.building.YieldInterval = Weather.inst.GetSummerTime();
		if (!this.building.IsBuilt())
		{
			return;
		}
		if (this.lifeTime < this.MatureTime())
		{
			this.UpdateTreeScale();
		}
		if (this.building.IsOpen())
		{
			// Age advances by frame time rather than dt, and only while the building is open.
			this.lifeTime += Time.deltaTime;
		}
		// In winter and before maturity no fruit grows: a harvest more than 5% along is paid out
		// at once and the timer is paused.
		if (Weather.inst.season == Weather.Season.Winter || !this.IsOrchardMature())
		{
			if (this.building.GetYieldProgress() > 0.05f)
			{
				this.building.DoYield();
			}
			this.building.PauseYield = true;
		}
		else
		{
			this.building.PauseYield = false;
			// Fruit size is progress times staffing; for example, 60% progress with half staff
			// gives scale 0.3.
			float ripeness = this.building.GetYieldProgress() * this.building.GetWorkerPercent();
			Vector3 fruitScale = new Vector3(ripeness, ripeness, ripeness);
			for (int i = 0; i < this.fruits.Count; i++)
			{
				this.fruits[i].SetFruitScale(fruitScale);
			}
			// When winter ends, the stack plus what every job's worker carries is booked as rotten
			// and the stack is emptied. The advisor message appears only when the stack held
			// fruit.
			if (this.seasonLastUpdate == Weather.Season.Winter)
			{
				if (this.AppleStack.AvailableAmount().Get(FreeResourceType.Wheat) > 0)
				{
					Player.inst.keep.SetAdvisorMessage("croprot");
				}
				int rotten = this.AppleStack.AvailableAmount().Get(FreeResourceType.Wheat);
				for (int j = 0; j < this.building.jobs.Count; j++)
				{
					rotten += ((this.building.jobs[j].employee != null) ? this.building.jobs[j].employee.CarryingCount() : 0);
				}
				Player.inst.currConsumption.foodRot += rotten;
				ResourceTextStackManager.inst.ShowResourceAmount(this, this.building.Center(), FreeResourceType.Wheat, -rotten, -1f);
				this.AppleStack.Clear();
			}
		}
		this.seasonLastUpdate = Weather.inst.season;
	}

	private void OnYieldResources(ResourceAmount Yield)
	{
		float apples = Yield.Get(FreeResourceType.Wheat);
		if (apples > 0f)
		{
			this.skillBonus = base.GetComponent<Building>().DoSkillBonus() ? 3 : 0;
			this.UpdateYieldBonus();
			// Bonuses double while the Crops streamer bonus is active. For example, yield 8, bonus
			// 4 and skill 3 give 8 + 12 + 3 = 23.
			apples += (this.fertilityBonus * this.bonus + this.skillBonus) * ((StreamerUI.inst.activeBonus != TwitchBonuses.Crops) ? 1 : 2);
			Player.inst.currProduction.foodOrchard += apples;
			this.AppleStack.Add((int)apples);
			Building building = base.GetComponent<Building>();
			ResourceTextStackManager.inst.ShowResourceAmount(this, building.Center(), FreeResourceType.Wheat, (int)apples, -1f);
			// Picked fruit is hidden only once the orchard is past maturity.
			if (this.lifeTime > this.MatureTime())
			{
				for (int i = 0; i < this.fruits.Count; i++)
				{
					this.fruits[i].SetFruitScale(Vector3.zero);
				}
			}
			for (int j = 0; j < building.jobs.Count; j++)
			{
				if (building.jobs[j] != null)
				{
					(building.jobs[j] as HarvesterJob).Harvest();
				}
			}
		}
	}


	public Transform treeContainer;

	public GameObject treePrefab;

	public GameObject postPrefab;

	public int YearsToMature;

	public int fertilityBonus = 3;

	private List<OrchardFruit> fruits = new List<OrchardFruit>();

	private Building building;

	private float lifeTime;

	public ResourceStack AppleStack;

	private float bonus;

	public Material sharedOrchardWoodMat;

	public Material sharedOrchardTreeTop;

	private Weather.Season seasonLastUpdate;

	private float skillBonus;

	// This class contains data used for persistent savegames.
	[System.Serializable]
	public class OrchardSaveData : SaveClass<Orchard, Orchard.OrchardSaveData>
	{
		public override Orchard.OrchardSaveData Pack(Orchard obj)
		{
			this.lifeTime = obj.lifeTime;
			this.apples = obj.AppleStack.Count();
			return this;
		}

		public override Orchard Unpack(Orchard obj)
		{
			// Replaces the stack contents and redraws the trees at the saved age.
			obj.lifeTime = this.lifeTime;
			obj.AppleStack.Clear();
			obj.AppleStack.Add(this.apples);
			obj.UpdateTreeScale();
			return obj;
		}

		public float lifeTime;

		public int apples;
	}
}
