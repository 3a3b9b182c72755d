/*
 * Grows wheat on a building's tile, turns each harvest into a stack of wheat that villagers claim
 * through the provider methods, and animates rows of crop models and a flood plane to match. Tick
 * advances a growth value per column from the building's yield interval, fertility and staffing,
 * stops growth in winter and while flooded, and rots stored wheat when winter ends.
 * OnYieldResources hands the harvest to DeferredYield after a random delay; DeferredYield adds
 * fertility, skill and windmill bonuses, fills HayStack and resets growth. Nearby windmills are
 * recounted after building events, and the save class keeps flood level, growth and stack size.
 */
using System;
using Assets;
using Assets.Code;
using Assets.Code.Interface;
using Assets.Code.Jobs;
using Assets.Interface;
using UnityEngine;

public class Field : Tickable, IOutputInfo, IResourceProvider
{
	public Vector3 Position(FreeResourceType type)
	{
		return this.HayStack.Position(type);
	}

	public bool Available(FreeResourceType type)
	{
		return this.HayStack.Available(type);
	}

	public bool ProvidesType(FreeResourceType t)
	{
		// Only wheat is offered, and every claim and pickup is passed on to HayStack.
		return t == FreeResourceType.Wheat;
	}

	public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
	{
		return this.HayStack.MakeClaim(forType, count, claimer);
	}

	public void ReleaseClaim(FreeResourceType forType, Villager claimer)
	{
		this.HayStack.ReleaseClaim(forType, claimer);
	}

	public FreeResource ProvideResource(FreeResourceType type)
	{
		return this.HayStack.ProvideResource(type);
	}

	private void Awake()
	{
		// One crop model per row and column; Tick places crop l * rows + m at column l and row m.
		this.crop = new Transform[this.rows * this.columns];
		for (int i = 0; i < this.crop.Length; i++)
		{
			this.crop[i] = UnityEngine.Object.Instantiate<GameObject>(this.CropPrefab).transform;
			this.crop[i].SetParent(this.transformRoot, false);
		}
		// Growth is kept per column, so the array needs one entry per column, and it is only
		// allocated when not already set.
		if (this.times == null)
		{
			this.times = new float[this.columns];
		}
	}

	private void OnInit()
	{
		// Growth goes to zero, crops sink out of sight at y -2 with the prefab's material, the
		// flood is cleared and the stack emptied.
		this.timeReset();
		if (this.crop != null)
		{
			for (int i = 0; i < this.crop.Length; i++)
			{
				this.crop[i].localPosition = new Vector3(0f, -2f, 0f);
				this.crop[i].GetComponent<MeshRenderer>().material = this.CropPrefab.GetComponent<MeshRenderer>().sharedMaterial;
			}
		}
		this.flooded = false;
		this.flood.GetComponent<MeshRenderer>().material = this.floodMaterial;
		this.HayStack.Clear();
	}

	private void OnBuilt()
	{
		this.UpdateYieldBonus();
	}

