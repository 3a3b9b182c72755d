/*
 * Drives one villager, covering its walking, bobbing animation, carried resources, thoughts,
 * skills, job and home links, and save data. UpdateMind runs every frame. It moves the villager
 * along travelPath and animates the bounce, then about twice a second calls FixedTick to update
 * speed, thoughts and skills. MoveTo fills travelPath, which UpdateMind uses up. Carried
 * FreeResource items are stacked under ShoulderMount, and their Holder property switches their
 * registration as providers.
 */
using Assets;
using Assets.Code;
using Assets.Code.Interface;
using Assets.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using static UnitSystem;
using UnityEngine;
using DG.Tweening;

public class Villager : PooledObject, IResourceCarrier
{
    public string name = string.Empty;
    public Guid guid;
    internal IResidence home;
    internal Job job;
    public float hunger;

    internal bool paralyzed;

    [Serializable]
    public class VillagerSaveData : SaveClass<Villager, VillagerSaveData>
    {
        public VillagerSaveData()
        {
        }

        /// <summary>
        /// OnDeserializing runs before the stored fields are read. A save without the version-2
        /// life and timeAlive fields keeps these random values, while a newer save overwrites them.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void SetDefaults(System.Runtime.Serialization.StreamingContext sc)
        {
            float yearDuration = Weather.inst.TimeInYear();
            life = yearDuration * UnityEngine.Random.Range(2, 60);
            timeAlive = yearDuration * UnityEngine.Random.Range(15, 30);
        }

        public float hunger;
        public Guid guid;
        public float age;
        public SerializableVector3 pos;
        public SerializableVector3 workPos;
        public bool sick;
        public float sickTime;
        public List<Skill> skills;
        public string name = string.Empty;
        public int carryCount;
        public FreeResourceType carryType;

        [OptionalField(VersionAdded=2)]
        public float life;

        [OptionalField(VersionAdded = 2)]
        public float timeAlive;


        /// <summary>
        /// carryCount records every held item, but carryType takes only the first item's type. This
        /// pair is all that Unpack needs to rebuild the load.
        /// </summary>
        public override VillagerSaveData Pack(Villager v)
        {
            hunger = v.hunger;
            guid = v.guid;
            pos = v.pos;
            workPos = v.workPosition;
            sick = v.sick;
            sickTime = v.sickTime;
            skills = new List<Skill>();
            for (int i = 0; i < v.skills.Count; i++)
            {
                skills.Add(v.skills.data[i]);
            }

            name = v.name;

            carryCount = v.HeldResources.Count;
            if (carryCount > 0)
            {
                carryType = v.HeldResources[0].type;
            }

            life = v.life;
            timeAlive = v.timeAlive;

            return this;
        }

        public override Villager Unpack(Villager v)
        {
            v.hunger = hunger;
            v.guid = guid;
            v.TeleportTo(pos);
            v.workPosition = workPos;
            v.sick = sick;
            v.sickTime = sickTime;
            // Each skill's nameHash is computed again from its name, because UpdateSkills and
            // FindSkill look skills up by hash only.
            for (int i = 0; i < skills.Count; i++)
            {
                v.skills.Add(skills[i]);
                v.skills.data[i].nameHash = v.skills.data[i].name.GetHashCode();
            }

            v.name = name;

            // Builds new pooled resources of the saved type at the villager's position and picks
            // them up without sound.
            for (int i = 0; i < carryCount; i++)
            {
                v.PickupResource(FreeResourceManager.inst.GetPrefabFor(carryType).Create(v.pos), false);
            }

            v.life = life;
            v.timeAlive = timeAlive;

            return v;
        }
    }

    public bool sick;
    public float sickTime;
    internal float timeAlive;
    internal float life;
    internal int missedMeal;
    internal Cell cell;
    public Vector3 pos;

    public GameObject Item;
    public GameObject Hose;

    //job tools
    public GameObject Hammer;
    public GameObject Axe;
    public GameObject Pick;
    public GameObject Hoe;
    //costume
    public GameObject DoctorOutfit;
    public GameObject FarmerOutfit;

    public GameObject ShoulderMount;
    private Vector3 workPosition;

    public float bounceSpeed = 3.0f;
    public float bounceMagnitude = 0.5f;

    private Vector3 desiredDirection;
    private Vector3 stoppedDirection;

    private const float defaultSpeed = 1f;
    private float activeRotationalSpeed = 360f;
    private float activeSpeed = defaultSpeed;
    private float waterMult = 0.25f;

