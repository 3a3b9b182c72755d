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
		FreeResource result = this.AppleStack.ProvideResource(type);
		return result;
	}


	string IOutputInfo.GetError()
	{
		return null;
	}

	private float BaseYearly()
	{
		return this.b.Yield.Get(FreeResourceType.Wheat);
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
		float num = this.b.GetWorkerPercent() * this.BaseYearly();
		return ((int)(num + this.bonus * (float)this.fertilityBonus + (float)this.skillBonus)).ToString() + "/" + ((int)(this.BaseYearly() + this.bonus * (float)this.fertilityBonus + (float)this.skillBonus)).ToString();
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		int num = (int)this.BaseYearly();
		string text = "基础产出：" + num.ToString() + "\n";
		text += "Fertility Bonus: +";
		text += ((int)(this.bonus * (float)this.fertilityBonus)).ToString();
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
		int num = 0;
		foreach (object obj in this.treeContainer)
		{
			Transform transform = (Transform)obj;
			this.fruits[num].ResetSharedMaterials();
			Transform child = transform.GetChild(1);
			child.GetChild(0).GetComponent<MeshRenderer>().material = this.sharedOrchardWoodMat;
			num++;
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
		this.b = base.GetComponent<Building>();
		float num = 0f;
		foreach (object obj in this.treeContainer)
		{
			Transform transform = (Transform)obj;
			GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.treePrefab, Vector3.zero, Quaternion.identity, transform);
			GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(this.postPrefab, Vector3.zero, Quaternion.identity, transform);
			gameObject.transform.localPosition = Vector2.zero;
			gameObject2.transform.localPosition = Vector2.zero;
			gameObject.transform.localScale = Vector3.zero;
			transform.GetChild(0).rotation = Quaternion.Euler(0f, num, 0f);
			OrchardFruit component = transform.GetChild(0).GetComponent<OrchardFruit>();
			this.fruits.Add(component);
			component.SetFruitScale(Vector3.zero);
			num += 90f;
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
		this.bonus = 0f;
		base.GetComponent<Building>().ForEachTileInBounds(delegate(int x, int z, Cell cell)
		{
			this.bonus += cell.fertile;
		});
	}



	private float MatureTime()
	{
		float num = (float)this.YearsToMature * Weather.inst.TimeInYear();
		if (num <= 0f)
		{
			num = 0.01f;
		}
		return num;
	}

	private void UpdateTreeScale()
	{
		float num = Mathf.Clamp01(this.lifeTime / this.MatureTime());
		Vector3 localScale = new Vector3(num, num, num);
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
		this.b.YieldInterval = Weather.inst.GetSummerTime();
		if (!this.b.IsBuilt())
		{
			return;
		}
		if (this.lifeTime < this.MatureTime())
		{
			this.UpdateTreeScale();
		}
		if (this.b.IsOpen())
		{
			this.lifeTime += Time.deltaTime;
		}
		if (Weather.inst.season == Weather.Season.Winter || !this.IsOrchardMature())
		{
			if (this.b.GetYieldProgress() > 0.05f)
			{
				this.b.DoYield();
			}
			this.b.PauseYield = true;
		}
		else
		{
			this.b.PauseYield = false;
			float num = this.b.GetYieldProgress() * this.b.GetWorkerPercent();
			Vector3 b = new Vector3(num, num, num);
			for (int i = 0; i < this.fruits.Count; i++)
			{
				this.fruits[i].SetFruitScale(b);
			}
			if (this.seasonLastUpdate == Weather.Season.Winter)
			{
				if (this.AppleStack.AvailableAmount().Get(FreeResourceType.Wheat) > 0)
				{
					Player.inst.keep.SetAdvisorMessage("croprot");
				}
				int num2 = this.AppleStack.AvailableAmount().Get(FreeResourceType.Wheat);
				for (int j = 0; j < this.b.jobs.Count; j++)
				{
					num2 += ((this.b.jobs[j].employee != null) ? this.b.jobs[j].employee.CarryingCount() : 0);
				}
				Player.inst.currConsumption.foodRot += num2;
				ResourceTextStackManager.inst.ShowResourceAmount(this, this.b.Center(), FreeResourceType.Wheat, -num2, -1f);
				this.AppleStack.Clear();
			}
		}
		this.seasonLastUpdate = Weather.inst.season;
	}

	private void OnYieldResources(ResourceAmount Yield)
	{
		float num = (float)Yield.Get(FreeResourceType.Wheat);
		if (num > 0f)
		{
			this.skillBonus = (float)(base.GetComponent<Building>().DoSkillBonus() ? 3 : 0);
			this.UpdateYieldBonus();
			num += ((float)this.fertilityBonus * this.bonus + this.skillBonus) * (float)((StreamerUI.inst.activeBonus != TwitchBonuses.Crops) ? 1 : 2);
			Player.inst.currProduction.foodOrchard += num;
			this.AppleStack.Add((int)num);
			Building component = base.GetComponent<Building>();
			ResourceTextStackManager.inst.ShowResourceAmount(this, component.Center(), FreeResourceType.Wheat, (int)num, -1f);
			Vector3 zero = Vector3.zero;
			if (this.lifeTime > this.MatureTime())
			{
				for (int i = 0; i < this.fruits.Count; i++)
				{
					this.fruits[i].SetFruitScale(zero);
				}
			}
			for (int j = 0; j < component.jobs.Count; j++)
			{
				if (component.jobs[j] != null)
				{
					((component.jobs[j] as HarvesterJob)).Harvest();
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

	private Building b;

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
