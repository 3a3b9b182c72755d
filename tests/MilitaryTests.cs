using System;
using System.Linq;
using System.Net;
using Assets.Code;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// Group F, military: viking raids, ogres, dragons, played from a new town. Raids and dragons come only in later years
// (RaiderSystem.OnNewYear: year 40 on Easy and 45+ people; DragonSpawn: year 10+ or a Twitch vote), so each test starts the
// visit at once through the game's own decision (SpawnDecider with overrides, as the editor's K key does; DragonVisit).
public class MilitaryTests
{
    /// <summary>
    /// Each line goes through Program.Act in order and its output is dropped; NatureTests.Then
    /// returns it instead.
    /// </summary>
    static void Then(params string[] lines) { foreach (string l in lines) Program.Act(l); }

    // Plays n frames at a time at the fastest speed (the alerts set it back to normal) until done, at most max times.
    static void PlayUntil(Func<bool> done, int n, int max)
    {
        // The check comes before each step, so a condition already met plays no frames. The speed
        // key is pressed again every round because an alert sets it back. The longest wait is n
        // times max frames: PlayUntil(there, 100, 5) plays at most 500.
        for (int i = 0; i < max && !done(); i++) Then("key Alpha3", "frames " + n);
    }

    /// <summary>
    /// A mood with no modifier of that id reads as 0, the same as a modifier worth 0.
    /// </summary>
    static int Mood(string id) { return Player.inst.happinessMods.Where(h => h.id == id).Select(h => h.amount).FirstOrDefault(); }

    /// <summary>
    /// Null for an empty cell; for a stack, the lowest piece (a castle block under a tower).
    /// </summary>
    static Building At(Cell c) { return c.OccupyingStructure.FirstOrDefault(); }

    /// <summary>
    /// The year of the last vote sent, so that Voting votes once a year.
    /// </summary>
    static int votedYear;
    internal static int Have(FreeResourceType t) { return Player.inst.Resources.Get(t); }
    /// <summary>
    /// Only a finished building counts: one still going up gives null, so a condition on Built
    /// waits for completion. Of several with the name, the first is taken.
    /// </summary>
    internal static Building Built(string name) { return Player.inst.Buildings.FirstOrDefault(b => b.UniqueName == name && b.IsBuilt()); }

    // Plays on as PlayUntil does, 100 frames at a time; at the start of each year the Twitch chat votes for what vote() names.
    internal static void Voting(Func<bool> done, int max, Func<string> vote)
    {
        // The check comes before the vote, so a condition already met neither votes nor plays.
        for (int i = 0; i < max && !done(); i++)
        {
            // vote() is asked only on the first step of a new year, so the choice follows the
            // stocks at that moment.
            if (votedYear != Player.inst.CurrYear) { votedYear = Player.inst.CurrYear; Then("chat vote " + vote()); }
            // 100 frames a step: max 80 means at most 8000 frames.
            Then("key Alpha3", "frames 100");
        }
    }

    // Turns Twitch voting on: the streamer's username is looked up on a local listener.
    internal static void TwitchOn()
    {
        // Cleared for each new town, so its first year votes even if the last test ended in the
        // same year.
        votedYear = 0;
        HttpListener server;
        // The game's username lookup is pointed at a local listener that answers with this
        // streamer's name.
        StreamerUI.inst.usernameLookupSite = ServicesTests.Serve("{\"name\":\"kingdomstreamer\"}", out server) + "channels/";
        Then("press StreamerUI.TwitchUsername kingdomstreamer");
        // The listener must stay up until the lookup has answered and Twitch mode is on.
        ServicesTests.Wait(() => StreamerUI.inst.TwitchMode);
        server.Stop();
    }

