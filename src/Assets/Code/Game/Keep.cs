/*
 * Holds the keep's own store of wheat, stone and wood in three ResourceStacks. It offers them to
 * villagers through the storage and provider interfaces, sending each call to the stack for its
 * resource type. Update advances a cool-down clock on every advisor message by game-scaled time.
 * Whenever updateLogTimer fires, Update checks food, roads, housing, hope access and happiness to
 * choose messages, and SetAdvisorMessage plays a message only once its cool-down has passed.
 * TryLevelUp raises the Upgradeable level from how many distinct named halls exist, and
 * KeepSaveData stores and restores just the three stack counts.
 */
using System.Collections.Generic;

using UnityEngine;
using Assets;
using Assets.Code;
using Assets.Interface;
using Assets.Code.Interface;
using UnityEngine.UI;
using Assets.Code.Jobs;

public class Keep : MonoBehaviour, IOutputInfo, IResourceStorage, IResourceProvider, IWorkerUIDisplay
{
    public Sprite advisorImage;
    /// <summary>
    /// Time counted toward the house suggestion; it grows in Update only while a road exists.
    /// </summary>
    float houseAdviseTime;

    /// <summary>
    /// Saves only the number of items in each stack. Unpack clears each stack and re-adds that
    /// many, so it replaces whatever the keep held before loading.
    /// </summary>
    [System.Serializable]
    public class KeepSaveData : SaveClass<Keep, KeepSaveData>
    {
        int stone;
        int wood;
        int food;

        public KeepSaveData()
        {
        }

        public override KeepSaveData Pack(Keep k)
        {
            stone = k.stoneStack.Count();
            wood = k.woodStack.Count();
            food = k.foodStack.Count();

            return this;
        }

        public override Keep Unpack(Keep k)
        {
            k.stoneStack.Clear();
            k.woodStack.Clear();
            k.foodStack.Clear();

            k.stoneStack.Add(stone);
            k.woodStack.Add(wood);
            k.foodStack.Add(food);

            return k;
        }
    }

    enum EAdvisor
    {
        Food,
        City,
        Military
    }

    /// <summary>
    /// A message with its own cool-down: timeSinceLastHeard grows in Update and is set back to 0
    /// when the message plays, and timeToWaitFromLast is the value it must exceed first.
    /// </summary>
    class AdvisorMsg
    {
        public EAdvisor advisor;
        public string tag;
        public string message;
        public string sound;
        public float timeSinceLastHeard;
        public float timeToWaitFromLast;

        public AdvisorMsg(EAdvisor a, string _sound, string _tag, float _timeToWait, string _msg)
        {
            advisor = a;
            tag = _tag;
            sound = _sound;
            message = _msg;
            timeSinceLastHeard = 0;
            timeToWaitFromLast = _timeToWait;
        }
    }

