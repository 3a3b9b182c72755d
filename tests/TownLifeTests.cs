using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

// Group C: town life (jobs, homes, food, happiness, resources), played from the start as a player would.
public class TownLifeTests
{
    // A new town on Easy with the keep at 22,22 (open, fertile land), at speed 3.
    static readonly string[] Town = StartTests.NewTownOnEasy.Select(l => l == "mouse 30 30" ? "mouse 22 22" : l).Concat(new[] { "key Alpha3" }).ToArray();

    // Roads from the keep's east side: up x=25 (z 24 down to 20), then east along z=24 and z=20 to x=28 (around a farm site).
    static string[] Roads()
    {
        // The road tool is picked once and stays picked for every cell below, until the
        // right-click at the end.
        List<string> l = new List<string> { "press GameUI.OnShowBuildTabClicked Town", "frames 2", "press GameUI.OnBuild road", "mouse 25 24", "frames 20" };
        foreach (int[] c in new[] { new[] { 25, 24 }, new[] { 25, 23 }, new[] { 25, 22 }, new[] { 25, 21 }, new[] { 25, 20 },
            new[] { 26, 24 }, new[] { 27, 24 }, new[] { 28, 24 }, new[] { 26, 20 }, new[] { 27, 20 } })
            l.AddRange(new[] { "mouse " + c[0] + " " + c[1], "frames 3", "click", "frames 3" });
        l.AddRange(new[] { "rightclick", "frames 30" });
        return l.ToArray();
    }

    // Picks a building from a tab and places it with its corner at x,z (pointing again just before the click: the camera drifts),
    // then right-clicks twice: the next copy the game offers may be picked up on the first one.
    internal static string[] Place(string tab, string name, int x, int z)
    {
        string at = "mouse " + x + " " + z;
        return new[] { "press GameUI.OnShowBuildTabClicked " + tab, "frames 2", "press GameUI.OnBuild " + name, at, "frames 20", at, "frames 3", "click", "frames 3",
            "rightclick", "frames 2", "rightclick", "frames 2" };
    }

    /// <summary>
    /// The parts are joined in order and played as one run from a fresh scene.
    /// </summary>
    static string Play(params string[][] parts) { return StartTests.Play(parts.SelectMany(p => p).ToArray()); }
    static string Act(params string[] lines) { return string.Concat(lines.Select(Program.Act)); }
    /// <summary>
    /// First throws if no building of that name exists.
    /// </summary>
    static Building Built(string name) { return Player.inst.Buildings.First(b => b.UniqueName == name); }

    [Fact]
    public void C1_AFarmTakesIdleVillagersClosingItFreesThemAndOpeningItTakesTheSkilledBack()
    {
        // 400 frames give the builders time to finish; the click then opens the farm's WorkerUI,
        // which "show" reads.
        Play(Town, Roads(), Place("Food", "farm", 26, 21), new[] { "frames 400", "mouse 26.2 21.2", "frames 2", "click", "frames 5" });
        Building farm = Built("farm");
        Assert.True(farm.IsBuilt());
        Assert.Contains("WorkerUI/workerUI/PersonDesc: Workers: | 2/2", Act("show"));
        List<Villager> farmers = farm.jobs.Select(j => j.employee).ToList();
        int idle = Player.inst.AvailableWorkers();

        string shown = Act("press WorkerUI.openCheckbox", "frames 20", "show");
        Assert.False(farm.IsOpen());
        Assert.Contains("Workers: | 0/2", shown);
        Assert.Equal(idle + 2, Player.inst.AvailableWorkers());
        Assert.All(farmers, v => Assert.Null(v.job));

        shown = Act("press WorkerUI.openCheckbox", "frames 30", "show");
        Assert.Contains("Workers: | 2/2", shown);
        Assert.Equal(idle, Player.inst.AvailableWorkers());
        // The skill key is a string hash code. In .NET it may differ between processes but is
        // stable within one, so it matches the key the game uses in this run.
        int farming = "Farming".GetHashCode();
        Assert.All(farm.jobs, j => Assert.True(j.employee.FindSkill(farming) > 0f)); // the skilled farmers are picked before the others
    }