    // A war town: a new town on Easy with Twitch voting on. The forester and the quarry save wood and stone, with the votes'
    // 20 wood or stone a year; then, both closed for builders, the iron mine, charcoal maker and blacksmith of D10 and a throne
    // room to keep gold. The blacksmith's tools are toggled off in its BlacksmithFilterUI (armament only) and the keep closes
    // so that its haulers staff the mine. The votes now bring 20 gold a year; with 50 the mine closes for builders and a
    // chamber of war is placed by the keep, with a small stockpile by the road that its ResourceFilterUI keeps to armament: it
    // holds the hero's (the blacksmith's own store hands none out). Play goes on until the chamber stands and the stockpile holds
    // 5 armament; the stockpile then closes, and play goes on until there are 50 gold and 2 armament more at the blacksmith.
    static void WarTown()
    {
        ProductionTests.NewTownWithAForesterAndAQuarry();
        TwitchOn();
        // Wood is voted for while it is under 75, then stone until 60; both targets must hold at
        // once for play to stop.
        Voting(() => Have(FreeResourceType.Tree) >= 75 && Have(FreeResourceType.Stone) >= 60, 80, () => Have(FreeResourceType.Tree) < 75 ? "木头" : "石头");
        StartTests.Close("mouse 41.2 29.2", "Quarry");
        StartTests.Close("mouse 34.2 27.2", "Forester");
        // The bridges are clicked exactly as a road is, with only the build button swapped.
        string[] bridges = ProductionTests.Road(35, 35, 34, 35, 33, 35).Select(l => l.Replace("OnBuild road", "OnBuild bridge")).ToArray();
        // The roads go down before the bridges and the mine, so the mine at 32,34 is reached over
        // them.
        Then(ProductionTests.Road(37, 30, 37, 31, 37, 32, 37, 33, 37, 34, 36, 34, 35, 34).Concat(bridges).Concat(ProductionTests.Build("Industry", "ironmine", 32, 34))
            .Concat(ProductionTests.Build("Industry", "charcoalmaker", 41, 27)).Concat(ProductionTests.Build("Industry", "blacksmith", 38, 31))
            .Concat(TownLifeTests.Place("Castle", "throneroom", 40, 25)).ToArray());
        // Stone is voted for until the throne room stands, since there is nowhere to keep gold
        // before; gold after.
        Voting(() => new[] { "throneroom", "ironmine", "blacksmith", "charcoalmaker" }.All(n => Built(n) != null), 80, () => Built("throneroom") != null ? "金币" : "石头");
        StartTests.ClickOn("mouse 38.2 31.2", "titleText: Blacksmith");
        // The toggle is pressed once: a second press would turn tools back on.
        Then("press BlacksmithFilterUI.ToolToggleButton", "frames 2");
        StartTests.Close("mouse 38 29", "Keep");
        // 50 gold is the chamber of war's price, so it can be placed at once.
        Voting(() => Have(FreeResourceType.Gold) >= 50, 80, () => "金币");
        StartTests.Close("mouse 32.2 34.2", "Iron Mine");
        Then(TownLifeTests.Place("Castle", "chamberofwar", 37, 25).Concat(TownLifeTests.Place("Industry", "smallstockpile", 36, 33)).ToArray());
        Voting(() => Built("smallstockpile") != null, 40, () => "金币");
        StartTests.ClickOn("mouse 36.2 33.2", "titleText: Small Stockpile");
        // Each press flips one kind off. Pressing one again would turn it back on, so each is
        // pressed exactly once.
        Then("press ResourceFilterUI.WoodToggleButton", "press ResourceFilterUI.StoneToggleButton", "press ResourceFilterUI.CharcoalToggleButton", "press ResourceFilterUI.IronToggleButton", "frames 2");
        // 5 armament is the sword hero's price.
        Voting(() => Built("chamberofwar") != null && Stocked() >= 5, 120, () => "金币");
        // Closing it stops its hauling, so the 5 it holds stay for the hero.
        StartTests.Close("mouse 36.2 33.2", "Small Stockpile");
        // The total counts the stockpile's armament too, so 2 more than it holds means 2 more
        // elsewhere. Another 50 gold replaces what the chamber of war took.
        Voting(() => Have(FreeResourceType.Gold) >= 50 && Have(FreeResourceType.Armament) >= Stocked() + 2, 120, () => "金币");
    }