    private List<Vector3> travelPath = new List<Vector3>();

    private Unit armyUnit;

    public bool debugDrawPath = false;

    public string textThought = string.Empty;
    public ThoughtBubble thought;

    public Transform body;
    public Transform head;

    private Transform xform;
    private Transform animRootXform;
    private float textThoughtTime;

    public Assets.Code.ResourceAmount defaultCarryCapacity;
    private float learnRate = 0.001f;
    private List<Assets.FreeResource> HeldResources = new List<Assets.FreeResource>();

    private float happyThought = 0f;

    private float fixedTime;
    private float currAngle;
    private float totalTime;
    private static Quaternion scratchQuat;
    private Vector3 animRoot;
    /// <summary>
    /// Category hash that UpdateMind and UpdateSpeed compare against cell structures to spot paths.
    /// </summary>
    private int pathHash = "path".GetHashCode();
    public ArrayExt<Skill> skills = new ArrayExt<Skill>(5);

    public Villager Create(Vector3 p)
    {
        return Alloc(p) as Villager;
    }

    void Awake()
    {
        disableBuiltInTickable = true;
    }

    /// <summary>
    /// The lifespan is in game years, and the int Random.Range excludes its maximum. With a
    /// 600-second year, timeAlive ranges from 9000 to 17400 seconds and life from 24000 to 41400
    /// seconds. Hunger starts at a random point within one eating period.
    /// </summary>
    public override void Init()
    {
        float yearDuration = Weather.inst.TimeInYear();
        timeAlive = yearDuration * UnityEngine.Random.Range(15, 30);
        life = yearDuration * UnityEngine.Random.Range(40, 70);

        animRootXform = transform.GetChild(0);
        xform = transform;
        name = Assets.NameList.GetRandomName();
        totalTime = UnityEngine.Random.Range(0f, 10f);
        hunger = UnityEngine.Random.Range(0f, Player.inst.SecondsPerEat);
        guid = System.Guid.NewGuid();
        home = null;
        job = null;
        workPosition = Vector3.zero;
        body.GetComponent<MeshRenderer>().material = World.inst.villagerColors[UnityEngine.Random.Range(0, World.inst.villagerColors.Count())];
        head.GetComponent<MeshRenderer>().material = World.inst.villagerSkin[UnityEngine.Random.Range(0, World.inst.villagerSkin.Count())];


        // When the bubble is reused, it keeps its anchor and is only reset below.
        if (!thought) //A thought bubble may exist already if we are dealing with a loaded game
        {
            thought = Instantiate<ThoughtBubble>(Player.inst.thoughtPrefab);
            thought.anchorObj = transform;
        }

        thought.scaleMod = 0.7f;
        thought.SetVisible(false);

        textThought = string.Empty;
        missedMeal = 0;
        sick = false;
        sickTime = 0f;
        happyThought = 0f;
        paralyzed = false;
        travelPath.Clear();
        skills.Clear();
    }

    /// <summary>
    /// Any held resources go back to the pool, and the bubble is only hidden, not destroyed.
    /// </summary>
    public override void Shutdown()
    {
        thought.gameObject.SetActive(false);
        DestroyResources();
        base.Shutdown();
    }

    public IResidence Residence
    {
        get { return home; }
        set
        {
            home = value;
        }
    }

    public void HealSickness()
    {
        sick = false;
    }

    public void BecomeSick()
    {
        sick = true;
        sickTime = 0f;
    }

    /// <summary>
    /// The villager's GameObject stays inactive for as long as it belongs to an army unit.
    /// </summary>
    public Unit ArmyUnit
    {
        get { return armyUnit; }
        set
        {
            armyUnit = value;
            gameObject.SetActive((armyUnit == null));
        }
    }

    /// <summary>
    /// The Axe and Hammer are hidden even when there is no job. The employer and the job are told
    /// before both links are cleared.
    /// </summary>
    public void QuitJob(bool updateplacement = true)
    {
        //Stop Work...
        Axe.SetActive(false);
        Hammer.SetActive(false);

        if (job != null)
        {
            job.employer.OnUnAssigned();
            job.OnEmployeeQuit();
            job.employee = null;
            job = null;
            if (updateplacement)
            {
                UpdatePlacement();
            }
        }
    }

    /// <summary>
    /// The residence registers the villager first, and then the villager's own link is set.
    /// </summary>
    public void SetHome(IResidence home)
    {
        home.AddResident(this);
        Residence = home;
    }

