/*
 * Runs one pooled fire on a map cell. Init marks the cell, or every tile of its top structure, as
 * busy. It creates fightersPerTile FireFighter jobs per tile and starts the burning sound and a
 * two-stage particle tween. Update advances burnTime: after spreadTime (a third of burnoutTime) it
 * makes one ignition roll per neighbor, and after burnoutTime it burns out and may wreck what
 * stands there. Once fighters drive life to zero it goes out without damage. Burnout removes the
 * jobs and schedules Release; Shutdown kills the tween and clears the busy marks.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using Assets.Code;
using Assets.Code.Jobs;

public class Fire : PooledObject, IEmployer
{
	public Building RubblePrefab;
	/// <summary>
	/// Seconds since Init; compared each frame against spreadTime and burnoutTime.
	/// </summary>
	private float burnTime;
	/// <summary>
	/// Target volume that Update eases burnSound toward: 1 while burning, 0 after Burnout.
	/// </summary>
	private float burnInternalVolume;
	/// <summary>
	/// Time at which neighbors are rolled; set to infinity after the roll so spreading happens only
	/// once per fire.
	/// </summary>
	private float spreadTime;
	private bool dying;
	private ParticleSystem fireParticles;
	private Sequence emissionSequence;
	private Cell cell;
	/// <summary>
	/// NaN until the first Init reads the prefab's emission rate; Init then zeroes the rate, so a
	/// reused pooled fire must not read it again.
	/// </summary>
	private float startingEmissionRate = float.NaN;

	/// <summary>
	/// Runs from 1 at Init down toward 0 as fighters call ContributeToExtinguish; at 0 or below the
	/// fire is put out.
	/// </summary>
	public float life = 1.0f;

	public float castleChance;

	/// <summary>
	/// Recomputed in Init as fightersPerTile times the number of tiles marked busy.
	/// </summary>
	private int maxFighters = 5;
	internal List<Job> FireFightingJobs = new List<Job>();

	public int fightersPerTile = 4;

	public MinMax BurnoutTimeRange = new MinMax(8.0f, 15.0f);
	private float burnoutTime = 15.0f;

	private float putOutTimeAtMaxFight = 7.0f; // after 7 seconds, fire will be put out if ENOUGH fighters are around
	public float burnMaxVolume = 0.35f;
	/// <summary>
	/// Seconds a full volume change takes, since Update moves volume by deltaTime divided by this:
	/// 2 fades in over 2 s, 3 fades out over 3 s.
	/// </summary>
	private float burnSoundFadeSpeed = 1.0f;
	private SfxHandle burnSound = new SfxHandle(null, 0.0f);

	public float forestChance = 0.5f;
	public float meadowChance = 0.2f;

	/// <summary>
	/// Negative means use the matching public chance; zero or more replaces it when rolling
	/// neighbors.
	/// </summary>
	internal float overrideForestChance = -1;
	internal float overrideCastleChance = -1;
	internal float overrideMeadowChance = -1;
	internal float overrideBuildingChance = -1;

	/// <summary>
	/// Reused buffer that GetNeighborCells fills; null entries are skipped.
	/// </summary>
	private Cell[] scratchNeighbors = new Cell[4];

	public OneOffEffect putOutEffect;

	public bool IsOpen()
	{
		return true;
	}

	public Vector3 GetPositionForPerson(Villager p)
	{
		return transform.position;
	}

	public void OnAssigned(Villager p)
	{
		p.SetWorkPosition(GetPositionForPerson(p));
	}

	public void OnUnAssigned()
	{
	}

	string IEmployer.GetUsedSkill()
	{
		return string.Empty;
	}

	public Fire Create(Vector3 p, Quaternion r)
	{
		return Alloc(p, r) as Fire;
	}


	[System.Serializable]
	public class FireSaveData : SaveClass<Fire, FireSaveData>
	{
		public float spreadTime;
		public bool dying;
		public SerializableVector3 pos;
		public float burnTime;
		public float life;

		public override FireSaveData Pack(Fire f)
		{
			spreadTime = f.spreadTime;
			dying = f.dying;
			pos = f.cell.Position;
			burnTime = f.burnTime;
			life = f.life;
			return this;
		}
		public override Fire Unpack(Fire f)
		{

			f.spreadTime = spreadTime;
			f.dying = dying;
			f.burnTime = burnTime;
			f.life = life;
			return f;
		}
	}

	public bool Dying { get { return dying; } }

	public Cell Cell { get { return cell; } }

	/// <summary>
	/// True when the count of jobs holding an employee equals maxFighters.
	/// </summary>
	public bool FullOfFighters()
	{
		return (ActiveFighters() == maxFighters);
	}

	public int ActiveFighters()
	{
		int active = 0;
		for (int i = 0; i < FireFightingJobs.Count; ++i)
		{
			if (FireFightingJobs[i].employee != null)
				active++;
		}
		return active;
	}

	public override void Init()
	{
		cell = World.inst.GetCellData(transform.position);
		if (!fireParticles) // can despawn
			fireParticles = transform.Find("FireParticles").gameObject.GetComponent<ParticleSystem>();
		if (float.IsNaN(startingEmissionRate))
			startingEmissionRate = fireParticles.emissionRate;
		// Adds a nonnegative length taken from the top structure's size, so structure fires burn
		// at least as long as the random roll.
		burnoutTime = BurnoutTimeRange.Rand();
		if (cell.TopStructure)
			burnoutTime += cell.TopStructure.size.xz().magnitude;
		burnTime = 0.0f;
		life = 1.0f;
		dying = false;
		transform.parent = FireManager.inst.fireContainer.transform;
		fireParticles.Play(true);
		transform.localScale = new Vector3(1, 1, 1);
		// Counts tiles marked busy; e.g. a structure covering 6 tiles gives 6 × 4 = 24 fighter
		// jobs.
		int tileSum = 0;
		if (cell.OccupyingStructure.Count > 0)
		{
			Building b = cell.TopStructure;
			Vector3 boundsSize = b.GetBounds();
			boundsSize.y = 0.0f;
			b.ForEachTileInBounds((int x, int z, Cell c) => { c.AddBusy(this); ++tileSum;});

			Vector3 shift = new Vector3(0, b.size.y * 0.5f, 0);
			// don't do this for roads... messes up their transition height
			if (b.GetComponent<Road>())
				shift = Vector3.zero;
			transform.position = b.Center() - boundsSize * 0.5f + shift;
			transform.localScale = new Vector3(boundsSize.x, 0, boundsSize.z);
			transform.position = cell.TopStructure.transform.position;
		}
		else
		{
			cell.AddBusy(this);
			tileSum = 1;
		}
		maxFighters = fightersPerTile * tileSum;
		// Each job goes to the JobSystem and into FireFightingJobs so Burnout can remove them all.
		for(int i = 0; i < maxFighters; ++i)
		{
			var job = new FireFighter(this);
			JobSystem.inst.AddNewJob(job);
			FireFightingJobs.Add(job);
		}
		// E.g. a 12 s burnout spreads at 4 s.
		spreadTime = burnoutTime / 3.0f;
		SfxSystem.inst.PlayFromBank("FireStart", transform.position);
		burnSound = SfxSystem.inst.PlayFromBank("BuildingFire", transform.position);
		// Start the loop at a random point at zero volume; Update fades it up to 1 over
		// burnSoundFadeSpeed seconds.
		burnSound.Time = burnSound.Length * Random.value;
		burnSound.Volume = 0;
		burnInternalVolume = 1;
		burnSoundFadeSpeed = 2;
		fireParticles.emissionRate = 0;
		// Emission ramps from 0 to the starting rate over spreadTime, then sinks to 20% of it by
		// burnoutTime; with 12 s it is full at 4 s and at 20% at 12 s.
		emissionSequence = DOTween.Sequence();
		emissionSequence.Append(
			DOTween.To(() => fireParticles.emissionRate, (float r) => { fireParticles.emissionRate = r; }, startingEmissionRate, spreadTime)
		);
		emissionSequence.Append(
			DOTween.To(() => fireParticles.emissionRate, (float r) => { fireParticles.emissionRate = r; }, startingEmissionRate * 0.2f, burnoutTime - spreadTime)
		);
		// Gravity grows as emission drops below the start, up to 0.02 at zero, and emission is
		// scaled by life so a fire being fought dims.
		emissionSequence.OnUpdate(() => {
			fireParticles.gravityModifier = (1.0f - (fireParticles.emissionRate / startingEmissionRate)) * 0.02f;
			fireParticles.emissionRate *= life;
		});
	}

	/// <summary>
	/// Runs once, guarded by dying. Removes every fighter job, stops the particles, fades the sound
	/// out over 3 s and calls Release after 5 s. With burndown, trees on the cell are deleted and
	/// its type cleared, and any top structure is wrecked and logged.
	/// </summary>
	private void Burnout(bool burndown)
	{
		if (dying) return;
		for (int i = 0; i < FireFightingJobs.Count; ++i)
			JobSystem.inst.RemoveJob(FireFightingJobs[i]);
		FireFightingJobs.Clear();
		// will fade out emitter
		Invoke("Release", 5.0f);
		dying = true;

		fireParticles.Stop(true);

		burnInternalVolume = 0;
		burnSoundFadeSpeed = 3;
		if (burndown)
		{
			if (cell.TreeAmount > 0)
			{
				TreeSystem.inst.DeleteTreesAt(cell);
				cell.Type = ResourceType.None;
			}

			if (cell.OccupyingStructure.Count > 0)
			{
				Building b = cell.TopStructure;
				string name = b.FriendlyName;

				Vector3 center = b.Center();
				World.inst.WreckBuilding(b);
				KingdomLog.TryLog("firewreck", "Fire has claimed a " + name, KingdomLog.LogStatus.Warning, 0f, center);
			}
		}
	}

	/// <summary>
	/// Each call removes dt / (maxFighters × 7) of life, so maxFighters fighters calling every
	/// frame finish in 7 s; e.g. 2 of 4 fighters take 14 s.
	/// </summary>
	public void ContributeToExtinguish()
	{
		life -= ((1.0f / maxFighters) * Time.deltaTime) / putOutTimeAtMaxFight;
	}

	// This function runs once per frame
	private void Update()
	{
		burnTime += Time.deltaTime;
		// Restart the loop if it stopped, carrying over the current volume.
		if (!burnSound.Active)
			burnSound = SfxSystem.inst.PlayFromBank("BuildingFire", transform.position, new SfxParamsOverride { volume = burnSound.Volume });
		burnSound.Volume = Mathf.MoveTowards(burnSound.Volume, burnInternalVolume, (Time.deltaTime / burnSoundFadeSpeed));
		if (!dying)
		{
			if (burnTime > spreadTime)
			{
				spreadTime = float.PositiveInfinity;
				 // Well protection p scales each chance by (1 − p); e.g. p = 0.5 halves a 0.5
				 // forest chance to 0.25.
				 float wellProtection = Well.GetProtectionPercentageOfCell(cell);
				// Figure out which neighbors we should start fires on.
				World.inst.GetNeighborCells(cell, ref scratchNeighbors);
				for (int i = 0; i < scratchNeighbors.Length; ++i)
				{
					if (scratchNeighbors[i] == null)
						continue;
					// Trees use the forest chance and an empty cell the meadow chance; a structure
					// overrides either with the castle chance or its own fireChance. Anything else
					// stays 0.
					float thisChance = 0f;
					if (scratchNeighbors[i].TreeAmount > 0)
					{
						thisChance = overrideForestChance >= 0 ? overrideForestChance : this.forestChance;
					}
					else if (scratchNeighbors[i].Type == ResourceType.None)
					{
						thisChance = overrideMeadowChance >= 0 ? overrideMeadowChance : this.meadowChance;
					}
					if (scratchNeighbors[i].OccupyingStructure.Count > 0)
					{
						if (scratchNeighbors[i].TopStructure.GetComponent<CastleBlock>())
							thisChance = overrideCastleChance >= 0 ? overrideCastleChance : this.castleChance;
						else
							thisChance = overrideBuildingChance >= 0 ? overrideBuildingChance : scratchNeighbors[i].TopStructure.fireChance;
					}
					thisChance *= (1.0f - wellProtection);
					// Any weather other than None subtracts 0.25, so a 0.2 meadow chance becomes
					// negative and never beats Random.value.
					if (Weather.inst.currentWeather != Weather.WeatherType.None)
						thisChance -= 0.25f;
					if (Random.value < thisChance)
						FireManager.inst.StartFireAt(scratchNeighbors[i], -1, -1, -1, -1);
				}
			}

			if (burnTime > burnoutTime)
			{
				// Castle blocks and the keep only burn out; other cells are burned down.
				Burnout(!cell.TopStructureIs<CastleBlock>() && !cell.TopStructureIs<Keep>());
			}

			// Put out by fighters: nothing is burned down and the put-out effect plays.
			if (life <= 0.0f)
			{
				Burnout(false);
				putOutEffect.CreateAndPlay(transform.position);
			}
		}
	}

	public override void Shutdown()
	{
		emissionSequence.Kill();
		fireParticles.Stop(false);
		// Clears the same tiles Init marked only while the cell still holds that structure.
		if(cell.OccupyingStructure.Count > 0)
		{
			cell.TopStructure.ForEachTileInBounds((int x, int z, Cell c) => {c.RemoveBusy(this);});
		}
		else
			cell.RemoveBusy(this);
	}

	void OnDrawGizmos()
	{
		// Draws only for the main camera; the sphere radius shrinks with life, 0.5 at full.
		if (Camera.current != Camera.main)
			return;

		Gizmos.color = Color.red;
		Gizmos.DrawWireSphere(cell.Center, life * 0.5f);
	}
}