    /// <summary>
    /// Built returns null until the stockpile stands, so this is only called once it is built.
    /// StoredPublicResources is reached through the storage interface.
    /// </summary>
    static int Stocked() { return ((Assets.Interface.IResourceStorage)Built("smallstockpile").GetComponent<Stockpile>()).StoredPublicResources().Get(FreeResourceType.Armament); }

    // Selects the chamber of war and presses its sword hero's button; returns what shows then, and the hero once he stands.
    static UnitSystem.Army TrainHero(out string shown)
    {
        StartTests.ClickOn("mouse 37.6 25.6", "titleText: Chamber of War");
        // The lines run in order; the panel text comes from "show".
        shown = string.Concat(new[] { "press ChamberOfWarUI.OnTrainSwordHero", "frames 10", "show" }.Select(Program.Act));
        ChamberOfWar war = Built("chamberofwar").GetComponent<ChamberOfWar>();
        // The hero slots may hold nulls: training is done once any slot fills. The wait is at most
        // 1000 frames.
        PlayUntil(() => war.heros.Any(h => h != null), 100, 10);
        // First throws if no hero came, failing the test here.
        return war.heros.First(h => h != null);
    }

    // Clicks the general, with the camera centred on the keep (Backspace) and come to rest, until he is selected (a villager
    // passing under the pointer takes the click); returns what shows.
    static string ClickGeneral(UnitSystem.Army army)
    {
        // The right click drops any selection. 300 frames let the camera settle on the keep before
        // positions are clicked.
        Then("rightclick", "frames 5", "key Backspace", "frames 300");
        string shown = "";
        // At most five tries. The last panel shown is returned.
        for (int i = 0; i < 5 && !UnitSystem.inst.selection.Contains(army); i++)
        {
            // His position is read again on each try, since he may have moved.
            Vector3 g = army.general.position;
            // A mouse line's coordinates sit half a cell below world ones: "mouse 42 27" is the
            // cell whose centre is 42.5, 27.5.
            shown = string.Concat(new[] { "rightclick", "frames 2", "mouse " + (g.x - 0.5f) + " " + (g.z - 0.5f), "frames 2", "click", "frames 5", "show" }.Select(Program.Act));
        }
        return shown;
    }

    // D12, F5 (and D10's filter): the blacksmith of the war town forged armament only. The chamber of war trains a sword hero
    // for 50 gold from the treasury and 5 armament from the stockpile (the game paused: nothing forged or hauled meanwhile);
    // the HUD's totals lose both. He comes out as a general of the player's. A click on him selects him
    // (GeneralUILarge), a right click on a cell sends him there, and to the vikings of a raid, whom he fights.
    [Fact]
    public void ChamberOfWarTrainsAHeroWhomAClickSelectsAndARightClickSendsToFight()
    {
        WarTown();
        Assert.Equal(0, Have(FreeResourceType.Tools)); // toggled off from the start
        // Paused before the counts are read, so nothing moves them between the read and the
        // training.
        Then("key Space", "frames 2");
        int gold = Have(FreeResourceType.Gold), armament = Have(FreeResourceType.Armament);
        string shown;
        UnitSystem.Army hero = TrainHero(out shown);
        Assert.Contains("ChamberOfWarUI/status: Training hero: ", shown);
        // 1000 is the gold cap the HUD shows.
        Assert.Contains("goldTextUI: " + (gold - 50) + "/1000", shown);
        Assert.Contains("armamentTextUI: " + (armament - 5), shown);
        // Team 0 is the player's.
        Assert.Equal(0, hero.teamId);
        shown = ClickGeneral(hero);
        Assert.Equal(hero, UnitSystem.inst.selection.Single());
        Assert.Contains("GeneralUILarge/desc: Life: 50 | Soldiers: 0 | Following", shown);
        Then("mouse 42 27", "frames 2", "rightclick");
        // A squared distance under 0.01 means within 0.1 of the centre.
        Func<bool> there = () => Mathff.DistSqrdXZ(hero.general.position, new Vector3(42.5f, 0, 27.5f)) < 0.01f; // the cell's centre
        PlayUntil(there, 100, 5);
        Assert.True(there());

        // A viking raid lands (as in F1); the hero, sent to the building the vikings make for, meets them there and fights.
        Then("press RaiderSystem.SpawnDecider 1", "frames 2");
        // Single: exactly one raid may be under way.
        RaiderSystem.SpawnInfo raid = RaiderSystem.inst.spawns.Single();
        PlayUntil(() => raid.state == RaiderSystem.SpawnInfo.RaidState.GoingToTarget, 100, 10);
        // The count is taken once the vikings are ashore; any fall after that is a loss in the
        // fight.
        int vikings = Units(raid.army);
        // The same half-cell offset as ClickGeneral, aimed at the raid's target.
        Then("mouse " + (raid.armyTarget.x - 0.5f) + " " + (raid.armyTarget.z - 0.5f), "frames 2", "rightclick");
        PlayUntil(() => Units(raid.army) < vikings, 50, 40);
        Assert.True(Units(raid.army) < vikings);
    }