	private void OnFinishedLoad()
	{
		this.UpdateYieldBonus();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		Building building = base.GetComponent<Building>();
		if (!building.IsBuilt())
		{
			return;
		}
		// In winter growth stops: a harvest more than 5% along is paid out at once, the yield
		// timer is paused and every column's growth is zeroed.
		if (Weather.inst.season == Weather.Season.Winter)
		{
			this.flooded = false;
			if (building.GetYieldProgress() > 0.05f)
			{
				building.DoYield();
			}
			building.PauseYield = true;
			for (int i = 0; i < this.columns; i++)
			{
				this.times[i] = 0f;
			}
		}
		else
		{
			// A flood pauses and resets the yield timer and shrinks growth by dt, floored at zero.
			// The flood plane rises at half a unit per second, so it reaches full height after two
			// seconds.
			if (this.flooded)
			{
				building.PauseYield = true;
				for (int j = 0; j < this.columns; j++)
				{
					this.times[j] -= dt;
					if (this.times[j] < 0f)
					{
						this.times[j] = 0f;
					}
				}
				building.ResetYield();
				this.floodTime += dt * 0.5f;
				if (this.floodTime > 1f)
				{
					this.floodTime = 1f;
				}
			}
			else
			{
				this.floodTime -= dt * 0.5f;
				if (this.floodTime < 0f)
				{
					this.floodTime = 0f;
				}
				building.PauseYield = false;
				// Growth is dt over the full yield interval, scaled by fertility and staffing.
				// Bonus 2 gives Clamp01(0.6 + 0.4) = 1, bonus 0 gives 0.6 and bonus -1 gives 0.4,
				// so a fully staffed field with bonus 0 needs about 1.67 intervals to reach 1.
				float growth = dt / building.GetTotalYieldInterval() * Mathf.Clamp01(0.6f + this.bonus * 0.2f) * building.GetWorkerPercent();
				for (int k = 0; k < this.columns; k++)
				{
					this.times[k] += growth;
				}
			}
			// On the first non-winter tick after a winter tick, leftover wheat plus what the first
			// job's worker carries is booked as rotten and the stack is emptied. seasonLastUpdate
			// starts as Winter, so this also runs on the first built tick outside winter.
			if (this.seasonLastUpdate == Weather.Season.Winter)
			{
				if (this.HayStack.AvailableAmount().Get(FreeResourceType.Wheat) > 0)
				{
					Player.inst.keep.SetAdvisorMessage("croprot");
					int rotten = this.HayStack.AvailableAmount().Get(FreeResourceType.Wheat);
					rotten += ((building.jobs[0].employee != null) ? building.jobs[0].employee.CarryingCount() : 0);
					Player.inst.currConsumption.foodRot += rotten;
					ResourceTextStackManager.inst.ShowResourceAmount(this, building.Center(), FreeResourceType.Wheat, -rotten, -1f);
				}
				this.HayStack.Clear();
			}
		}
		Vector3 localPosition = this.flood.localPosition;
		// The flood plane moves from y -0.1 when dry to 0.005 when fully flooded.
		localPosition.y = Mathf.Lerp(-0.1f, 0.005f, this.floodTime);
		this.flood.localPosition = localPosition;
		float margin = 0.04f;
		float columnSpacing = building.size.x * 0.5f;
		// Rows spread over the building depth minus 0.34, divided by rows - 1 so the first and
		// last rows sit at the ends; this needs at least two rows.
		float rowSpacing = (building.size.z - (0.3f + margin)) / (this.rows - 1);
		for (int l = 0; l < this.columns; l++)
		{
			for (int m = 0; m < this.rows; m++)
			{
				int cropIndex = l * this.rows + m;
				float maxHeight = 0.33f;
				// Height rises with column growth by up to 0.33 above -0.2, and each crop index
				// adds 0.01 so the models stagger. For example, growth 0.5 at index 3 gives -0.2 +
				// 0.165 + 0.03 = -0.005.
				float height = -0.2f + Mathf.Clamp(this.times[l] * maxHeight + cropIndex * 0.01f, 0f, maxHeight);
				this.crop[cropIndex].localPosition = new Vector3(this.xStartOffset + l * columnSpacing, height, this.zStartOffset + m * rowSpacing);
				Vector3 localScale = this.crop[cropIndex].localScale;
				localScale.z = Mathf.SmoothStep(0f, 1f, this.times[l]) * 0.1f;
				this.crop[cropIndex].localScale = localScale;
			}
		}
		this.seasonLastUpdate = Weather.inst.season;
	}

