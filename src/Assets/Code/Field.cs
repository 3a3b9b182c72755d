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
		FreeResource result = this.HayStack.ProvideResource(type);
		return result;
	}

	private void Awake()
	{
		this.crop = new Transform[this.rows * this.columns];
		for (int i = 0; i < this.crop.Length; i++)
		{
			this.crop[i] = UnityEngine.Object.Instantiate<GameObject>(this.CropPrefab).transform;
			this.crop[i].SetParent(this.transformRoot, false);
		}
		if (this.times == null)
		{
			this.times = new float[this.columns];
		}
	}

	private void OnInit()
	{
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
		Building component = base.GetComponent<Building>();
		if (!component.IsBuilt())
		{
			return;
		}
		if (Weather.inst.season == Weather.Season.Winter)
		{
			this.flooded = false;
			if (component.GetYieldProgress() > 0.05f)
			{
				component.DoYield();
			}
			component.PauseYield = true;
			for (int i = 0; i < this.columns; i++)
			{
				this.times[i] = 0f;
			}
		}
		else
		{
			if (this.flooded)
			{
				component.PauseYield = true;
				for (int j = 0; j < this.columns; j++)
				{
					this.times[j] -= dt;
					if (this.times[j] < 0f)
					{
						this.times[j] = 0f;
					}
				}
				component.ResetYield();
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
				component.PauseYield = false;
				float d = dt / component.GetTotalYieldInterval() * Mathf.Clamp01(0.6f + this.bonus * 0.2f) * component.GetWorkerPercent();
				for (int k = 0; k < this.columns; k++)
				{
					float[] array = this.times;
					int num = k;
					array[num] += d;
				}
			}
			if (this.seasonLastUpdate == Weather.Season.Winter)
			{
				if (this.HayStack.AvailableAmount().Get(FreeResourceType.Wheat) > 0)
				{
					Player.inst.keep.SetAdvisorMessage("croprot");
					int num2 = this.HayStack.AvailableAmount().Get(FreeResourceType.Wheat);
					num2 += ((component.jobs[0].employee != null) ? component.jobs[0].employee.CarryingCount() : 0);
					Player.inst.currConsumption.foodRot += num2;
					ResourceTextStackManager.inst.ShowResourceAmount(this, component.Center(), FreeResourceType.Wheat, -num2, -1f);
				}
				this.HayStack.Clear();
			}
		}
		Vector3 localPosition = this.flood.localPosition;
		localPosition.y = Mathf.Lerp(-0.1f, 0.005f, this.floodTime);
		this.flood.localPosition = localPosition;
		float num3 = 0.04f;
		float num4 = component.size.x * 0.5f;
		float num5 = (component.size.z - (0.3f + num3)) / (float)(this.rows - 1);
		for (int l = 0; l < this.columns; l++)
		{
			for (int m = 0; m < this.rows; m++)
			{
				int num6 = l * this.rows + m;
				float num7 = 0.33f;
				float num8 = -0.2f + Mathf.Clamp(this.times[l] * num7 + (float)num6 * 0.01f, 0f, num7);
				this.crop[num6].localPosition = new Vector3(this.xStartOffset + (float)l * num4, num8, this.zStartOffset + (float)m * num5);
				Vector3 localScale = this.crop[num6].localScale;
				localScale.z = Mathf.SmoothStep(0f, 1f, this.times[l]) * 0.1f;
				this.crop[num6].localScale = localScale;
			}
		}
		this.seasonLastUpdate = Weather.inst.season;
	}

	public void OnAnyBuildingAdded(Building b)
	{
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
		Building component = base.GetComponent<Building>();
		this.windmillRadius = 0;
		ArrayExt<Building> buildingList = Player.inst.GetBuildingList("windmill");
		if (buildingList != null)
		{
			for (int i = 0; i < buildingList.Count; i++)
			{
				Building building = buildingList.data[i];
				if (building.UniqueName == "windmill" && building.IsBuilt() && building.IsOpen() && building.GetComponent<Windmill>().InZone(component.GetCell()))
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
		Building component = base.GetComponent<Building>();
		float num = component.GetWorkerPercent() * (this.BaseYearly() + (float)(this.windmillRadius * 3));
		return (num + this.bonus * (float)this.fertilityBonus + this.skillBonus).ToString() + "/" + (this.BaseYearly() + this.bonus * (float)this.fertilityBonus + this.skillBonus + (float)(this.windmillRadius * 3)).ToString();
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		int num = (int)this.BaseYearly();
		string text = "基础产出：" + num.ToString() + "\n";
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
			text = text + " +" + ((int)((float)this.fertilityBonus * this.bonus)).ToString();
		}
		else
		{
			text = text + " " + ((int)((float)this.fertilityBonus * this.bonus)).ToString();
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
			this.flooded = (UnityEngine.Random.Range(0, 100) > 75);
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

	private void DeferredYield()
	{
		ResourceAmount resourceAmount = this.deferredYield;
		float num = (float)resourceAmount.Get(FreeResourceType.Wheat);
		if (num > 0f)
		{
			this.skillBonus = (float)(base.GetComponent<Building>().DoSkillBonus() ? 2 : 0);
			this.UpdateYieldBonus();
			num += ((float)this.fertilityBonus * this.bonus + this.skillBonus + (float)(this.windmillRadius * 3)) * (float)((StreamerUI.inst.activeBonus != TwitchBonuses.Crops) ? 1 : 2);
			Player.inst.currProduction.foodFarm += num;
			this.HayStack.Add((int)num);
			Building component = base.GetComponent<Building>();
			ResourceTextStackManager.inst.ShowResourceAmount(this, component.Center(), FreeResourceType.Wheat, (int)num, -1f);
			foreach (Job job in component.jobs)
			{
				if (job != null)
				{
					((HarvesterJob)job).Harvest();
				}
			}
		}
		this.timeReset();
	}

	private void OnYieldResources(ResourceAmount Yield)
	{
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
			this.floodTime = obj.floodTime;
			this.times = obj.times;
			this.stackCount = obj.HayStack.Count();
			return this;
		}

		public override Field Unpack(Field obj)
		{
			obj.floodTime = this.floodTime;
			obj.times = this.times;
			obj.HayStack.Add(this.stackCount);
			return obj;
		}

		public float[] times;

		private int stackCount;

		private float floodTime;
	}
}