    /// <summary>
    /// Only the first Count entries of data are read.
    /// </summary>
    static int Units(UnitSystem.Army army) { int n = 0; for (int i = 0; i < army.groups.Count; i++) n += army.groups.data[i].units.Count; return n; }

    // F4, F5: with the hero trained, the blacksmith closes and the forester opens again; the votes' gold pays for barracks on
    // the road west of the blacksmith. When they stand and the forester closes, BarracksUI's train takes a villager, 5 gold and
    // 1 armament (brought by the barracks' haulers) and makes a soldier; a second training, paid, is cancelled and refunded.
    // The hero, sent beside the barracks, gathers the soldier (GeneralUILarge). With the barracks closed, a training paid and
    // cancelled leaves no trainee's job behind.
    [Fact]
    public void BarracksTrainASoldierWhoJoinsTheHero()
    {
        WarTown();
        string shown;
        UnitSystem.Army hero = TrainHero(out shown);
        StartTests.Close("mouse 38.2 31.2", "Blacksmith");
        StartTests.ClickOn("mouse 34.2 27.2", "titleText: Forester");
        // The checkbox is set to true outright, not toggled, so the forester opens whatever its
        // state. The right click leaves the panel.
        Then("press WorkerUI.openCheckbox true", "frames 3", "rightclick", "frames 2");
        Voting(() => Have(FreeResourceType.Gold) >= 35 && Have(FreeResourceType.Tree) >= 20, 60, () => "金币");
        // The camera goes back to the keep and settles before the mouse places the barracks.
        Then("key Backspace", "frames 300");
        Then(TownLifeTests.Place("Castle", "barracks", 38, 33));
        Voting(() => Built("barracks") != null, 40, () => "金币");
        StartTests.Close("mouse 34.2 27.2", "Forester");
        Barracks barracks = Built("barracks").GetComponent<Barracks>();
        StartTests.ClickOn("mouse 38.6 33.6", "titleText: Barracks");
        // A new year's voted gold can land in the same frame, so only a frame that loses exactly 5
        // counts as the payment.
        int gold, paid = 0; // what a frame takes when the armament is in and the training starts (a new year's voted gold may come meanwhile)
        Then("press BarracksUI.OnTrain");
        // gold is set before each frame and compared after it. The wait is up to 4000 frames.
        for (int i = 0; i < 4000 && paid != 5; i++) { gold = Have(FreeResourceType.Gold); Then("frames 1"); paid = gold - Have(FreeResourceType.Gold); }
        Assert.Equal(5, paid);
        Assert.Contains("BarracksUI/Status: ", Program.Act("show"));
        // The first training must end before the second one starts.
        PlayUntil(() => !barracks.training, 100, 40);
        gold = Have(FreeResourceType.Gold);
        // 30 frames for the second training to be paid.
        Then("press BarracksUI.OnTrain", "frames 30");
        Assert.Equal(gold - 5, Have(FreeResourceType.Gold)); // paid
        int armament = barracks.resourcesStored.Get(FreeResourceType.Armament);
        Then("press BarracksUI.OnCancel");
        // Cancelling gives the barracks back its 1 armament at once; the gold follows within 5
        // frames.
        Assert.Equal(armament + 1, barracks.resourcesStored.Get(FreeResourceType.Armament));
        Then("frames 5");
        Assert.False(barracks.training);
        Assert.Equal(gold, Have(FreeResourceType.Gold));

        ClickGeneral(hero);
        Then("mouse 40 32", "frames 2", "rightclick");
        // He must be within gatherRadius of the barracks for the gather to reach its soldier.
        PlayUntil(() => Mathff.DistXZ(hero.general.position, Built("barracks").Center()) < General.gatherRadius, 30, 30); // he walks there
        shown = string.Concat(new[] { "press GeneralUILarge.OnClickedGatherTroops", "frames 30", "show" }.Select(Program.Act));
        Assert.Contains("GeneralUILarge/desc: Life: 50 | Soldiers: 1 | Following", shown);

        StartTests.ClickOn("mouse 38.6 33.6", "titleText: Barracks"); // closed, so that no villager takes the trainee's job
        Then("press WorkerUI.openCheckbox false", "frames 3", "press BarracksUI.OnTrain");
        // g starts at 0, so the first check never matches with gold on hand. The wait is up to 400
        // frames.
        for (int i = 0, g = 0; i < 400 && g - Have(FreeResourceType.Gold) != 5; i++) { g = Have(FreeResourceType.Gold); Then("frames 1"); }
        Assert.Equal("Looking for new trainee", barracks.GetStatus()); // paid, its trainee's job posted
        Then("press BarracksUI.OnCancel", "frames 5");
        Assert.Empty(JobSystem.inst.jobs.OfType<Assets.Code.Jobs.ConscriptedJob>()); // the paid training's job is withdrawn with it
    }