    public void LeaveHome()
    {
        if (home != null)
        {
            home.RemoveResident(this);
        }
        Residence = null;
    }

    /// <summary>
    /// A villager with a job is not moved here. One without a job walks home, or else to a free
    /// spot nearby.
    /// </summary>
    public void UpdatePlacement()
    {
        if (paralyzed)
        {
            return;
        }

        if (null == job && null != home)
        {
            Vector3 pos = home.GetPositionForPerson(this);
            MoveTo(pos);
        }
        else if (null == job && null == home)
        {
            // randPos is a random point on the diagonal from (0,0,0) to (1,0,1), which spreads out
            // villagers who pick the same cell.
            Vector3 randPos = Vector3.Lerp(Vector3.zero, new Vector3(1f, 0f, 1f), UnityEngine.Random.value);
            // This searches within 5 cells for a cell that is not busy and is either empty or has
            // a road at the bottom. If none is found, the villager falls back to the keep's cell.
            Cell newCell = World.inst.FindMatchingSurroundingCell(pos, true, 5, (Cell cell) =>
            {
                return (cell.OccupyingStructure.Count == 0 || cell.BottomStructureIs<Road>()) && !cell.Busy;
            });

            if (newCell == null)
            {
                newCell = World.inst.GetCellData(Player.inst.keep.transform.position);
            }

            if(null != newCell)
                MoveTo(newCell.Position + randPos);
        }
    }

    private void SetTextThought(string t, float time)
    {
        textThoughtTime = time;
        textThought = t;
    }

    /// <summary>
    /// The branches are checked in priority order: sick, missed meals (one, then more), homeless,
    /// then a random thought. Status texts last 0.1 s, so they are checked again on the next
    /// FixedTick, which comes every 0.5 s.
    /// </summary>
    private void UpdateTextThoughts(float dt)
    {
        textThoughtTime -= dt;
        if (textThoughtTime < 0f)
        {
            if (sick)
            {
                SetTextThought("感染瘟疫", 0.1f);
            }
            else if (missedMeal > 0)
            {
                if (missedMeal == 1)
                {
                    SetTextThought("饥饿，我家没食物了。", 0.1f);
                }
                else
                {
                    SetTextThought("挨饿，我家没食物了。", 0.1f);
                }
            }
            else if (Residence == null)
            {
                SetTextThought("想要个居住的地方", 0.1f);
            }
            else //Chance that dialogue will be determined by the building you recently built.
            {

                string thoughtText = string.Empty;

                if (DragonSpawn.inst.currentDragons.Count > 0)
                {
                    thoughtText = Player.inst.dragonThoughts[UnityEngine.Random.Range(0, Player.inst.dragonThoughts.Length)];
                }

                // Range(0,100) gives 0 to 99, and only 51 to 99 pass, which is a 49% chance. In
                // that case the villager echoes the latest building's thoughtOnBuilt if something
                // was placed in the last 30 s.
                if (thoughtText == string.Empty && UnityEngine.Time.time - World.inst.timeLastPlaced < 30f)
                {

                    int randValue = UnityEngine.Random.Range(0, 100);
                    if (randValue > 50)
                    {
                        thoughtText = Player.inst.Buildings[Player.inst.Buildings.Count - 1].thoughtOnBuilt;
                    }
                }

                if (thoughtText == string.Empty)
                {
                    thoughtText = Player.inst.villagerThoughts[UnityEngine.Random.Range(0, Player.inst.villagerThoughts.Length)];
                }

                // A random thought stays for 15 to 29 seconds before it is picked again.
                SetTextThought(thoughtText, UnityEngine.Random.Range(15, 30));
            }
        }

    }

    internal void DestroyResources()
    {
        for (int i = 0; i < HeldResources.Count; i++)
        {
            HeldResources[i].Release();
        }
        HeldResources.Clear();
    }

    /// <summary>
    /// Runs at a fixed 0.5 s step from UpdateMind. Speed is set here, so a change of cell takes
    /// effect on the next tick.
    /// </summary>
    private void FixedTick(float dt)
    {
        UpdateSpeed();
        UpdateTextThoughts(dt);
        UpdateThoughtBubble(dt);
        UpdateSkills(dt);
    }