    [Fact]
    public void C2_TheHomelessMoveIntoBuiltHousesNewcomersSettleInTheFreeSlotsAndTheUnfedStarve()
    {
        Play(Town);
        Assert.Equal(5, Player.inst.Homeless.Count);
        Act(Roads().Concat(Place("Town", "smallhouse", 26, 25)).Concat(Place("Town", "smallhouse", 27, 25)).ToArray());
        // Two small houses of 5 slots each make 10 slots for the 5 villagers. This polls at most
        // 15 × 100 frames.
        for (int i = 0; i < 15 && Player.inst.TotalResidentialSlots() < 10; i++) Act("frames 100"); // the builders finish both
        Assert.Equal(0, Player.inst.Homeless.Count);
        Assert.Equal(10, Player.inst.TotalResidentialSlots());
        Assert.Equal(5, Player.inst.Workers.Count);
        Act("frames 100"); // housed, their thought of a house turns to a satisfied one for a while, then goes
        Villager[] content = Villagers().Where(v => v.missedMeal == 0 && !v.sick).ToArray();
        Assert.NotEmpty(content);
        Assert.All(content, v => Assert.False(v.thought.gameObject.activeSelf));

        // Visitors come every game minute; in a town this glum (food -25) they stay only by chance (70%), so give it several.
        for (int i = 0; i < 80 && Player.inst.Workers.Count == 5; i++) Act("frames 100");
        Assert.True(Player.inst.Workers.Count > 5);
        // Every villager has a home: the residents of all homes add up to the worker count.
        Assert.Equal(Player.inst.Workers.Count, Player.inst.Residentials.Cast<Home>().Sum(h => h.Residents.Count));
        string shown = Act("frames 300", "show");
        Assert.Contains("found a satisfactory home and decided to stay to serve you", shown);
        // A meal a year: with more than five villagers, those in homes that miss two may starve (Player.EatFood).
        for (int i = 0; i < 80 && !shown.Contains("died of starvation"); i++) shown = Act("frames 100", "show");
        Assert.Contains("died of starvation", shown);
    }