    // F1: one boat sails to a landing, its army walks to the keep, carries off a villager and burns, goes back aboard and sails
    // off; the raid alert shows meanwhile and the town is left in despair.
    [Fact]
    public void VikingRaidSailsInAttacksAndLeaves()
    {
        // The same decision the editor's K key takes; "1" starts a viking raid, as this test
        // shows.
        StartTests.Play(StartTests.NewTownOnEasy.Concat(new[] { "press RaiderSystem.SpawnDecider 1", "frames 2" }).ToArray());
        RaiderSystem.SpawnInfo raid = RaiderSystem.inst.spawns.Single();
        Assert.Equal(RaiderSystem.SpawnInfo.RaidState.SailingToLanding, raid.state);
        // Ashore and marching within 600 frames.
        PlayUntil(() => raid.state == RaiderSystem.SpawnInfo.RaidState.GoingToTarget, 100, 6);
        Then("press DangerViewer.OnViewClicked", "frames 2"); // the alert's view button: the camera follows the landed army
        Assert.True(Vector3.Distance(Cam.inst.DesiredTrackingPos, raid.army.general.position) < 1f);
        // More than 5 from the keep shows the camera left the keep to follow the army.
        Assert.True(Vector3.Distance(Cam.inst.DesiredTrackingPos, Player.inst.keep.transform.position) > 5f);
        PlayUntil(() => raid.state == RaiderSystem.SpawnInfo.RaidState.ReturningToBoat, 100, 15);
        // A scale of 1 means the alert is shown; 0, that it is hidden.
        Assert.Equal(1f, DangerViewer.inst.transform.localScale.x);
        Assert.Equal(Player.inst.InitialWorkers - 1, Player.inst.Workers.Count); // one carried off
        PlayUntil(() => !RaiderSystem.inst.IsRaidInProgress(), 100, 15);
        Assert.Equal(-35, Mood("vikingattack"));
        // Two frames for the alert to hide once the raid is over.
        Then("frames 2");
        Assert.Equal(0f, DangerViewer.inst.transform.localScale.x);
    }