    /// <summary>
    /// Uses the same order of need as the text thoughts. Once no need remains and the bubble still
    /// shows a need icon, it switches to Satisfied for 3 s and then hides.
    /// </summary>
    private void UpdateThoughtBubble(float dt)
    {
        if (paralyzed)
        {
            thought.SetVisible(false, false);
        }
        else if (sick)
        {
            thought.SetImage(ThoughtBubble.ThoughtImage.Plague);
            thought.SetVisible(true, false);
        }
        else if(missedMeal > 0)
        {
            if (missedMeal == 1)
            {
                thought.SetImage(ThoughtBubble.ThoughtImage.Food);
                thought.SetVisible(true, false);
            }
            else
            {
                thought.SetImage(ThoughtBubble.ThoughtImage.FoodCritical);
                thought.SetVisible(true, false);
            }
        }
        else if(Residence == null)
        {
            thought.SetImage(ThoughtBubble.ThoughtImage.House);
            thought.SetVisible(true, false);
        }
        else if(thought.gameObject.activeSelf && thought.GetImage() != ThoughtBubble.ThoughtImage.Nothing && thought.GetImage() != ThoughtBubble.ThoughtImage.Satisfied)
        {
            thought.SetImage(ThoughtBubble.ThoughtImage.Satisfied);
            happyThought = 3f;
        }

        if(happyThought > 0f)
        {
            happyThought -= dt;
            if(happyThought <= 0f)
            {
                thought.SetVisible(false, false);
            }
        }
    }

    /// <summary>
    /// Only the skill the employer reports is trained. Each tick adds dt times 0.001, which is
    /// 0.0005 per 0.5 s tick, so a new skill needs 1000 seconds of work to reach the cap of 1. An
    /// unknown label is added at 0 and starts rising on the next tick.
    /// </summary>
    private void UpdateSkills(float dt)
    {
        if (null == job)
        {
            return;
        }
        
        bool found = false;
        string currLabel = job.employer.GetUsedSkill();
        if(currLabel.Length > 0)
        {
            int hash = currLabel.GetHashCode();
            for (int i = 0, iEnd = skills.Count; i < iEnd; i++)
            {
                if (skills.data[i].nameHash == hash)
                {
                    skills.data[i].value += (dt * learnRate);
                    if (skills.data[i].value > 1f)
                    {
                        skills.data[i].value = 1f;
                    }

                    found = true;
                    break;
                }
            }

            if (!found)
            {
                Skill newSkill = new Skill();
                newSkill.name = currLabel;
                newSkill.nameHash = currLabel.GetHashCode();
                newSkill.value = 0f;
                skills.Add(newSkill);
            }
        }
    }

    public int GetCarryCapacity(FreeResourceType type)
    {
        return defaultCarryCapacity.Get(type);
    }

    /// <summary>
    /// Every held item counts as one unit. For example, a capacity of 3 with 2 trees held leaves 1.
    /// </summary>
    public int GetRemainingCapacity(FreeResourceType type)
    {
        int currValue = 0;
        for(int i = 0; i < HeldResources.Count; i++)
        {
            if(HeldResources[i].type == type)
            {
                currValue += 1;
            }
        }

        return (defaultCarryCapacity.Get(type) - currValue);
    }

    public int CarryingCount()
    {
        return HeldResources.Count;
    }

    public Assets.Code.ResourceAmount GetCarriedResourceAmount()
    {
        Assets.Code.ResourceAmount ret = new ResourceAmount();

        for (int i = 0; i < HeldResources.Count; i++)
        {
            ret.Add(HeldResources[i].type, 1);
        }

        return ret;
    }

    /// <summary>
    /// The new item is placed on top of the stack, with its local height equal to the summed
    /// boundsHeight of the items already held. Setting Holder takes it off the manager's provider
    /// list.
    /// </summary>
    public void PickupResource(Assets.FreeResource resource, bool playSfx = true)
    {
        float h = 0f;
        for (int i = 0; i < HeldResources.Count; i++)
        {
            h += HeldResources[i].boundsHeight;
        }
        resource.transform.SetParent(ShoulderMount.transform, true);
        resource.transform.localPosition = new Vector3(0f, h, 0f);
        resource.transform.localRotation = Quaternion.identity;
        resource.Holder = this;

        if(playSfx)
        {
            switch (resource.type)
            {
                case FreeResourceType.Tree:
                    SfxSystem.inst.PlayFromBank("woodcollect", pos);
                    break;
                case FreeResourceType.Stone:
                    SfxSystem.inst.PlayFromBank("stonecollect", pos);
                    break;
                case FreeResourceType.Wheat:
                    SfxSystem.inst.PlayFromBank("wheatcollect", pos);
                    break;
                default:
                    break;
            }
        }

        HeldResources.Add(resource);
    }

