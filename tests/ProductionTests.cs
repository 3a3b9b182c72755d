using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Group D (production and storage), played from the start: a town founded at cell 36,27 (open land by the stone at 42,29,
// with trees to the west and fertile land to the north-east), buildings placed with the mouse, the game at speed 3.
public class ProductionTests
{
    /// <summary>
    /// Only the "mouse 30 30" line, which places the keep, moves to 36,27; every other line stays,
    /// and speed 3 is added.
    /// </summary>
    internal static readonly string[] Town = StartTests.NewTownOnEasy.Select(l => l == "mouse 30 30" ? "mouse 36 27" : l).Concat(new[] { "key Alpha3" }).ToArray();

    // Lays roads on the cells given (x, z pairs), one click each (clicked twice: a repeat on a laid road does nothing).
    internal static string[] Road(params int[] xz)
    {
        List<string> l = new List<string> { "press GameUI.OnShowBuildTabClicked Town", "frames 2", "press GameUI.OnBuild road", "frames 20" };
        // xz must hold pairs: an odd count fails at xz[i + 1].
        for (int i = 0; i < xz.Length; i += 2) l.AddRange(new[] { "mouse " + xz[i] + " " + xz[i + 1], "frames 10", "click", "frames 3", "click", "frames 3" });
        // The right click leaves road mode.
        l.Add("rightclick");
        return l.ToArray();
    }

    internal static string[] Build(string tab, string name, int x, int z)
    {
        return new[] { "press GameUI.OnShowBuildTabClicked " + tab, "frames 2", "press GameUI.OnBuild " + name, "frames 20", "mouse " + x + " " + z, "frames 2", "click", "frames 2" };
    }

    static string Play(IEnumerable<string> lines, int frames)
    {
        // Plays the frames given, then shows the panels and returns what shows.
        return StartTests.Play(Town.Concat(lines).Concat(new[] { "frames " + frames, "show" }).ToArray());
    }

    // D1: a small stockpile by the forester: with wood toggled off in its ResourceFilterUI its hauler leaves the wood
    // (it goes to the keep); toggled back on, with the keep's haulers closed in its WorkerUI, the hauler fills the stockpile.
    [Fact]
    public void StockpileTakesWoodOnlyWhileToggledOn()
    {
        string shown = StartTests.Play(Town.Concat(Road(35, 27)).Concat(Build("Industry", "forester", 34, 27)).Concat(Build("Industry", "smallstockpile", 34, 26))
            .Concat(new[] { "frames 600" }).ToArray());
        // Half-cell offset: 33.6, 25.6 falls on the stockpile at 34,26.
        shown = StartTests.ClickOn("mouse 33.6 25.6", "titleText: Small Stockpile");
        Program.Act("press ResourceFilterUI.WoodToggleButton");
        Program.Act("frames 600");
        Assets.Interface.IResourceStorage stockpile = Player.inst.Buildings.Single(b => b.UniqueName == "smallstockpile").GetComponent<Stockpile>();
        Assert.Contains("titleText: Small Stockpile", shown);
        Assert.Equal(0, stockpile.StoredPublicResources().Get(FreeResourceType.Tree));
        // 12 - 8 - 2 = 2: the wood left once the forester and the stockpile are paid. More shows
        // the felled wood went to the keep.
        Assert.True(Player.inst.Resources.Get(FreeResourceType.Tree) > 12 - 8 - 2);
        Program.Act("press ResourceFilterUI.WoodToggleButton");
        StartTests.ClickOn("mouse 36.2 27.2", "titleText: Keep");
        // With no value given, the checkbox flips: the keep closes.
        Program.Act("press WorkerUI.openCheckbox");
        Program.Act("frames 600");
        Assert.False(Player.inst.keep.GetComponent<Building>().IsOpen());
        Assert.True(stockpile.StoredPublicResources().Get(FreeResourceType.Tree) > 0);

        // A hauler's job for a building with no store of its own (the road by the forester): its search finds nothing to fetch.
        var job = new Assets.Code.Jobs.FreeResourceGathererJob(Player.inst.Buildings.First(b => b.UniqueName == "road"), false);
        FreeResourceType found = FreeResourceType.None;
        int count = 0;
        Assert.Null(job.SearchForResource(FreeResourceType.None, ref found, ref count));
    }

    // D7: a quarry set against the rock (it faces the stone at 42,29) cuts stone: the HUD and its output panel show it.
    [Fact]
    public void QuarryFacingRockCutsStone()
    {
        string shown = Play(Road(39, 28, 40, 28).Concat(Build("Industry", "quarry", 41, 29)), 1000);
        int stone = Player.inst.Resources.Get(FreeResourceType.Stone);
        Assert.True(stone > 0);
        Assert.Contains("stoneTextUI: " + stone, shown);
        Assert.Contains("OutputUI/title: Stone Output:", shown);
    }

    // A new town on Easy, or Peaceful (no raids, no dragons), with the keep at 36,27, a forester at 34,27 and a quarry at
    // 41,29 by its roads.
    internal static void NewTownWithAForesterAndAQuarry(bool peaceful = false)
    {
        // Only the difficulty button changes when peaceful.
        StartTests.Play(Town.Select(l => peaceful ? l.Replace("OnClickedEasyMode", "OnClickedPeacefulMode") : l).Concat(Road(35, 27))
            .Concat(Build("Industry", "forester", 34, 27)).Concat(Road(39, 28, 40, 28)).Concat(new[] { "frames 800" })
            .Concat(Build("Industry", "quarry", 41, 29)).ToArray());
    }

    // D7 (iron): the deposit at 31,34 lies past trees by the lake. From a new town whose forester and quarry have worked for
    // the frames given, then closed to free builders and miners: roads north to 37,34 and west to 35,34, bridges over 35-33,35,
    // and an iron mine at 32,34 facing the deposit, then the buildings named (tab, name, x, z).
    static void IronMineFromANewTown(int frames, params (string, string, int, int)[] more)
    {
        NewTownWithAForesterAndAQuarry();
        Program.Act("frames " + frames);
        StartTests.Close("mouse 41.2 29.2", "Quarry");
        StartTests.Close("mouse 34.2 27.2", "Forester");
        string[] bridges = Road(35, 35, 34, 35, 33, 35).Select(l => l.Replace("OnBuild road", "OnBuild bridge")).ToArray();
        foreach (string l in Road(37, 30, 37, 31, 37, 32, 37, 33, 37, 34, 36, 34, 35, 34).Concat(bridges).Concat(Build("Industry", "ironmine", 32, 34))
            .Concat(more.SelectMany(b => Build(b.Item1, b.Item2, b.Item3, b.Item4)))) Program.Act(l);
    }

    // D7 (iron): the mine's miners dig ore: the HUD and the mine's output panel show it.
    [Fact]
    public void IronMineFacingTheDepositDigsOre()
    {
        IronMineFromANewTown(1500);
        // At most 4000 frames for the first ore.
        for (int i = 0; i < 40 && Player.inst.Resources.Get(FreeResourceType.IronOre) == 0; i++) Program.Act("frames 100");
        string shown = StartTests.ClickOn("mouse 32.2 34.2", "titleText: Iron Mine");
        Assert.Matches(@"ironTextUI: [1-9]", shown);
        Assert.Contains("OutputUI/title: Iron Output:", shown);
        Assert.Contains("PersonDesc: Workers: | 2/2", shown);
    }

    // D10: with more wood saved, a charcoal maker and a blacksmith are built beside the iron mine; the keep's haulers then
    // close to man the mine. The blacksmith forges the ore and the charcoal into tools and armament by turns until the
    // charcoal runs out (the forester is closed): its panel then asks for charcoal.
    [Fact]
    public void BlacksmithForgesToolsAndArmamentByTurns()
    {
        IronMineFromANewTown(3500, ("Industry", "charcoalmaker", 41, 27), ("Industry", "blacksmith", 38, 31));
        Blacksmith smith = Player.inst.Buildings.Single(b => b.UniqueName == "blacksmith").GetComponent<Blacksmith>();
        // Both must stand before the keep's haulers close, since it is they who build.
        for (int i = 0; i < 40 && !(smith.GetComponent<Building>().IsBuilt() && Player.inst.Buildings.Single(b => b.UniqueName == "ironmine").IsBuilt()); i++) Program.Act("frames 100");
        StartTests.Close("mouse 38 29", "Keep");
        int tools = 0, armament = 0;
        // Runs until tools and armament were both seen and the blacksmith shows an error (its
        // charcoal gone).
        for (int i = 0; i < 100 && !(tools > 0 && armament > 0 && ((IOutputInfo)smith).GetError() != null); i++)
        {
            Program.Act("frames 100");
            // The highest count seen is kept, since tools are taken away to the mine.
            tools = System.Math.Max(tools, Player.inst.Resources.Get(FreeResourceType.Tools)); // tools go on to the mine
            armament = Player.inst.Resources.Get(FreeResourceType.Armament);
        }
        string shown = StartTests.ClickOn("mouse 38.2 31.2", "titleText: Blacksmith");
        Assert.True(tools > 0 && armament > 0);
        Assert.Contains("armamentTextUI: " + armament, shown);
        Assert.Contains("OutputUI/errorUI/errorText: 需要木炭，当前不可用", shown);
    }

    // D5: an orchard on the fertile land, paid with the forester's wood: it bears apples only after its 2 years, at the end
    // of a summer, and its harvester brings them to the keep as food.
    [Fact]
    public void OrchardMaturesThenYieldsApplesAsFood()
    {
        string shown = Play(Road(35, 27).Concat(Build("Industry", "forester", 34, 27)).Concat(Road(37, 30))
            .Concat(Road(39, 28, 40, 28, 40, 29, 40, 30, 40, 31, 40, 32, 40, 33, 40, 34, 39, 34, 38, 34, 37, 34))
            .Concat(new[] { "frames 1000" }).Concat(Build("Food", "orchard", 37, 31)), 4300);
        int food = Player.inst.Resources.Get(FreeResourceType.Wheat);
        // The orchard bears only after 2 years, so 4300 frames must reach year 4.
        Assert.True(Player.inst.CurrYear >= 4 && food > 0, "year " + Player.inst.CurrYear + " food " + food);
        Assert.Contains("foodTextUI: " + food + "/50", shown);
    }

    // D6: a forester by the trees west of the keep: its woodcutters fell them, and the 4 wood left after paying for it grows.
    [Fact]
    public void ForesterFellsTreesForWood()
    {
        string shown = Play(Road(35, 27).Concat(Build("Industry", "forester", 34, 27)), 900);
        int wood = Player.inst.Resources.Get(FreeResourceType.Tree);
        // 12 - 8 = 4: the wood left after the forester is paid.
        Assert.True(wood > 12 - 8, "wood " + wood);
        Assert.Contains("woodTextUI: " + wood, shown);
    }

    // D8: with the quarry's first stone and the forester's wood, the player closes the quarry (WorkerUI's open checkbox) to
    // free a villager and builds a charcoal maker: its worker fetches wood and burns it into charcoal on the HUD.
    [Fact]
    public void CharcoalMakerBurnsWoodIntoCharcoal()
    {
        // 40.6, 28.6 selects the quarry at 41,29. Its box is set to false, so it closes whatever
        // its state.
        string shown = Play(Road(35, 27).Concat(Build("Industry", "forester", 34, 27)).Concat(Road(39, 28, 40, 28)).Concat(new[] { "frames 1000" })
            .Concat(Build("Industry", "quarry", 41, 29)).Concat(new[] { "frames 1200", "rightclick", "mouse 40.6 28.6", "click", "frames 3", "press WorkerUI.openCheckbox false", "frames 3", "rightclick" })
            .Concat(Build("Industry", "charcoalmaker", 41, 27)), 1800);
        int charcoal = Player.inst.Resources.Get(FreeResourceType.Charcoal);
        Assert.True(charcoal > 0);
        Assert.Contains("charcoalTextUI: " + charcoal, shown);
    }

    // D9: charcoal made as for D8, the forester is closed for a farm and a bakery by the road east of it; the charcoal maker
    // and the keep close so that both bakers work. The bakery turns the farm's wheat and the charcoal into loaves; a house
    // then built beside it (the farmers freed to keep it) has its homemaker collect them.
    [Fact]
    public void BakeryBakesBreadThatAHomeCollects()
    {
        StartTests.Play(Town.Concat(Road(35, 27)).Concat(Build("Industry", "forester", 34, 27)).Concat(Road(39, 28, 40, 28)).Concat(new[] { "frames 1000" })
            .Concat(Build("Industry", "quarry", 41, 29)).Concat(new[] { "frames 2000" }).ToArray());
        StartTests.Close("mouse 41.2 29.2", "Quarry");
        foreach (string l in Build("Industry", "charcoalmaker", 41, 27).Concat(new[] { "frames 1500" })) Program.Act(l);
        StartTests.Close("mouse 34.2 27.2", "Forester");
        foreach (string l in Road(37, 30, 40, 29, 40, 30, 40, 31, 40, 32, 40, 33, 40, 34, 39, 34, 38, 34, 37, 34).Concat(TownLifeTests.Place("Food", "farm", 37, 31))
            .Concat(TownLifeTests.Place("Food", "bakery", 41, 31)).Concat(new[] { "frames 600" })) Program.Act(l);
        StartTests.Close("mouse 41.2 27.2", "Charcoal Maker");
        StartTests.Close("mouse 38 29", "Keep");
        Building bakery = Player.inst.Buildings.Single(b => b.UniqueName == "bakery");
        for (int i = 0; i < 30 && !bakery.IsBuilt(); i++) Program.Act("frames 100");
        int loaves = 0;
        for (int i = 0; i < 30 && loaves == 0; i++) { Program.Act("frames 100"); loaves = Loaves(); }
        Assert.True(loaves > 0);
        StartTests.Close("mouse 38.2 32.2", "Farm");
        foreach (string l in TownLifeTests.Place("Town", "smallhouse", 41, 33)) Program.Act(l);
        int most = loaves;
        // Runs until the count falls below the highest seen, at most 40 rounds.
        for (int i = 0; i < 40 && loaves >= most; i++) { Program.Act("frames 100"); most = System.Math.Max(most, loaves); loaves = Loaves(); }
        Assert.True(loaves < most, "no bread collected"); // nothing else takes bread: the keep's haulers are closed
    }

    static int Loaves()
    {
        string shown = StartTests.ClickOn("mouse 41.6 31.6", "titleText: Bakery");
        // Any other panel text fails the match and the test.
        Match m = Regex.Match(shown, @"explanation: (\d+) loaves of bread ready to be picked up by heads of household\. \| Food: \d+/10 \| Charcoal: \d+/5");
        Assert.True(m.Success, shown);
        return int.Parse(m.Groups[1].Value);
    }

    // D11 (well): a house by the keep; with the quarry's stone a well is placed 3 cells away, and the quarry closed to free
    // builders for it: once it is built, the house's happiness in its OutputUI rises by the well's 8.
    [Fact]
    public void WellNearAHomeMakesItHappier()
    {
        // 38.6, 28.6 selects the house at 39,29.
        string[] select = { "rightclick", "mouse 38.6 28.6", "click", "frames 3", "show" };
        Play(Road(39, 28, 40, 28).Concat(Build("Industry", "quarry", 41, 29)).Concat(Build("Town", "smallhouse", 39, 29)), 1200);
        string shown = string.Concat(Build("Town", "well", 41, 27).Select(Program.Act));
        StartTests.Close("mouse 41.2 29.2", "Quarry");
        Building well = Player.inst.Buildings.Single(b => b.UniqueName == "well");
        // Each round shows the house's panel again, so shown holds the last one from before the
        // well stood.
        for (int i = 0; i < 200 && !well.IsBuilt(); i++) shown = string.Concat(select.Concat(new[] { "frames 10" }).Select(Program.Act)); // the last panel before
        // The panel after the well stands is added at the end.
        shown += string.Concat(new[] { "frames 60" }.Concat(select).Select(Program.Act));
        Assert.Contains("titleText: House", shown);
        Assert.Equal(Happiness(shown) + 8, Happiness(shown.Substring(shown.LastIndexOf("titleText")))); // the first panel, then the last
    }

    static int Happiness(string shown)
    {
        // Reads the first OutputUI/num in the text: "OutputUI/num: 12\n" gives 12.
        int at = shown.IndexOf("OutputUI/num: ") + "OutputUI/num: ".Length;
        return int.Parse(shown.Substring(at, shown.IndexOf('\n', at) - at));
    }

    // D2: a small granary raises the food cap on the HUD by its 50.
    [Fact]
    public void GranaryRaisesTheFoodCap()
    {
        string shown = Play(Road(35, 27).Concat(Build("Food", "smallgranary", 35, 29)), 600);
        // 50 for the keep and 50 for the granary: a cap of 100.
        Assert.Contains("foodTextUI: 0/100", shown);
    }

    // D4: a farm on the fertile land north-east of the keep grows wheat, and its harvesters carry it to the keep's food.
    [Fact]
    public void FarmGrowsWheatForTheFood()
    {
        string shown = Play(Road(37, 30).Concat(Road(39, 28, 40, 28, 40, 29, 40, 30, 40, 31, 40, 32, 40, 33, 40, 34, 39, 34, 38, 34, 37, 34))
            .Concat(Build("Food", "farm", 37, 31)), 700);
        int food = Player.inst.Resources.Get(FreeResourceType.Wheat);
        Assert.True(food > 0, string.Join(" ", Player.inst.Buildings.Select(b => b.UniqueName + b.transform.position + b.IsBuilt() + b.jobs.Count(j => j.employee != null))) + " season " + Weather.inst.season + " t " + UnityEngine.Time.time);
        Assert.Contains("foodTextUI: " + food + "/50", shown);
    }

    // D12: from the town save (year 34, throne room built, 50 wood, 60 stone, 60 gold, every villager at work), the player
    // closes both farms, the quarry at 41,29 and the forester so that three villagers are free to build, and places a chamber
    // of war (20 wood, 40 stone, 50 gold) on the free land 41-42 x 31-32 by the road and the quarry. The freed villagers build
    // it; selected, its ChamberOfWarUI offers a sword hero for 50 gold and 5 armament and an archer hero for 50 gold and 5
    // tools. The save has neither armament nor tools (and 10 gold left), so both train buttons are refused: nothing is paid,
    // no hero trains, no army appears.
    [Fact]
    public void D12_ChamberOfWarOffersHeroesTheSaveCannotPay()
    {
        StartTests.FromSave("key Alpha3");
        StartTests.FreeBuildersInTheSave();
        // Two right clicks: out of build mode, then nothing selected.
        foreach (string line in Build("Castle", "chamberofwar", 41, 31).Concat(new[] { "rightclick", "frames 2", "rightclick", "frames 5" })) Program.Act(line);
        Building chamber = Player.inst.Buildings.Single(b => b.UniqueName == "chamberofwar");
        for (int i = 0; i < 40 && !chamber.IsBuilt(); i++) Program.Act("frames 100");
        Assert.True(chamber.IsBuilt());
        string shown = StartTests.ClickOn("mouse 41.6 31.6", "titleText: Chamber of War");
        Assert.Contains("ChamberOfWarUI/status: Ready to train a hero", shown);
        Assert.Contains("ChamberOfWarUI/swordCost: 5 Armament 50 Gold", shown);
        Assert.Contains("ChamberOfWarUI/arrowCost: 5 Tools 50 Gold", shown);
        int gold = Player.inst.Resources.Get(FreeResourceType.Gold);
        Assert.True(gold < 50 && Player.inst.Resources.Get(FreeResourceType.Armament) == 0 && Player.inst.Resources.Get(FreeResourceType.Tools) == 0);
        shown = string.Concat(new[] { "press ChamberOfWarUI.OnTrainSwordHero", "press ChamberOfWarUI.OnTrainArrowHero", "frames 100", "show" }.Select(Program.Act));
        ChamberOfWar war = chamber.GetComponent<ChamberOfWar>();
        Assert.False(war.training);
        Assert.All(war.heros, h => Assert.Null(h));
        Assert.Contains("ChamberOfWarUI/status: Ready to train a hero", shown);
        // At least as much gold as before: nothing was paid, though gold may still come in.
        Assert.True(Player.inst.Resources.Get(FreeResourceType.Gold) >= gold);
    }

    // D11 (church, library): from the town save the player closes both farms, the quarry at 41,29 and the forester (as for
    // the chamber of war) to free three builders, and places a 2x2 hope building on the free land 40-41 x 26-27, by the road
    // 39,26-27, the keep's stock and the house at 40,25. Returns the house at 40,24's OutputUI happiness before it.
    static int HopeBuildingFromSave(string name, int wait)
    {
        StartTests.FromSave("key Alpha3");
        StartTests.FreeBuildersInTheSave();
        string shown = StartTests.ClickOn("mouse 40.5 24.5", "titleText: House");
        Assert.Contains("titleText: House", shown);
        // No house has hope access before the building.
        Assert.All(Player.inst.Residentials, h => Assert.False(((IResidence)h).HasHopeAccess()));
        // a dragon may come at the start of a summer (DragonSpawn: 30%) and burn the houses: the runs here had none
        Program.Act("frames " + wait);
        foreach (string line in Build("Town", name, 40, 26).Concat(new[] { "rightclick", "frames 2", "rightclick", "frames 5" })) Program.Act(line);
        Building built = Player.inst.Buildings.Single(b => b.UniqueName == name);
        for (int i = 0; i < 30 && !built.IsBuilt(); i++) Program.Act("frames 100");
        Assert.Empty(Assets.Code.DragonSpawn.inst.currentDragons);
        Assert.True(built.IsBuilt(), name + " not built");
        Program.Act("frames 100");
        // The happiness from the panel read before the building.
        return Happiness(shown);
    }

    // D11 (church, 20 wood 20 stone, no workers): once built, the house's happiness in its OutputUI rises by the church's
    // 10 (Home.RefreshBonuses: churchHappiness), both houses have hope access, and Player.HappinessFromHope (moved only past
    // 50 workers or below 0) stays 0 in this town of 5.
    [Fact]
    public void D11_ChurchByTheHousesMakesThemHappier()
    {
        int before = HopeBuildingFromSave("church", 40);
        string shown = StartTests.ClickOn("mouse 40.5 24.5", "titleText: House");
        Assert.Contains("titleText: House", shown);
        Assert.Equal(before + 10, Happiness(shown));
        Assert.Contains("woodTextUI: 30", shown);
        Assert.All(Player.inst.Residentials, h => Assert.True(((IResidence)h).HasHopeAccess()));
        Assert.Equal(0, Player.inst.HappinessFromHope);
    }

    // D11 (library, 20 wood 10 stone, 2 workers at 3 gold): built, two of the freed villagers staff it; its OutputUI shows
    // the knowledge it holds (1 of 20 at first) and the wages; the house's happiness rises by that knowledge, and the
    // librarians' wages are paid from the gold.
    [Fact]
    public void D11_LibraryGathersKnowledgeThatMakesHomesHappier()
    {
        int before = HopeBuildingFromSave("library", 40);
        Building building = Player.inst.Buildings.Single(b => b.UniqueName == "library");
        Library library = building.GetComponent<Library>();
        string shown = StartTests.ClickOn("mouse 40.5 24.5", "titleText: House");
        Assert.Equal(before + library.knowledge, Happiness(shown));
        Assert.Equal(1, library.knowledge);
        Assert.All(Player.inst.Residentials, h => Assert.True(((IResidence)h).HasHopeAccess()));
        int gold = Player.inst.Resources.Get(FreeResourceType.Gold);
        // Waits up to 2000 frames for the wages to take gold.
        for (int i = 0; i < 20 && Player.inst.Resources.Get(FreeResourceType.Gold) >= gold; i++) Program.Act("frames 100");
        Assert.Equal(2, building.jobs.Count(j => j.employee != null));
        Assert.True(Player.inst.Resources.Get(FreeResourceType.Gold) < gold, "no wages paid");
        shown = StartTests.ClickOn("mouse 40.5 26.5", "titleText: Library");
        Assert.Contains("OutputUI/num: " + library.knowledge, shown);
        Assert.Contains("OutputUI/explanation: Gaining knowledge over time, knowledge is happiness: | " + library.knowledge + "/20 knowledge stored. | Wages: 12 gold per year.", shown);
    }

    // D11, C5 (wages): the library of the town save, staffed; with the tax set to none (Player.CycleTaxRate from the top) and a
    // chamber of war placed for 50 gold, its wages take the last gold: with none, its librarians leave it (Job.paid) for good.
    [Fact]
    public void D11_ALibraryWithNoGoldLosesItsLibrarians()
    {
        HopeBuildingFromSave("library", 40);
        Building library = Player.inst.Buildings.Single(b => b.UniqueName == "library");
        for (int i = 0; i < 20 && library.jobs.Count(j => j.employee != null) < 2; i++) Program.Act("frames 100");
        Assert.Contains("PersonDesc: Workers: | 2/2", StartTests.ClickOn("mouse 40.5 26.5", "titleText: Library"));
        foreach (string line in new[] { "rightclick", "press Player.CycleTaxRate" }.Concat(Build("Castle", "chamberofwar", 41, 31)).Concat(new[] { "rightclick", "frames 2", "rightclick" })) Program.Act(line);
        // Runs until the gold is gone; 300 more frames let the librarians leave.
        for (int i = 0; i < 30 && Player.inst.Resources.Get(FreeResourceType.Gold) > 0; i++) Program.Act("frames 100");
        Program.Act("frames 300");
        string shown = StartTests.ClickOn("mouse 40.5 26.5", "titleText: Library");
        Assert.Contains("OutputUI/errorUI/errorText: No gold with which to pay librarians.", shown);
        Assert.Contains("PersonDesc: Workers: | 0/2", shown);
    }

    // D3: from the town save (the end of a summer; the town starves) the player frees three builders (both farms, the
    // quarry at 41,29 and the forester closed) and places a market (20 wood 5 stone) on 40-41 x 26-27, by the road 39,26-27
    // and the houses. Once built, two of the freed villagers staff it, and the player reopens the farm at 36,23 (WorkerUI's
    // open checkbox) for the third. In the next summer the farm's hay stack fills; the market's merchants bring the wheat
    // into it: its OutputUI lists the food held for pick up. Then the houses' homemakers (the only ones who take from a
    // market: the merchants' own filter skips markets) carry wheat away from it: its stock falls.
    [Fact]
    public void D3_MarketGathersWheatThatHomesTake()
    {
        StartTests.FromSave("key Alpha3");
        StartTests.FreeBuildersInTheSave();
        Program.Act("frames 40");
        foreach (string line in Build("Food", "market", 40, 26).Concat(new[] { "rightclick", "frames 2", "rightclick", "frames 5" })) Program.Act(line);
        Building building = Player.inst.Buildings.Single(b => b.UniqueName == "market");
        Market market = building.GetComponent<Market>();
        for (int i = 0; i < 30 && !building.IsBuilt(); i++) Program.Act("frames 100");
        Assert.True(building.IsBuilt(), "market not built");
        Assert.Contains("titleText: Farm", StartTests.ClickOn("mouse 37.5 24.5", "titleText: Farm"));
        // Set to true outright, so the farm opens whatever its state.
        foreach (string line in new[] { "press WorkerUI.openCheckbox true", "frames 3", "rightclick", "frames 2" }) Program.Act(line);
        int wheat = 0;
        // The merchants' first wheat, within 2000 frames.
        for (int i = 0; i < 40 && wheat == 0; i++) { Program.Act("frames 50"); wheat = market.StoredPublicResources().Get(FreeResourceType.Wheat); }
        Assert.True(wheat > 0, "no wheat in the market");
        Assert.Equal(2, building.jobs.Count(j => j.employee != null));
        string shown = StartTests.ClickOn("mouse 40.5 26.5", "titleText: Market");
        Assert.Contains("titleText: Market", shown);
        Assert.Contains("OutputUI/explanation: Resources available for pick up:Food: " + wheat + " / 50 | Charcoal: 0 / 25", shown);
        Assert.DoesNotContain("errorText", shown); // no error of its own, none left from a panel shown before
        int peak = wheat;
        bool homemakerCarried = false;
        // Runs until the stock falls below its highest, at most 1000 frames.
        for (int i = 0; i < 40 && wheat >= peak; i++)
        {
            Program.Act("frames 25");
            wheat = market.StoredPublicResources().Get(FreeResourceType.Wheat);
            peak = System.Math.Max(peak, wheat);
        }
        Assert.True(wheat < peak, "no homemaker took wheat from the market (" + wheat + ")");
        for (int i = 0; i < 20 && !homemakerCarried; i++)
        {
            // A homemaker is a job of a house whose worker carries wheat.
            homemakerCarried = Player.inst.Residentials.Any(h => ((UnityEngine.Component)h).GetComponent<Building>().jobs.Any(j => j.employee != null && j.employee.GetCarriedResourceAmount().Get(FreeResourceType.Wheat) > 0));
            if (!homemakerCarried) Program.Act("frames 5");
        }
        Assert.True(homemakerCarried, "no homemaker carries wheat");
    }
}