    /// <summary>
    /// SetAdvisorMessage looks these up by tag and stops at the first match, so each tag should
    /// appear only once. The number after the tag is the cool-down, measured in the game-scaled
    /// time that Update adds up.
    /// </summary>
    AdvisorMsg[] advisorMessages = {
                                       new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorThinking", "farmneed0",0, "日安，陛下，我们先需要农场来供养工人。"),
									   new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorBad", "croprot",140, "陛下，储藏收获的庄稼花的时间太久了。有些已经因为寒冬的花掉了。改善通往谷仓的道路会起到作用。"),
									   new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorThinking", "farmadvise1",90, "陛下，我们的食物储藏太低了，也许增加农民数量会起到作用？"),
									   new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorBad", "farmadvise2",70, "陛下，我们在为冬天的食物而担心。我们必须做点什么！"),
									   new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorBad", "farmadvise3",45, "陛下，平民们正在挨饿！不尽快提供食物的话，他们会饿死的！"),
									   new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorThinking", "maxfood",240, "陛下，我们产出的食物没地方储藏了，多出来的被老鼠吃掉了！我们需要更多的谷仓。"),
									   new AdvisorMsg(EAdvisor.Food,"AgricultureAdvisorAcceptance", "maxfood-construction",120, "陛下，我们仍在损失过剩的食物，但是我看到新的谷仓已经在建造了，明智的决定！"),

                                       //cityadvisor
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "houseneed0",0, "日安，陛下，我们用修路，盖屋来扩大我们的王国吧。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "houseneed",0, "陛下，我们要增加人口，试试建造更多的房屋让人们来居住吧。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorThinking", "hopeneed",240, "Sire, the peasants are unhappy, they need a church or libraries."),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorBad", "hopecrowd",240, "Sire, the peasants grow unhappy, some have no access to a church or a library."),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorDispleased", "happy1",240, "陛下，平民们太惨了。我们至少得让他们吃饱吧。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorThinking", "happy2",240, "陛下，如果我们无法改善条件的话，就没人会来我们的王国定居。务必拥有足够的食物补给。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorThinking", "happy3",480, "陛下，平民们生活得不错，不过我们可以做得更好。试试查看房屋来了解如何改善平民的条件。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "happy4",480, "陛下，平民觉得你是位出色的统治者。恭喜！"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "happy5",540, "陛下，平民们非常高兴。这意味着我们可以收更多的税，增加皇室的金库！"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorPompous", "happy6",660, "陛下，你的王国一片欣欣向荣。或许我们该提高赋税了？"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "happy3-house",480, "陛下，让我们将平民的生活变得更美好。试试建造优质的大屋舍，或其他平民会喜欢的东西。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "happy3-tavern",420, "陛下，我敢打赌，农民们肯定喜欢酒馆！我也很喜欢呢……"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorAcceptance", "happy3-townsquare",480, "陛下，如果我们建造广场，就能举行宴会了。农民们肯定会喜欢的。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorBad", "productionhalt-quarry",240, "陛下，一些采石场已经没地方存放石料了。工作只好停止，我们需要更多的储存空间。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorBad", "productionhalt-forester",240, "陛下，有些护林人砍了太多的树，都没地方放了。我们需要更多的库存来存储木头。"),
									   new AdvisorMsg(EAdvisor.City,"CityAdvisorBad", "nobuilders",60, "Sire, we have new construction but no one available to build it. Perhaps we should temporarily close other buildings and build new homes."),

                                       //military
									   new AdvisorMsg(EAdvisor.Military,"MilitaryAdvisorThinking", "vikingwarning1",300, "陛下，据说维京人的船要来了。我们或许应该建造城墙，准备弓箭手。"),
									   new AdvisorMsg(EAdvisor.Military,"MilitaryAdvisorThinking", "vikingwarning2",300, "陛下，维京入侵者就要来了，我们赶紧设防吧。"),