    /// <summary>
    /// Only the first item's type picks the delivery sound. All items go back to the pool.
    /// </summary>
    public void DestroyHeldResources()
    {
        for (int i = 0; i < HeldResources.Count; i++)
        {
            if (i == 0)
            {
                switch (HeldResources[i].type)
                {
                    case FreeResourceType.Tree:
                        SfxSystem.inst.PlayFromBank("wooddeliver", pos);
                        break;
                    case FreeResourceType.Stone:
                        SfxSystem.inst.PlayFromBank("stonedeliver", pos);
                        break;
                    case FreeResourceType.Wheat:
                        SfxSystem.inst.PlayFromBank("wheatdeliver", pos);
                        break;
                    default:
                        break;
                }
            }

            HeldResources[i].Release();
        }

        HeldResources.Clear();
    }

    /// <summary>
    /// Items are stacked upward from y = 0 using their current mesh heights. Clearing Holder makes
    /// each item available to the manager again.
    /// </summary>
    public void DropResources()
    {
        float h = 0f;

        Vector3 dropPosition = pos;

        Cell c = World.inst.GetCellData(dropPosition);
        // GetCellData returns null outside the map, so the load is dropped at the keep instead.
        if (c == null) //If dump at Keep in case for some reason we are out of bounds...
        {
            dropPosition = Player.inst.keep.transform.position;
        }

        for (int i = 0; i < HeldResources.Count; i++)
        {
            FreeResource resource = HeldResources[i];

            resource.transform.SetParent(null);
            dropPosition.y = h;
            resource.transform.position = dropPosition;
            resource.Holder = null;
            h += resource.GetComponentInChildren<MeshRenderer>().bounds.size.y;

            if(i == 0)
            {
                switch (resource.type)
                {
                    case FreeResourceType.Tree:
                        SfxSystem.inst.PlayFromBank("wooddeliver", pos);
                        break;
                    case FreeResourceType.Stone:
                        SfxSystem.inst.PlayFromBank("stonedeliver", pos);
                        break;
                    case FreeResourceType.Wheat:
                        SfxSystem.inst.PlayFromBank("wheatdeliver", pos);
                        break;
                    default:
                        break;
                }
            }
        }

        HeldResources.Clear();
    }