    // F2: an ogre's boat lands, the ogre walks to the town's house (not the keep) and smashes it.
    [Fact]
    public void OgreLandsAndSmashesAHouse()
    {
        Cell plot = BuildingTests.RoadAndHouse();
        Building house = At(plot);
        // Called directly with the arguments that bring the ogre.
        RaiderSystem.inst.SpawnDecider(0, 1);
        SiegeMonster ogre = null;
        // The lambda keeps the ogre it found. Play stops once one exists and the house is hurt.
        PlayUntil(() => (ogre = Object.FindObjectOfType<SiegeMonster>()) != null && house.Life < house.MaxLife, 100, 14);
        Assert.Equal(RaiderSystem.SpawnInfo.RaidState.WaitingOnOgre, RaiderSystem.inst.spawns.Single().state); // landed, ogre ashore
        Assert.True(house.Life < house.MaxLife);
        // The keep still has 50 life: the ogre went for the house.
        Assert.Equal(50f, Player.inst.keep.GetComponent<Building>().Life);
    }

    // F6: a dragon visit that burns (a Twitch dragon vote's, or from year 20) flies in with its alert, sets the house on fire
    // until it falls to rubble, and leaves; the town, not having shot it down, is left afraid of dragons.
    [Fact]
    public void DragonBurnsAHouseAndLeaves()
    {
        Cell plot = BuildingTests.RoadAndHouse();
        Then("press DragonSpawn.DragonVisit 1");
        DragonController dragon = DragonSpawn.inst.currentDragons.Single();
        // A scale of 1 means the dragon alert is shown.
        PlayUntil(() => DragonViewer.inst.transform.localScale.x == 1f, 50, 10);
        Assert.Equal(1f, DragonViewer.inst.transform.localScale.x);
        Then("press DragonViewer.OnViewClicked", "frames 2");
        // 2 units of slack, since the dragon keeps flying while the camera tracks it.
        Assert.True(Vector3.Distance(Cam.inst.DesiredTrackingPos, dragon.transform.position) < 2f);
        // A dragon leaves this list once its visit ends.
        PlayUntil(() => DragonSpawn.inst.currentDragons.Count == 0, 100, 15);
        Assert.True(dragon.IsCompleted());
        // The cell's lowest structure is now rubble.
        Assert.Equal("rubble", At(plot).UniqueName);
        Assert.Equal(-25, Mood("afraidofdragons"));
    }

    // F3: in the town of the save (year 34), a castle block and an archer tower on it at 40,26, by the houses, are built by the
    // villagers freed from the forester, farms and quarry, and one of them mans it; when a dragon comes to burn, the tower's
    // archer shoots arrows at it (ProjectileDefense -> ProjectileSystem -> Projectile) and they hit it.
    [Fact]
    public void ArcherTowerOnACastleBlockShootsTheDragon()
    {
        StartTests.FromSave();
        StartTests.FreeBuildersInTheSave();
        Then(TownLifeTests.Place("Castle", "castleblock", 40, 26));
        Then(TownLifeTests.Place("Castle", "archer", 40, 26));
        Building tower = Player.inst.Buildings.Single(b => b.UniqueName == "archer");
        // Index 0 is the bottom of the stack; the tower stands above it.
        Assert.Equal("castleblock", World.inst.GetCellData(40, 26).OccupyingStructure[0].UniqueName); // stacked on the block
        // A worker percent above 0 means someone mans the tower.
        PlayUntil(() => tower.IsBuilt() && tower.GetWorkerPercent() > 0, 100, 15);
        Assert.True(tower.IsBuilt());
        string shown = StartTests.ClickOn("mouse 40.2 26.2", "titleText: Archer Tower");
        Assert.Contains("titleText: Archer Tower", shown);
        Assert.Contains("PersonDesc: Workers: | 1/1", shown); // manned
        Then("rightclick", "frames 2");

        // A new year's dragon may already be about; the visit called here comes to burn. The tower shoots whichever comes in range.
        Then("press DragonSpawn.DragonVisit 1");
        ProjectileDefense defense = tower.GetComponent<ProjectileDefense>();
        // Any dragon that has lost HP, not only the one called here.
        Func<Dragon> hit = () => DragonSpawn.inst.currentDragons.Select(d => d.dragon).FirstOrDefault(d => d.HP() < d.MaxHP());
        bool shot = false;
        // Stops once an arrow at a dragon has been seen and a dragon is hurt, or when no dragon is
        // left; at most 4000 frames.
        for (int i = 0; i < 400 && !(shot && hit() != null) && DragonSpawn.inst.currentDragons.Count > 0; i++)
        {
            // Arrows are only sampled every 10 frames, so a sighting is kept with |= rather than
            // read at the end.
            shot |= Object.FindObjectsOfType<Projectile>().Any(p => p.target is Dragon);
            Then("key Alpha3", "frames 10");
        }
        Dragon dragon = hit();
        Assert.NotNull(dragon);
        Assert.True(shot); // an arrow was seen flying at a dragon
        Assert.IsType<Dragon>(defense.attackTarget); // the tower's own aim
        // A whole number of HP lost.
        Assert.Equal(0f, (dragon.MaxHP() - dragon.HP()) % 1f); // arrows of 1 damage each
    }