									   new AdvisorMsg(EAdvisor.Military,"MilitaryAdvisorAccepance","dragonkill",600, "抓住他们了，陛下！巨龙根本不是我们的对手！"),
									   new AdvisorMsg(EAdvisor.Military,"MilitaryAdvisorThinking","dragonnokill",600, "陛下，我们没法抵挡巨龙的进攻。或许应该建造更多弓箭塔和弩炮。"),
									   new AdvisorMsg(EAdvisor.Military,"MilitaryAdvisorAccepance","dragonnokillretreat",600, "哈哈！巨龙这下不敢再来了吧！"),
									   new AdvisorMsg(EAdvisor.Military,"MilitaryAdvisorNo","dragonwarn",600, "陛下，看到龙了吗？或许我们应该建造防御，防止它们再回来。"),
	};

    /// <summary>
    /// Sets how often Update runs the advisor checks. Its Duration is also what houseAdviseTime
    /// gains each time it fires.
    /// </summary>
    Timer updateLogTimer = new Timer(5);

    /// <summary>
    /// Worker panel settings: the custom button opens the advisor panel, and the open/close and
    /// demolish buttons are hidden.
    /// </summary>
    public bool ShowCustomButton()
    {
        return true;
    }

    public bool ShowOpenClose()
    {
        return false;
    }

    public bool ShowDemolish()
    {
        return false;
    }

    public string CustomButtonTitle()
    {
        return "Advisors";
    }

    public string CustomButtonText()
    {
        return string.Empty;
    }

    public Sprite CustomButtonImage()
    {
        return advisorImage;
    }

    public void CustomButtonClicked()
    {
        AdvisorUI.Show();
    }

    string IOutputInfo.GetTitle()
    {
        return "Prestige:";
    }

    string IOutputInfo.GetUnit()
    {
        return string.Empty;
    }

    string IOutputInfo.GetError()
    {
        return null;
    }

    string IOutputInfo.GetNum()
    {
        return "Lots";
    }

    string IOutputInfo.GetExplanation(Assets.OutputTileUI tileOutput)
    {
        return "A mighty keep to house royalty such as yourself.";
    }

    public bool ShowStaffDeficiencyMessage()
    {
        return true;
    }

    /// WORKER UI SUPPORT
    public Vector3 GetPositionForPerson(Villager p)
    {
        // Every villager gets the same spot, the first entry of the building's personPositions, so
        // that list must not be empty.
        Building building = GetComponent<Building>();
        return building.personPositions[0].position;
    }

    public bool Open()
    {
        return true;
    }

    public int GetHappiness()
    {
        return 100;
    }

    void OnBuildingPlacement()
    {
        Building building = GetComponent<Building>();

        // Adds the building's whole Cost as delivered build resources at placement.
        building.AddBuildResource(building.Cost);
    }

    void OnInit()
    {
        // Starts the keep with 12 wood, no stone and the player's starting wheat. Each stack is
        // cleared first, so these amounts are not added on top of what it already held.
        woodStack.Clear();
        woodStack.Add(12);
        stoneStack.Clear();
        foodStack.Clear();

        foodStack.Add(Player.inst.StartingResources.Get(FreeResourceType.Wheat));

        string[] sounds = {
                              "AgricultureAdvisorAcceptance",
                              "CityAdvisorAcceptance",
                              "MilitaryAdvisorAccepance"
                          };
        // Indexes 0, 1 and 2 follow the EAdvisor order Food, City, Military, the same index
        // SetAdvisorMessage passes as (int)msg.advisor.
        for (int i = 0; i < 3; i++)
            AdvisorUI.SetAdvisorMessage(i, "Good day, sire", sounds[i]);

        // set banner material
        IEnumerable<Cloth> clothContainers = Util.ComponentsInNodeAndAllDescendants<Cloth>(gameObject);
        // Gives every Cloth in the keep's hierarchy the player's banner material through its
        // SkinnedMeshRenderer.
        foreach (var cloth in clothContainers)
            cloth.GetComponent<SkinnedMeshRenderer>().material = Player.inst.GetBannerMaterial();
    }

    internal void AdviseVikings()
    {
        // The second warning is used once any building named archer exists.
        if (!Player.inst.DoesAnyBuildingHaveUniqueName("archer"))
            SetAdvisorMessage("vikingwarning1");

        else
            SetAdvisorMessage("vikingwarning2");
    }

    /// <summary>
    /// Finds the first entry with this tag and plays it only if its clock has strictly passed the
    /// cool-down; an unknown tag does nothing. Example: happy1 waits 240, so with 200 of scaled
    /// time since it last played the call is ignored, while at 241 it plays and its clock returns
    /// to 0.
    /// </summary>
    internal void SetAdvisorMessage(string tag)
    {
        for (int i = 0; i < advisorMessages.Length; i++)
        {
            if (tag == advisorMessages[i].tag)
            {
                AdvisorMsg msg = advisorMessages[i];
                if (msg.timeSinceLastHeard > msg.timeToWaitFromLast)
                {
                    msg.timeSinceLastHeard = 0;
                    AdvisorUI.SetAdvisorMessage((int)msg.advisor, msg.message, msg.sound);
                    // When the advisor panel is not already open, the keep is flagged through
                    // BuildingIssueButton; OnBuildingIssueClicked then opens the panel.
                    if (!AdvisorUI.inst.gameObject.activeSelf)
                        BuildingIssueButton.inst.RaiseIssue(GetComponent<Building>());
                }
                // Stops at the first matching tag, whether or not the message played.
                break;
            }
        }
    }

    void OnBuilt()
    {
        // Both welcome messages wait 0, so they play as soon as any scaled time has built up on
        // their clocks.
        SetAdvisorMessage("houseneed0");
        SetAdvisorMessage("farmneed0");
    }

    void OnBuildingIssueClicked()
    {
        AdvisorUI.Show();
    }

    void Update()
    {
        // Closes the advisor panel when the selected cell's bottom structure is some other
        // building. With nothing selected, the panel is left as it is.
        if (GameUI.inst.GetCellSelected() != null && GameUI.inst.GetCellSelected().BottomStructure != GetComponent<Building>())
            AdvisorUI.Hide();

        // All message clocks advance by game-scaled time, so with timeScale 0 no cool-down moves
        // on and the timer is given no time.
        float dT = Time.deltaTime * Player.inst.timeScale;
        for (int i = 0; i < advisorMessages.Length; i++)
        {
            advisorMessages[i].timeSinceLastHeard += dT;
        }

        if (updateLogTimer.Update(dT))
        {
            Player player = Player.inst;
            int food = player.Resources.Get(FreeResourceType.Wheat);
            // The food checks do not exclude each other. With 10 wheat only farmadvise1 is
            // requested, with 3 only farmadvise2, and at 0 or below both farmadvise2 and
            // farmadvise3; each is still held back by its own cool-down.
            if (food <= 15 && food > 5)
                SetAdvisorMessage("farmadvise1");
            if (food <= 5)
                SetAdvisorMessage("farmadvise2");
            if (food <= 0)
                SetAdvisorMessage("farmadvise3");
            // At or over MaxFoodStorage, any granary that is not yet built switches to the message
            // that notes new storage is on the way.
            if (food >= player.MaxFoodStorage)
            {
                bool foundconstruction = false;
                for (int i = 0; i < Player.inst.Buildings.Count; i++)
                {
                    Building b = Player.inst.Buildings[i];
                    if (b.CategoryName == "granary" && !b.IsBuilt())
                        foundconstruction = true;
                }
                if (foundconstruction)
                    SetAdvisorMessage("maxfood-construction");
                else
                    SetAdvisorMessage("maxfood");
            }
            // houseAdviseTime gains one timer Duration per firing, only while a road exists, and
            // it is never reset here. Once it passes 120, the house message is requested on every
            // firing until a small or large house exists.
            if (player.DoesAnyBuildingHaveUniqueName("road"))
            {
                houseAdviseTime += updateLogTimer.Duration;
                if ((houseAdviseTime > 120) && (!player.DoesAnyBuildingHaveUniqueName("smallhouse")) && (!player.DoesAnyBuildingHaveUniqueName("largehouse")))
                {
                    SetAdvisorMessage("houseneed");
                }
            }
            // More than 20% of people without hope access takes priority over all happiness
            // messages. Which message plays depends on whether any church or library exists at
            // all.
            if (player.PeopleWithoutHopeAccess > .2f)
            {
                if (!player.DoesAnyBuildingHaveUniqueName("church") && !player.DoesAnyBuildingHaveUniqueName("library"))
                    SetAdvisorMessage("hopeneed");
                else
                    SetAdvisorMessage("hopecrowd");
            }
            else if (player.TownHappiness >= 0 && player.TownHappiness < 35)
                SetAdvisorMessage("happy1");
            else if (player.TownHappiness >= 35 && player.TownHappiness < 50)
                SetAdvisorMessage("happy2");
            else if (player.TownHappiness >= 50 && player.TownHappiness < 75)
            {
                // For happiness from 50 up to 75, suggests the first missing building in the order
                // well, large house, town square, tavern. With all four present, nothing is said.
                if (!player.DoesAnyBuildingHaveUniqueName("well"))
                    SetAdvisorMessage("happy3");
                else if (!player.DoesAnyBuildingHaveUniqueName("largehouse"))
                    SetAdvisorMessage("happy3-house");
                else if (!player.DoesAnyBuildingHaveUniqueName("townsquare"))
                    SetAdvisorMessage("happy3-townsquare");
                else if (!player.DoesAnyBuildingHaveUniqueName("tavern"))
                    SetAdvisorMessage("happy3-tavern");
            }
            else
            {
                // Every happiness value not caught by the ranges above lands here. Random.Range
                // with ints excludes the upper bound, so pick is 0, 1 or 2 and exactly one of
                // happy4 to happy6 is requested.
                int pick = UnityEngine.Random.Range(0, 3);

                if (pick == 0)
                    SetAdvisorMessage("happy4");
                if (pick == 1)
                    SetAdvisorMessage("happy5");
                if (pick == 2)
                    SetAdvisorMessage("happy6");
            }
        }
    }

    void OnAddJobs()
    {
        Building building = GetComponent<Building>();
        // Creates gatherer jobs until the job list reaches WorkersForFullYield, registering each
        // with JobSystem and keeping it in building.jobs. If the list is already that long,
        // nothing is added.
        while (building.WorkersForFullYield > building.jobs.Count)
        {
            FreeResourceGathererJob job = new FreeResourceGathererJob(building, false);
            job.filter = JobFilter;
            JobSystem.inst.AddNewJob(job);
            building.jobs.Add(job);
        }
    }

    void OnFinishedLoad()
    {
        Building building = GetComponent<Building>();
        // Sets JobFilter again on the gatherer jobs present after loading, since otherwise only
        // the jobs made in OnAddJobs get it.
        foreach (var job in building.jobs)
        {
            if (job is FreeResourceGathererJob)
                (job as FreeResourceGathererJob).filter = JobFilter;
        }
    }

    /// <summary>
    /// Lets gatherers take from any provider except one whose exact runtime type is Stockpile,
    /// Keep, Market or Baker. The test compares GetType, so subclasses of those types are not
    /// excluded.
    /// </summary>
    bool JobFilter(IResourceProvider x)
    {
        return !(x.GetType() == typeof(Stockpile) ||
                 x.GetType() == typeof(Keep) ||
                 x.GetType() == typeof(Market) ||
                 x.GetType() == typeof(Baker));
    }

    /// <summary>
    /// Requires an Upgradeable on the same object. foodStorage uses this level to index upgrades,
    /// so upgrades needs an entry for every level that can be reached.
    /// </summary>
    public int level { get { return GetComponent<Upgradeable>().level; } }

    internal int foodStorage()
    {
        return upgrades[level].foodStorage;
    }

    public void TryLevelUp()
    {
        // Does nothing while a save is loading.
        if (LoadSave.Loading)
            return;
        Upgradeable u = GetComponent<Upgradeable>();
        int newLevel = 0;

        bool warFound = false;
        bool thrFound = false;
        bool hallFound = false;

        // Counts each of chamberofwar, throneroom and greathall at most once, so newLevel is 0 to
        // 3. For example, two throne rooms and one great hall give 2.
        for (int i = 0; i < Player.inst.Buildings.Count; i++)
        {
            Building b = Player.inst.Buildings[i];
            if (b.UniqueName == "chamberofwar" && !warFound)
            {
                warFound = true;
                newLevel++;
            }

            if (b.UniqueName == "throneroom" && !thrFound)
            {
                thrFound = true;
                newLevel++;
            }

            if (b.UniqueName == "greathall" && !hallFound)
            {
                hallFound = true;
                newLevel++;
            }
        }

        // TryUpgrade is called once, and only when the current level is below the count.
        if (u.level < newLevel)
            u.TryUpgrade();
    }

    private void UpgradeTo(int newLevel)
    {
        // Refreshes the range display of every building that has a ProjectileDefense among its
        // children.
        for (int i = 0; i < Player.inst.Buildings.Count; i++)
        {
            ProjectileDefense defense = Player.inst.Buildings[i].GetComponentInChildren<ProjectileDefense>();
            if (defense)
                defense.RefreshRangeUI();
        }
    }

    public bool AcceptsType(FreeResourceType t)
    {
        return t == FreeResourceType.Wheat;
    }

    /// <summary>
    /// Adds only positive wheat, stone and tree amounts, each to its own stack; other types in the
    /// amount are ignored, even though AcceptsType reports only wheat.
    /// </summary>
    public void Deposit(ref ResourceAmount resources)
    {
        if (resources.Get(FreeResourceType.Wheat) > 0)
            foodStack.Add(resources.Get(FreeResourceType.Wheat));

        if (resources.Get(FreeResourceType.Stone) > 0)
            stoneStack.Add(resources.Get(FreeResourceType.Stone));

        if (resources.Get(FreeResourceType.Tree) > 0)
            woodStack.Add(resources.Get(FreeResourceType.Tree));
    }

    bool IResourceStorage.HasResources(ResourceAmount amount)
    {
        // Walks the first eight FreeResourceType values by casting 0 to 7. Asking for any of them
        // other than Tree, Stone, Wheat and None fails at once; after that, each kept type is
        // compared with its stack's available amount. Example: asking for 5 stone with 4 available
        // returns false.
        for (int i = 0; i < 8; i++)
        {
            FreeResourceType type = (FreeResourceType)i;
            if (type == FreeResourceType.Tree || type == FreeResourceType.Stone || type == FreeResourceType.Wheat || type == FreeResourceType.None)
                continue;

            if (amount.Get(type) > 0)
                return false;
        }

        return
            stoneStack.AvailableAmount().Get(FreeResourceType.Stone) >= amount.Get(FreeResourceType.Stone) &&
            woodStack.AvailableAmount().Get(FreeResourceType.Tree) >= amount.Get(FreeResourceType.Tree) &&
            foodStack.AvailableAmount().Get(FreeResourceType.Wheat) >= amount.Get(FreeResourceType.Wheat);
    }

    /// <summary>
    /// Removes each of the three amounts from its stack. No check is made here, because
    /// HasResources is where that comparison happens.
    /// </summary>
    void IResourceStorage.Remove(ResourceAmount amount)
    {
        foodStack.Remove(amount.Get(FreeResourceType.Wheat));
        stoneStack.Remove(amount.Get(FreeResourceType.Stone));
        woodStack.Remove(amount.Get(FreeResourceType.Tree));
    }

    ResourceAmount IResourceStorage.MaxStorage()
    {
        ResourceAmount a = new ResourceAmount();
        a.Set(FreeResourceType.Wheat, foodStack.MaxCapacity());
        a.Set(FreeResourceType.Stone, stoneStack.MaxCapacity());
        a.Set(FreeResourceType.Tree, woodStack.MaxCapacity());
        return a;
    }

    /// <summary>
    /// Free room for each type is capacity minus current count; for example, a capacity of 50
    /// holding 30 gives 20.
    /// </summary>
    public ResourceAmount SpaceAvailable()
    {
        ResourceAmount a = new ResourceAmount();
        a.Set(FreeResourceType.Wheat, foodStack.MaxCapacity() - foodStack.Count());
        a.Set(FreeResourceType.Stone, stoneStack.MaxCapacity() - stoneStack.Count());
        a.Set(FreeResourceType.Tree, woodStack.MaxCapacity() - woodStack.Count());
        return a;
    }

    ResourceAmount IResourceStorage.StoredPublicResources()
    {
        ResourceAmount a = new ResourceAmount();
        a.Set(FreeResourceType.Wheat, foodStack.Count());
        a.Set(FreeResourceType.Stone, stoneStack.Count());
        a.Set(FreeResourceType.Tree, woodStack.Count());
        return a;
    }

    /// <summary>
    /// Stone and wood are dropped at their stacks, while wheat goes to the resourceDropoff child
    /// under the first child transform. Any other type gives Vector3.zero.
    /// </summary>
    public Vector3 DropOffLocation(FreeResourceType type)
    {
        switch (type)
        {
            case FreeResourceType.Stone: return stoneStack.Position(type);
            case FreeResourceType.Tree: return woodStack.Position(type);
            case FreeResourceType.Wheat: return transform.GetChild(0).Find("resourceDropoff").transform.position;
        }

        return Vector3.zero;
    }

    Vector3 IResourceProvider.Position(FreeResourceType type)
    {
        return DropOffLocation(type);
    }

    /// <summary>
    /// This and the provider methods below send each call to the stack for its type. Other types
    /// get false, 0, null, or no action.
    /// </summary>
    bool IResourceProvider.Available(FreeResourceType type)
    {
        switch (type)
        {
            case FreeResourceType.Stone: return stoneStack.Available(type);
            case FreeResourceType.Tree: return woodStack.Available(type);
            case FreeResourceType.Wheat: return foodStack.Available(type);
        }

        return false;
    }

    bool IResourceProvider.ProvidesType(FreeResourceType type)
    {
        return type == FreeResourceType.Stone || type == FreeResourceType.Tree || type == FreeResourceType.Wheat;
    }

    int IResourceProvider.MakeClaim(FreeResourceType type, int count, Villager claimer)
    {
        switch (type)
        {
            case FreeResourceType.Stone: return stoneStack.MakeClaim(type, count, claimer);
            case FreeResourceType.Tree: return woodStack.MakeClaim(type, count, claimer);
            case FreeResourceType.Wheat: return foodStack.MakeClaim(type, count, claimer);
        }

        return 0;
    }

    void IResourceProvider.ReleaseClaim(FreeResourceType type, Villager claimer)
    {
        switch (type)
        {
            case FreeResourceType.Stone: stoneStack.ReleaseClaim(type, claimer); break;
            case FreeResourceType.Tree: woodStack.ReleaseClaim(type, claimer); break;
            case FreeResourceType.Wheat: foodStack.ReleaseClaim(type, claimer); break;
        }
    }

    FreeResource IResourceProvider.ProvideResource(FreeResourceType type)
    {
        switch (type)
        {
            case FreeResourceType.Stone: return stoneStack.ProvideResource(type);
            case FreeResourceType.Tree: return woodStack.ProvideResource(type);
            case FreeResourceType.Wheat: return foodStack.ProvideResource(type);
        }

        return null;
    }

    /// <summary>
    /// The three stores behind every storage and provider method. Their contents are reset by
    /// OnInit and by KeepSaveData.Unpack.
    /// </summary>
    public ResourceStack woodStack;
    public ResourceStack stoneStack;
    public ResourceStack foodStack;

    public float test;
    /// <summary>
    /// Indexed by the Upgradeable level in foodStorage.
    /// </summary>
    public KeepUpgrade[] upgrades;
};