    public void UpdateMind(float dt)
    {
        // The step length is computed before the paralysis check, but a paralyzed villager neither
        // moves nor ages.
        float travelDistance = this.activeSpeed * dt;
        float turnSpeed = this.activeRotationalSpeed * dt;

        if (paralyzed)
        {
            return;
        }

        life -= dt;
        timeAlive += dt;

        if(debugDrawPath)
        {
            if (travelPath.Count > 0)
            {
                Debug.DrawLine(travelPath[0], this.pos, Color.red);
                for (int i = 1; i < travelPath.Count; i++)
                {
                    Debug.DrawLine(travelPath[i], travelPath[i - 1], Color.red);
                }
            }
        }

        // The loop spends the frame's distance on waypoints, so one frame can pass several short
        // ones. With speed 1 and dt 0.5, the villager moves 0.5 units toward travelPath[0], and
        // that waypoint is removed if it was 0.5 units away or less.
        while(travelPath.Count > 0 && travelDistance > 0f)
        {
            float dist = Mathff.DistXZ(this.pos, travelPath[0]);

            Vector3 newPos = Mathff.MoveTowards(this.pos, travelPath[0], travelDistance);
            desiredDirection = new Vector3(newPos.x - this.pos.x, 0f, newPos.z - this.pos.z);
            if (travelDistance >= dist)
            {
                travelPath.RemoveAt(0);

                // When the last waypoint is reached, the villager turns toward the facing
                // direction that MoveTo set.
                if(travelPath.Count == 0)
                {
                    desiredDirection = stoppedDirection;
                }
            }

            this.pos = newPos;

            // The first number converts radians to degrees, and the second, used below, converts
            // degrees back. Turning is limited to 360 degrees per second.
            float newRotDegrees = -Mathf.Atan2(desiredDirection.z, desiredDirection.x) * 57.29579f;
            currAngle = Mathf.MoveTowardsAngle(currAngle, newRotDegrees, turnSpeed);

            this.cell = World.inst.GetCellDataClamped(pos);

            Mathff.SetRotationY(ref scratchQuat, currAngle * 0.017453289f);
            this.xform.SetPositionAndRotation(pos, scratchQuat);

            travelDistance -= dist;
        }

        if(cell == null)
        {
            cell = World.inst.GetCellDataClamped(pos);
        }
        
        float bounceOffset = 0f;
        float bounceScale = 1f;
        float animSpeedScalar = 1f;
        // On water, unless the villager is on a built path, it sinks 0.3, bounces at 35% height
        // and animates at half speed.
        if (cell.Type == ResourceType.Water)
        {
            bool isPath = false;
            if (cell.OccupyingStructure.Count > 0)
            {
                Building b = cell.OccupyingStructure[0];
                isPath = (b.categoryHash == pathHash && b.IsBuilt());
            }
            
            if (!isPath)
            {
                bounceOffset = -0.3f;
                bounceScale = 0.35f;
                animSpeedScalar = 0.5f;
            }
        }

        // totalTime wraps back to 0 once it passes 1, and it is the input to walkBounce.
        totalTime += (dt * bounceSpeed * animSpeedScalar);
        if(totalTime > 1f)
        {
            totalTime = 0f;
        }

        if (travelPath.Count > 0)
        {
            bounceOffset += (Player.inst.walkBounce.Evaluate(totalTime) * this.bounceMagnitude * bounceScale);
        }

        // The factor dt*30 is capped at 1, so the height eases toward its target, for example a
        // third of the way at dt = 1/90.
        animRoot.y = Mathff.Lerp(animRoot.y, bounceOffset, Mathff.Min(dt * 30f, 1f));
        this.animRootXform.localPosition = animRoot;

        const float fixedHz = 2f;
        const float fixedDt = 1f / fixedHz;

        // At most one tick runs per call, and the remainder is kept. For example, 0.45 + 0.1 =
        // 0.55 runs one tick and leaves 0.05.
        this.fixedTime += dt;
        if (this.fixedTime > fixedDt)
        {
            this.FixedTick(fixedDt);
            this.fixedTime %= fixedDt;
        }
    }

    public float FindSkill(int hash)
    {
        for (int i = 0, iEnd = this.skills.Count; i < iEnd; i++)
        {
            if (this.skills.data[i].nameHash == hash)
            {
                return this.skills.data[i].value;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Paths give a speed of 1.5 and skip the water penalty. Water otherwise gives 0.25, and
    /// sickness halves the result, so a sick villager on open water moves at 0.125.
    /// </summary>
    public void UpdateSpeed()
    {
        bool noWaterMult = false;
        if (null != cell && cell.StructureGetCategoryHash() == pathHash)
        {
            this.activeSpeed = 1.5f;
            noWaterMult = true;
        }
        else
        {
            this.activeSpeed = defaultSpeed;
            noWaterMult = false;
        }

        if (cell != null && cell.Type == ResourceType.Water && !noWaterMult)
            this.activeSpeed *= this.waterMult;

        if (sick)
            this.activeSpeed *= 0.5f;
    }

    public bool IsTraveling()
    {
        return travelPath.Count > 0;
    }

    public void TeleportTo(Vector3 newPos)
    {
        travelPath.Clear();
        transform.position = this.pos = newPos;
    }

    /// <summary>
    /// Returns false when no foot path is found. An exact match with the current position clears
    /// the path and counts as success.
    /// </summary>
    public bool MoveTo(Vector3 newPos)
    {
        if(object.Equals(newPos, this.pos))
        {
            travelPath.Clear();
            return true;
        }

        World.inst.FindFootPath(this.pos, newPos, ref travelPath);

        if (travelPath.Count != 0)
        {
            // The exact target is added after the last path point, and the direction of that final
            // leg becomes stoppedDirection, which UpdateMind uses for facing on arrival.
            Vector3 effectivePos = travelPath.Last();
            travelPath.Add(newPos);

            if((newPos - effectivePos).sqrMagnitude > 0f)
            {
                this.stoppedDirection = (newPos - effectivePos).xz().normalized;
            }

            this.desiredDirection = new Vector3(travelPath[0].x - this.pos.x, 0f, travelPath[0].z - this.pos.z);
        }
        else
        {
            return false;
        }

        return true;
    }

    public void SetWorkPosition(Vector3 newWorkPosition)
    {
        this.workPosition = newWorkPosition;
    }
}