    // A new town whose forester and quarry, with the Twitch votes' wood and stone, save for a throne room at 32,24, five archer
    // towers on castle blocks (layers of them) by the keep (39-41 x 26, 39-40 x 27) and the bare castle blocks given; then they
    // and the keep close for builders and the throne room goes up, and the votes' gold saves 60 for the archers' wages (with no
    // gold they leave). Then the blocks and towers all go up, each tower manned.
    static Building[] ArcherTowers(int layers, params int[][] blocks)
    {
        ProductionTests.NewTownWithAForesterAndAQuarry();
        TwitchOn();
        // Stone needed: 92, plus 10 for each layer (one block under each of the five towers), plus
        // 2 for each bare block. ArcherTowers(1) waits for 102 stone; ArcherTowers(2) with two
        // blocks, 116.
        Voting(() => Have(FreeResourceType.Stone) >= 92 + 10 * layers + 2 * blocks.Length && Have(FreeResourceType.Tree) >= 50, 80, () => Have(FreeResourceType.Tree) < 50 ? "木头" : "石头");
        StartTests.Close("mouse 41.2 29.2", "Quarry");
        StartTests.Close("mouse 34.2 27.2", "Forester");
        StartTests.Close("mouse 38 29", "Keep");
        Then(TownLifeTests.Place("Castle", "throneroom", 32, 24));
        Voting(() => Built("throneroom") != null && Have(FreeResourceType.Gold) >= 60, 80, () => Built("throneroom") != null ? "金币" : "石头");
        // The bare blocks go down before the towers.
        foreach (int[] c in blocks) Then(TownLifeTests.Place("Castle", "castleblock", c[0], c[1]));
        int[][] spots = { new[] { 39, 26 }, new[] { 40, 26 }, new[] { 41, 26 }, new[] { 39, 27 }, new[] { 40, 27 } };
        foreach (int[] c in spots.Reverse()) // the back row first: a higher stack in front would catch the pointer's ray
            foreach (string kind in Enumerable.Repeat("castleblock", layers).Append("archer")) Then(TownLifeTests.Place("Castle", kind, c[0], c[1]));
        Building[] towers = Player.inst.Buildings.Where(b => b.UniqueName == "archer").ToArray();
        // Exactly five towers: none stood before.
        Assert.Equal(5, towers.Length);
        // At most 6000 frames for all five to be built and manned.
        PlayUntil(() => towers.All(t => t.IsBuilt() && t.GetWorkerPercent() > 0), 100, 60);
        return towers;
    }