	public void OnAnyBuildingAdded(Building b)
	{
		// The recount waits a random 0 to 1 second, so fields reacting to one building event do
		// not all recount in the same frame.
		base.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	public void OnAnyBuildingRemoved(Building b)
	{
		base.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	private void OnAnyBuildingOpenClose(Building b)
	{
		base.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	private void OnAnyBuildingFinishedBuilt(Building b)
	{
		base.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	private void RefreshBonuses()
	{
		Building building = base.GetComponent<Building>();
		this.windmillRadius = 0;
		// windmillRadius becomes the number of built, open windmills whose zone holds this field's
		// cell; each one adds 3 wheat.
		ArrayExt<Building> windmills = Player.inst.GetBuildingList("windmill");
		if (windmills != null)
		{
			for (int i = 0; i < windmills.Count; i++)
			{
				Building windmill = windmills.data[i];
				if (windmill.UniqueName == "windmill" && windmill.IsBuilt() && windmill.IsOpen() && windmill.GetComponent<Windmill>().InZone(building.GetCell()))
				{
					this.windmillRadius++;
				}
			}
		}
	}

	private void timeReset()
	{
		if (this.times != null)
		{
			for (int i = 0; i < this.times.Length; i++)
			{
				this.times[i] = 0f;
			}
		}
	}

	private void UpdateYieldBonus()
	{
		Cell cell = base.GetComponent<Building>().GetCell();
		this.bonus = cell.fertile;
	}

	string IOutputInfo.GetUnit()
	{
		return "Per Year";
	}

	public string GetTitle()
	{
		return "食物产出：";
	}

	private float BaseYearly()
	{
		return base.GetComponent<Building>().Yield.Get(FreeResourceType.Wheat);
	}

	public string GetNum()
	{
		Building building = base.GetComponent<Building>();
		// Staffing scales only the base and windmill part, while fertility and skill are added in
		// full. For example, base 10, one windmill, half staff, bonus 1 and no skill give 0.5 * 13
		// + 2 = 8.5 against a full 15.
		float staffedYield = building.GetWorkerPercent() * (this.BaseYearly() + this.windmillRadius * 3);
		return (staffedYield + this.bonus * this.fertilityBonus + this.skillBonus).ToString() + "/" + (this.BaseYearly() + this.bonus * this.fertilityBonus + this.skillBonus + this.windmillRadius * 3).ToString();
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		int baseYield = (int)this.BaseYearly();
		string text = "基础产出：" + baseYield.ToString() + "\n";
		// Besides the negative case, only the exact values 0, 1 and 2 get a fertility label. The
		// number after it is fertilityBonus * bonus, shown with a plus sign unless it is negative.
		if (this.bonus < 0f)
		{
			text += "废土";
		}
		if (this.bonus == 0f)
		{
			text += "低肥沃度";
		}
		if (this.bonus == 1f)
		{
			text += "中肥沃度";
		}
		if (this.bonus == 2f)
		{
			text += "高肥沃度";
		}
		if (this.bonus >= 0f)
		{
			text = text + " +" + ((int)(this.fertilityBonus * this.bonus)).ToString();
		}
		else
		{
			text = text + " " + ((int)(this.fertilityBonus * this.bonus)).ToString();
		}
		if (this.skillBonus > 0f)
		{
			text += "\nMaster workers: +2 ";
		}
		if (this.windmillRadius > 0)
		{
			text = text + "\nWindmill nearby: +" + (this.windmillRadius * 3).ToString();
		}
		return text;
	}

	string IOutputInfo.GetError()
	{
		if (this.flooded)
		{
			return "由于暴雨造成水淹。丰收损失。";
		}
		return null;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}

	public void OnWeatherChanged(Weather.WeatherType type)
	{
		if (type == Weather.WeatherType.HeavyRain)
		{
			// Range(0, 100) returns 0 to 99, so 24 of 100 rolls flood the field. Every heavy-rain
			// change rolls again and can also clear an existing flood.
			this.flooded = (UnityEngine.Random.Range(0, 100) > 75);
		}
	}

	private void OnAddJobs(Building b)
	{
		// Adds harvester jobs until there is one per worker needed for full yield, keeping the
		// existing jobs.
		while (b.WorkersForFullYield > b.jobs.Count)
		{
			HarvesterJob harvesterJob = new HarvesterJob(b);
			harvesterJob.freeResourceType = FreeResourceType.Wheat;
			JobSystem.inst.AddNewJob(harvesterJob);
			b.jobs.Add(harvesterJob);
		}
	}

	private void DeferredYield()
	{
		float wheat = this.deferredYield.Get(FreeResourceType.Wheat);
		if (wheat > 0f)
		{
			this.skillBonus = base.GetComponent<Building>().DoSkillBonus() ? 2 : 0;
			this.UpdateYieldBonus();
			// Skill, fertility and windmill bonuses are doubled while the Crops streamer bonus is
			// active. For example, yield 10, bonus 1, skill 2 and one windmill give 10 + 7 = 17,
			// or 24 when doubled.
			wheat += (this.fertilityBonus * this.bonus + this.skillBonus + this.windmillRadius * 3) * ((StreamerUI.inst.activeBonus != TwitchBonuses.Crops) ? 1 : 2);
			Player.inst.currProduction.foodFarm += wheat;
			this.HayStack.Add((int)wheat);
			Building building = base.GetComponent<Building>();
			ResourceTextStackManager.inst.ShowResourceAmount(this, building.Center(), FreeResourceType.Wheat, (int)wheat, -1f);
			foreach (Job job in building.jobs)
			{
				// Every non-null job here is cast to HarvesterJob and told a harvest happened.
				if (job != null)
				{
					((HarvesterJob)job).Harvest();
				}
			}
		}
		// Growth is reset after every deferred yield, even one with no wheat.
		this.timeReset();
	}

	private void OnYieldResources(ResourceAmount Yield)
	{
		// The amount is held until DeferredYield runs up to one second later, and a second yield
		// before then replaces it.
		this.deferredYield = Yield;

		base.Invoke("DeferredYield", UnityEngine.Random.Range(0f, 1f));
	}

	private Weather.Season seasonLastUpdate = Weather.Season.Winter;

	public int fertilityBonus = 2;

	public int rows = 5;

	public int columns = 2;

	private int windmillRadius;

	public GameObject CropPrefab;

	public Transform transformRoot;

	public ResourceStack HayStack;

	private bool flooded;

	public Transform flood;

	private float skillBonus;

	private float[] times;

	private Transform[] crop;

	public Material floodMaterial;

	private float floodTime;

	public float zStartOffset;

	public float xStartOffset;

	private float bonus;

	private ResourceAmount deferredYield;

	// This class contains data used for persistent savegames.
	[System.Serializable]
	public class FieldSaveData : SaveClass<Field, Field.FieldSaveData>
	{
		public override Field.FieldSaveData Pack(Field obj)
		{
			// Stores the growth array and the stack's count; the flooded flag and the bonuses are
			// not stored.
			this.floodTime = obj.floodTime;
			this.times = obj.times;
			this.stackCount = obj.HayStack.Count();
			return this;
		}

		public override Field Unpack(Field obj)
		{
			obj.floodTime = this.floodTime;
			obj.times = this.times;
			// Adds the saved count to whatever the stack already holds.
			obj.HayStack.Add(this.stackCount);
			return obj;
		}

		public float[] times;

		private int stackCount;

		private float floodTime;
	}
}