    // The town of tests/data/city (45 villagers) made as glum as can be (happiness 0, held there): when the visitors come,
    // none settle, and three or four villagers leave the kingdom.
    [Fact]
    public void C2_WithNoHappinessLeftVillagersLeaveInsteadOfSettling()
    {
        StartTests.FromSave("city", new string[0]);
        Player p = Player.inst;
        p.AddHappinessMod("misery", 1000, -200, "misery");
        // Happiness only moves toward its target step by step, so it is set to 0 directly rather
        // than waiting for it to fall.
        p.TownHappiness = 0;
        int before = p.TotalWorkers();
        ((Timer)typeof(Player).GetField("personArrivalTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p)).ForceExpire();
        string shown = Act("frames 2", "show");
        Assert.Equal(0, p.TownHappiness);
        Assert.Contains(" left the kingdom.", shown);
        // Whether 3 or 4 leave depends on the draws, so both are accepted.
        Assert.InRange(before - p.TotalWorkers(), 3, 4);
    }

    [Fact]
    public void C3_TheHomemakerFetchesTheFarmsWheatFromTheKeepAndTheResidentsEatIt()
    {
        Play(Town, Roads(), Place("Town", "smallhouse", 26, 25), Place("Food", "farm", 26, 21), new[] { "frames 2000" });
        Home home = Player.inst.Residentials.Cast<Home>().Single();
        Assert.Equal(5, home.Residents.Count);
        Assert.True(Player.inst.currConsumption.foodPeople > 3); // more than the 3 wheat a new house starts with
        Assert.Contains("Residents: | 5/5", Act("mouse 26.2 25.2", "frames 2", "click", "frames 5", "show"));
    }

    [Fact]
    public void C4_HappinessFallsTowardsWhatTheTownOffersAndTheKeepsAdvisorsSayWhy()
    {
        Play(Town, new[] { "frames 800" });
        Player p = Player.inst;
        Assert.Equal(50, p.houseHappiness); // no homes yet: counted as average
        Assert.True(p.HappinessFromFood < 0 && p.HappinessFromHomeless < 0);
        // The target is the plain sum of these five parts; with no homes, the house part counts as
        // 50.
        Assert.Equal(p.houseHappiness + p.HappinessFromFood + p.HappinessFromHope + p.HappinessFromHomeless + p.HappinessFromMods, p.CurrTargetHappiness);
        // The town's happiness is still above the target because it falls toward it over time, not
        // at once.
        Assert.True(p.TownHappiness < 100 && p.TownHappiness > p.CurrTargetHappiness);

        // The click opens the keep's WorkerUI, and its custom button opens the advisors.
        Act("mouse 22.2 22.2", "frames 2", "click", "frames 5", "press WorkerUI.CustomButtonClicked", "frames 2");
        string food = Act("press AdvisorUI.OnAdvisorClicked 0", "frames 2", "show");
        Assert.Contains("平民们正在挨饿", food); // farmadvise3: no food at all
        Assert.Contains("用修路，盖屋", Act("press AdvisorUI.OnAdvisorClicked 1", "frames 2", "show")); // houseneed0, said when the keep was built
    }

    [Fact]
    public void C5_WithoutAThroneRoomNoTaxCanBeSetAndNoGoldKept()
    {
        string shown = Play(Town, new[] { "press Player.CycleTaxRate", "frames 2", "show" }); // the tax button
        Assert.Equal(0, Player.inst.taxRate);
        Assert.Equal(0, Player.inst.MaxGoldStorage);
        Assert.Contains("goldTextUI: 0/0", shown);
    }

    [Fact]
    public void C5_WithAThroneRoomTheTopTaxBringsGoldUnderItsCap()
    {
        StartTests.FromSave();
        Assert.Equal(3, Player.inst.taxRate);
        int gold = Player.inst.Resources.Get(FreeResourceType.Gold);
        // At most 30 × 100 frames, stopping on the first gold paid.
        for (int i = 0; i < 30 && Player.inst.Resources.Get(FreeResourceType.Gold) == gold; i++) Act("frames 100"); // the homes pay in turn
        Assert.True(Player.inst.Resources.Get(FreeResourceType.Gold) > gold);
        Assert.Equal(1000, Player.inst.MaxGoldStorage);
        Assert.Contains("goldTextUI: " + Player.inst.Resources.Get(FreeResourceType.Gold) + "/1000", Act("show"));
    }

    [Fact]
    public void C6_TheHudCountsTheKeepsWoodLessWhatIsHeldOrWaitsToBeBuilt()
    {
        string shown = Play(Town, Roads(), new[] { "show" });
        Assert.Contains("woodTextUI: 12", shown);
        Assert.Contains("foodTextUI: 0/50", shown);
        // Picking the house sets its cost aside: 12 − 3 = 9 shown while it is held.
        Assert.Contains("woodTextUI: 9", Act("press GameUI.OnShowBuildTabClicked Town", "press GameUI.OnBuild smallhouse", "frames 2", "show")); // held: set aside
        // Dropping the tool gives the 3 wood back to the count.
        Assert.Contains("woodTextUI: 12", Act("rightclick", "frames 2", "show"));
        shown = Act(Place("Town", "smallhouse", 26, 25).Concat(new[] { "show" }).ToArray());
        Assert.False(Built("smallhouse").IsBuilt());
        Assert.Contains("woodTextUI: 9", shown); // placed: its cost still waits in the keep, set aside
        shown = Act("frames 300", "show");
        Assert.True(Built("smallhouse").IsBuilt());
        // Once built, the 3 wood has really left the keep: 12 − 3 = 9 in its stack.
        Assert.Equal(9, Player.inst.keep.woodStack.Count());
        Assert.Contains("woodTextUI: 9", shown);
    }

    // tests/data/crowd: the town of city.txt played on to the winter of year 42 (crowd.txt): 131 villagers, a hospital with
    // two healers; the eldest has a quarter of a year to live (Villager.life runs down with game time).
    static Villager[] Villagers() { return Player.inst.Workers.data.Take(Player.inst.Workers.Count).ToArray(); }

    [Fact]
    public void C7_TheEldestDieOfOldAge()
    {
        StartTests.FromSave("crowd", new[] { "key Alpha3" });
        // Those whose remaining life is shorter than a year's length, so at speed 3 one of them
        // should die within the loop below.
        string[] elders = Villagers().Where(v => v.life < Weather.inst.TimeInYear()).Select(v => v.name).ToArray();
        string shown = "";
        // At most 15 × 100 frames, stopping on the first death from old age.
        for (int i = 0; i < 15 && !shown.Contains(" has died of old age."); i++) shown = Act("frames 100", "show");
        Assert.Contains(elders, name => shown.Contains("LogEntry(Clone)/text: " + name + " has died of old age."));
    }

    // In a town of 40 or more, every 120 s a roll may kill a villager by mishap; at 75 or more it may bring the plague. The test
    // runs each roll at once (its timer expired) from a seed: 10 draws a death, 1 a plague; the hospital's healers walk to the
    // sick and cure them before the plague kills them (40 s).
    [Fact]
    public void C7_MishapsAndThePlagueStrikeABigTownAndTheHospitalsHealersCureTheSick()
    {
        StartTests.FromSave("crowd", new[] { "key Alpha3" });
        Timer rolls = (Timer)typeof(Player).GetField("randomEventTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Player.inst);
        string[] mishaps = { "一位平民不幸死亡，死因不明。", "陛下，我们其中一位平民不幸溺死了。", "陛下，我们其中一位平民不幸死于木材砍伐事故中。", "Sire, one of our peasants died in a stone mining accident" };
        int before = Player.inst.TotalWorkers();
        rolls.ForceExpire();
        // The seed is set just before the roll, so the draw is fixed: seed 10 brings a death by
        // mishap.
        Act("seed 10", "press Player.UpdateRandomEvents");
        // Exactly one villager is gone.
        Assert.Equal(before - 1, Player.inst.TotalWorkers());
        string shown = Act("frames 1", "show");
        Assert.Contains(mishaps, m => shown.Contains("LogEntry(Clone)/text: " + m));
        rolls.ForceExpire();
        // Seed 1 brings the plague. The town must still hold 75 after the earlier death, or no
        // plague can be rolled.
        Act("seed 1", "press Player.UpdateRandomEvents");
        Villager[] sick = Villagers().Where(v => v.sick).ToArray();
        Assert.True(Player.inst.TotalWorkers() >= 75);
        Assert.NotEmpty(sick);
        Assert.Contains("可怕的瘟疫席卷了王国领地！", Act("frames 1", "show"));
        // The healers must cure the sick within these 30 s; the plague kills at 40 s.
        Act("frames 500"); // 30 s
        // Still among the villagers means not dead. sickTime above 0 shows they were sick; !sick
        // shows they are well now.
        Assert.Contains(sick, v => Villagers().Contains(v) && !v.sick && v.sickTime > 0f); // cured: still here, sick for a while, well now
    }
}