    // F6 (driven off): five manned archer towers by the keep. A dragon comes to burn; the towers' arrows wound it until it
    // retreats under a fifth of its HP (shot down only if arrows still in flight finish it), and the town, having driven it
    // off (Player.DragonAlmostKill), is less afraid than after an escape.
    [Fact]
    public void ArcherTowersDriveADragonOffHurt()
    {
        ArcherTowers(1);
        Then("press DragonSpawn.DragonVisit 1");
        // The visit just called is the newest in the list.
        Dragon dragon = DragonSpawn.inst.currentDragons.Last().dragon; // a fly-over of year 10 on may be about too
        PlayUntil(() => DragonSpawn.inst.currentDragons.Count == 0, 50, 60);
        // Below a fifth of its HP when it left.
        Assert.True(dragon.HP() < dragon.MaxHP() / 5);
        Assert.Equal(dragon.HP() > 0 ? 10 : 20, Mood("afraidofdragons")); // DragonAlmostKill (or DragonKill); an escape is -25
    }

    // F2, I1: five manned archer towers by the keep, each on two castle blocks (its arrows reach 4 and 1 more for each piece in
    // its cell: 7), and two bare castle blocks south of them (37-38 x 25). The ogre of a raid landing south of the town (seed
    // 195: from the rim cell 46,0) makes for castle blocks and towers first: it smashes the two bare blocks under the towers'
    // arrows, turns back and falls. The first ogre kill is an achievement: IntegrationManager hands it to GOG Galaxy (its
    // stand-in), which records it and answers the game's achievement listener.
    [Fact]
    public void ArcherTowersKillAnOgreForAnAchievement()
    {
        ArcherTowers(2, new[] { 37, 25 }, new[] { 38, 25 });
        // Seeded just before the spawn, so the raid's landing comes from this seed.
        Then("seed 195");
        RaiderSystem.inst.SpawnDecider(0, 1);
        var log = new System.IO.StringWriter();
        System.IO.TextWriter stderr = Console.Error;
        // Restored in finally, so a failure does not leave later tests writing into this log.
        Console.SetError(log); // Debug.Log's
        SiegeMonster ogre = null;
        // ?? keeps the first ogre found after it dies, when a fresh search could find none.
        try { PlayUntil(() => (ogre = ogre ?? Object.FindObjectOfType<SiegeMonster>()) != null && ogre.life <= 0, 50, 60); Then("frames 2"); } // the listener is answered on a later fixed step
        finally { Console.SetError(stderr); }
        Assert.True(ogre.life <= 0);
        // Two pieces of rubble on the row at z 25: both bare blocks were smashed.
        Assert.Equal(2, Player.inst.Buildings.Count(b => b.UniqueName == "rubble" && b.transform.position.z == 25));
        Assert.True(IntegrationManager.inst.UseAchievements());
        bool unlocked = false;
        uint time = 0;
        // The unlock flag and time come back through the refs.
        Galaxy.Api.GalaxyInstance.Stats().GetAchievement("first_ogrekill", ref unlocked, ref time);
        Assert.True(unlocked);
        Assert.Contains("OnAchievementUnlocked: first_ogrekill", log.ToString());

        // A dragon killed soon after the start, before the stats have come from the service: its achievement is set once they
        // come. The tower of Babel's, asked for while locked and again once unlocked, is shown unlocked the second time.
        StartTests.Play(); // a new run: the stats have not come yet
        // Both are cleared, since the first run's unlocks are still held; the new run starts them
        // locked.
        Galaxy.Api.GalaxyInstance.Stats().ClearAchievement("first_dragonkill");
        Galaxy.Api.GalaxyInstance.Stats().ClearAchievement("towerofbabel");
        // Five frames in, before the stats come, the dragon kill is awarded; 130 frames let the
        // stats arrive. The tower of Babel is asked for both before and after it is awarded.
        Then("frames 5", "press Achievements.AchieveFirstDragonKill", "frames 130", "press GalaxyManager.GetAchievement towerofbabel",
            "press Achievements.AchieveTowerOfBabel", "frames 2", "press GalaxyManager.GetAchievement towerofbabel");
        Galaxy.Api.GalaxyInstance.Stats().GetAchievement("first_dragonkill", ref unlocked, ref time);
        Assert.True(unlocked);
        Assert.True(Object.FindObjectOfType<Assets.GalaxyManager>().achList["towerofbabel"]);
    }
}
