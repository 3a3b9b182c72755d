using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets.Code;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Group B, building: the build menu, founding, placing, construction, roads, walls and water works, demolishing, upgrades.
public class BuildingTests
{
    // Picks a building from a tab of the build menu and waits out the menu's safety delay before a click may place it.
    static string[] Pick(string tab, string building)
    {
        return new[] { "press GameUI.OnShowBuildTabClicked " + tab, "frames 2", "press GameUI.OnBuild " + building, "frames 20" };
    }

    // Points at the cell and clicks it (for a cursor building: places it there).
    static string[] At(int x, int z)
    {
        // The frames after pointing let the pointer's new cell take effect before the click.
        return new[] { "mouse " + x + " " + z, "frames 3", "click", "frames 3" };
    }

    static string[] At(Cell c) { return At(c.x, c.z); }

    // Plays on in the scene that StartTests.Play built: the player looks at the map, then acts.
    static string Then(params string[][] parts)
    {
        // Runs the parts' steps in order through Program.Act and joins the text each returns, so
        // an assert can search everything a run showed.
        return string.Concat(parts.SelectMany(p => p).Select(Program.Act));
    }

    static Building At(string name, Cell c)
    {
        // First building of that name standing on the cell, or null if there is none.
        return Player.inst.Buildings.FirstOrDefault(b => b.UniqueName == name && b.GetCell() == c);
    }

    static Cell C(int x, int z) { return World.inst.GetCellData(x, z); }

    // Cleared land with nothing on it, in the player's view (no building in front of it: a click there would pick the building).
    static bool Free(Cell c)
    {
        // Stricter than Land: it also needs no sub-structure and a clear line of sight, because a
        // click on a building in front would select that building.
        return c != null && c.Type == ResourceType.None && c.TreeAmount == 0 && c.OccupyingStructure.Count == 0 && c.SubStructure.Count == 0 && Visible(c);
    }

    static bool Visible(Cell c)
    {
        // A ray through the cell's screen point, from the camera; any hit on an object with a
        // Building on it means the cell is covered.
        return !Physics.RaycastAll(Camera.main.ScreenPointToRay(Camera.main.WorldToScreenPoint(c.Center))).Any(h => h.collider.GetComponent<Building>());
    }

    /// <summary>
    /// Shared by every test. Found sets these, and Exits, RoadToWater, Far and Plot read them, so
    /// Found (or a fixed 30,30) must come first.
    /// </summary>
    static int kx = 30, kz = 30; // where the keep stands

    // The new town on Easy, its keep founded where the player sees cleared land around it and water a few roads away.
    static void Found()
    {
        // Only the first 13 steps run, so the keep is held but not yet placed.
        StartTests.Play(StartTests.NewTownOnEasy.Take(13).ToArray()); // the keep in hand
        Cell centre = World.inst.GetCellData(GameUI.inst.GridPointerIntersection());
        kx = kz = -1;
        // Square rings of growing radius around the cell under the pointer, so the nearest
        // suitable cell is taken; each loop stops once kx holds a passing cell.
        for (int r = 0; r < 12 && kx < 0; r++)
            for (int x = centre.x - r; x <= centre.x + r && kx < 0; x++)
                for (int z = centre.z - r; z <= centre.z + r && kx < 0; z++)
                {
                    // kx and kz are set before the checks because RoadToWater reads them, through
                    // Exits and its keep-area test.
                    kx = x; kz = z;
                    // The 25 cells form a 5×5 block from (x-1,z-1) to (x+3,z+3): the keep's 3×3
                    // and a one-cell border. For example, i=0 gives (x-1,z-1) and i=24 gives
                    // (x+3,z+3). Count > 6 means more than 5 roads before the water cell.
                    if (!Enumerable.Range(0, 25).All(i => Land(C(x - 1 + i % 5, z - 1 + i / 5))) || RoadToWater() == null || RoadToWater().Count > 6) kx = -1;
                }
        Then(new[] { "mouse " + kx + " " + kz, "frames 2", "click", "frames 150" });
    }

    /// <summary>
    /// Unlike Free, this does not need visibility or an empty SubStructure, because only the keep's
    /// ground is checked here.
    /// </summary>
    static bool Land(Cell c) { return c != null && c.Type == ResourceType.None && c.TreeAmount == 0 && c.OccupyingStructure.Count == 0; }

    static readonly int[][] dirs = { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };

    // A first road's cell beside the keep (at 30,30, 3 cells wide) and the way out from it.
    static System.Collections.Generic.IEnumerable<(Cell start, int dx, int dz)> Exits()
    {
        // The keep covers kx..kx+2, so kx+3 and kx-1 are the columns beside it (and the same for
        // rows). Before the keep stands there is no connect coverage, so any free cell counts.
        for (int i = 0; i <= 2; i++)
            foreach (var e in new[] { (C(kx + 3, kz + i), 1, 0), (C(kx - 1, kz + i), -1, 0), (C(kx + i, kz + 3), 0, 1), (C(kx + i, kz - 1), 0, -1) })
                if (Free(e.Item1) && (e.Item1.RoadConnectCoverage > 0 || !Player.inst.keep)) yield return e;
    }

    // The shortest line of roads from beside the keep over free land to a cell next to visible water; the water cell last.
    static System.Collections.Generic.List<Cell> RoadToWater()
    {
        var from = new System.Collections.Generic.Dictionary<Cell, Cell>();
        var open = new System.Collections.Generic.Queue<Cell>();
        // A start maps to null, which ends the walk back when the path is rebuilt.
        foreach (var e in Exits()) { from[e.start] = null; open.Enqueue(e.start); }
        // Breadth-first, so the first water found is behind the fewest roads.
        while (open.Count > 0)
        {
            Cell c = open.Dequeue();
            foreach (int[] d in dirs)
            {
                Cell n = C(c.x + d[0], c.z + d[1]);
                // Water is tested before Free, so a start cell beside water gives a path of one
                // road and the water cell.
                if (n != null && n.Type == ResourceType.Water && Visible(n))
                {
                    var path = new System.Collections.Generic.List<Cell> { n };
                    for (Cell p = c; p != null; p = from[p]) path.Insert(0, p);
                    return path;
                }
                // Before founding, the keep's own 3×3 is still free land, so it is left out by
                // position.
                if (Free(n) && !from.ContainsKey(n) && !(n.x >= kx && n.x < kx + 3 && n.z >= kz && n.z < kz + 3)) { from[n] = c; open.Enqueue(n); }
            }
        }
        // Null when no visible water can be reached; Found treats that as an unsuitable cell.
        return null;
    }

    // Cleared land in full view that no road reaches (the mouse at the screen's edge would scroll the view).
    static Cell Far()
    {
        // Radius 6 to 11 from the keep's middle cell; for example, r=6 going east gives
        // (kx+7,kz+1).
        for (int r = 6; r < 12; r++)
            foreach (int[] d in dirs)
            {
                Cell c = C(kx + 1 + d[0] * r, kz + 1 + d[1] * r);
                Vector3 p = Camera.main.WorldToScreenPoint(c.Center);
                // A margin of 100 pixels from every screen edge.
                if (Free(c) && c.RoadCoverage == 0 && p.x > 100 && p.y > 100 && p.x < Screen.width - 100 && p.y < Screen.height - 100) return c;
            }
        return null;
    }

    static string[] Point(Cell c) { return new[] { "mouse " + c.x + " " + c.z, "frames 3" }; }

    // Cleared land within the roads' reach with no road beside it (a house there is not turned to face one).
    static Cell Plot()
    {
        // Rings of radius 1 to 3 around the keep. A neighbour off the map is null and fails the
        // pattern, so it counts as no road.
        for (int r = 1; r < 4; r++)
            for (int x = kx - 1 - r; x <= kx + 3 + r; x++)
                for (int z = kz - 1 - r; z <= kz + 3 + r; z++)
                    if (Free(C(x, z)) && C(x, z).RoadCoverage > 0 && dirs.All(d => !(C(x + d[0], z + d[1]) is Cell n && n.StructureCompareCategory("path"))))
                        return C(x, z);
        return null;
    }

    static bool Enabled(string button)
    {
        // A button that is not found makes this throw rather than return false.
        return GameObject.Find(button).GetComponent<Button>().interactable;
    }

    [Fact]
    public void BuildMenuGreysWhatCannotBeBuiltAndTellsWhy()
    {
        string[] start = StartTests.NewTownOnEasy;
        // Order: before the keep (hover smallhouse), steps 9 and 10, the rest of the new town,
        // then a hover on the well. Each "show" adds a snapshot.
        string shown = StartTests.Play(start.Take(9).Concat(new[] { "press GameUI.OnShowBuildTabClicked Town", "frames 2",
            "press smallhouse.OnPointerEnter", "frames 2", "show", "press smallhouse.OnPointerExit" }).Concat(start.Skip(9).Take(2)).Concat(new[] { "show" }).Concat(start.Skip(11)).Concat(new[] {
            "show", "press GameUI.OnShowBuildTabClicked Town", "frames 2", "press well.OnPointerEnter", "frames 2", "show" }).ToArray());
        Assert.Contains("BuildInfoFloating/prereq: Requires:<color=red> | Keep</color>", shown); // before the keep: nothing but the keep
        Assert.Contains("ButtonPanel/keep/title: Keep", shown);
        // Counted over all the snapshots, so the keep's button shows only in the first one.
        Assert.True(Regex.Matches(shown, "ButtonPanel/keep/").Count == 1); // hidden once the keep stands
        Assert.Contains("BuildInfoFloating/cost: <color=red>5 Stone</color>", shown);
        Assert.True(Enabled("smallhouse")); // 3 wood of the keep's 12
        Assert.False(Enabled("well"));
    }

    [Fact]
    public void FoundingTheKeepStocksItAndOpensTheLandAroundIt()
    {
        Found();
        Keep keep = Player.inst.keep;
        Assert.Same(keep.GetComponent<Building>(), At("keep", C(kx, kz)));
        Assert.Equal(12, keep.woodStack.Count());
        Assert.Equal(Player.inst.StartingResources.Get(FreeResourceType.Wheat), keep.foodStack.Count());
        Assert.All(Enumerable.Range(0, Player.inst.Workers.Count), i => Assert.True(Vector3.Distance(Player.inst.Workers.data[i].pos, keep.transform.position) < 4));
        // The first road may go only where RoadConnectCoverage > 0: the column right beside the
        // keep, not the one after it.
        Assert.True(C(kx + 3, kz + 1).RoadConnectCoverage > 0 && C(kx + 4, kz + 1).RoadConnectCoverage == 0); // the first road's ground
    }

    [Fact]
    public void PlacingABuildingChecksTheCellTurnsCancelsAndCharges()
    {
        Found();
        // The throne room is refused, so the road is the building held. The right click drops
        // whatever is still held.
        Then(Pick("Castle", "throneroom"), Pick("Town", "road"), At(Exits().First().start), new[] { "rightclick", "frames 2" });
        Assert.DoesNotContain(Player.inst.Buildings, b => b.UniqueName == "throneroom"); // 20 wood, 40 stone: refused
        // Taken after the road is laid, as Plot looks for a cell within the roads' reach.
        Cell plot = Plot();
        string shown = Then(Pick("Town", "smallhouse"), Point(Far()), new[] { "show" });
        // 12 wood less the house's 3.
        Assert.Equal(9, Player.inst.Resources.Get(FreeResourceType.Tree)); // held, paid for
        Assert.DoesNotContain("ruleTextUI", Then(new[] { "rightclick", "frames 2", "show" })); // the rule goes with its box
        // The text was captured before the right click, while the house was still held over Far.
        Assert.Contains("buildRuleParent/ruleTextUI: 那里离我们的道路太原了，陛下。", shown); // out of the roads' reach
        Assert.Equal(12, Player.inst.Resources.Get(FreeResourceType.Tree)); // cancelled: the wood back
        // R is pressed with the house over the plot and before the click; the 90° below comes from
        // that one press.
        Then(Pick("Town", "smallhouse"), new[] { "mouse " + plot.x + " " + plot.z, "frames 3", "key R", "frames 2" }, At(plot));
        Assert.Equal(90f, At("smallhouse", plot).transform.GetChild(0).rotation.eulerAngles.y, 1);
        Assert.Single(Player.inst.Buildings, b => b.UniqueName == "smallhouse");
        Assert.Equal(9, Player.inst.Resources.Get(FreeResourceType.Tree));
    }

    // The town with a first road and a house placed on the plot returned.
    internal static Cell RoadAndHouse()
    {
        Found();
        Then(Pick("Town", "road"), At(Exits().First().start), new[] { "rightclick", "frames 2" });
        Cell plot = Plot();
        // Alpha3 is top speed; the 280 frames give the builders time to finish the house.
        Then(Pick("Town", "smallhouse"), At(plot), new[] { "rightclick", "key Alpha3", "frames 280" });
        return plot;
    }

    [Fact]
    public void BuildersCarryTheWoodAndFinishTheHouse()
    {
        Building house = At("smallhouse", RoadAndHouse());
        Assert.True(house.IsBuilt());
        Assert.Equal(3, house.CollectedForBuild.Get(FreeResourceType.Tree));
        // The keep's 12 wood less the 3 carried to the house.
        Assert.Equal(9, Player.inst.keep.woodStack.Count());
    }

    // With all five villagers at work (the keep's two haulers, the forester's two woodcutters, the stockpile's hauler),
    // a new road has no one to build it: the kingdom log warns.
    [Fact]
    public void PlacingWithEveryVillagerAtWorkWarnsThatNoOneCanBuild()
    {
        string shown = StartTests.Play(ProductionTests.Town.Concat(ProductionTests.Road(35, 27)).Concat(ProductionTests.Build("Industry", "forester", 34, 27))
            .Concat(ProductionTests.Build("Industry", "smallstockpile", 34, 26)).Concat(new[] { "frames 600" }).Concat(ProductionTests.Road(39, 28)).Concat(new[] { "frames 3", "show" }).ToArray());
        // Checked after the road is placed following the 600 frames, when all five are at work.
        Assert.False(Player.inst.AnyPossibleBuilders());
        Assert.Contains("KingdomLog/Content/LogEntry(Clone)/text: My lord, no one is available to work on our new construction.", shown);
    }

    [Fact]
    public void RoadsJoinSpeedWalkersAndBridgeTheWater()
    {
        Found();
        var path = RoadToWater();
        Cell water = path.Last();
        // The water cell comes off so that roads go only on land; the bridge takes it afterwards.
        path.RemoveAt(path.Count - 1);
        string shown = Then(Pick("Town", "road"), Point(Far()), new[] { "show" }, path.SelectMany(At).ToArray(), new[] { "rightclick", "frames 2" },
            Pick("Town", "bridge"), At(water), new[] { "rightclick" });
        Assert.Contains("buildRuleParent/ruleTextUI: 第一条路必须毗邻要塞。", shown);
        Assert.NotNull(At("bridge", water));
        // Put back so that the last road has a next cell (the bridge) for its shape.
        path.Add(water);
        // First road skipped: it has no cell before it. For example, (5,7) then (5,9) is straight;
        // (5,7) then (6,8) is an elbow.
        for (int i = 1; i < path.Count - 1; i++) // each road's shape: straight on, or a bend where the line turns
            Assert.Equal(path[i - 1].x == path[i + 1].x || path[i - 1].z == path[i + 1].z ? "straight" : "elbow", Shape(At("road", path[i])));
        Assert.Equal(9, Player.inst.Resources.Get(FreeResourceType.Tree));
        // A private field read by name. If it is renamed in Villager, GetField gives null and the
        // test fails.
        FieldInfo speed = typeof(Villager).GetField("activeSpeed", BindingFlags.NonPublic | BindingFlags.Instance);
        Villager walker = null, last = null;
        // Ends when the same villager is found on a road in two checks 5 frames apart, or after 60
        // checks.
        for (int i = 0; i < 60 && (walker == null || walker != last); i++) // the builders set off for the bridge: one on a road for a while
        {
            last = walker;
            Then(new[] { "frames 5" });
            walker = Enumerable.Range(0, Player.inst.Workers.Count).Select(k => Player.inst.Workers.data[k])
                .FirstOrDefault(v => v.cell != null && v.cell.BottomStructure && v.cell.BottomStructure.CategoryName == "path");
        }
        Assert.Equal(1.5f, (float)speed.GetValue(walker));
    }

    // B5: the button held down beside the keep while the mouse is dragged two cells on lays a straight line of three roads, pending
    // until the button is let go (the start's hold and release), then placed.
    [Fact]
    public void DraggingTheMouseLaysALineOfRoads()
    {
        Found();
        // The first exit whose three cells going outward are all free.
        Cell[] line = Exits().Select(e => Enumerable.Range(0, 3).Select(i => C(e.start.x + i * e.dx, e.start.z + i * e.dz)).ToArray()).First(l => l.All(Free));
        Then(Pick("Town", "road"), Point(line[0]), new[] { "hold Mouse0", "frames 2" }, Point(line[2]));
        // While the button is held, the middle cell is only marked in RoadSelectMode; no road
        // stands there yet.
        Assert.True(GameUI.inst.RoadSelectMode.RoadAt(line[1].x, line[1].z) && At("road", line[1]) == null); // the cell passed over
        Then(new[] { "release Mouse0", "frames 2", "rightclick", "frames 2" });
        Assert.All(line, c => Assert.Equal("straight", Shape(At("road", c))));
    }

    [Fact]
    public void DemolishingABuiltHouseGivesBackHalfItsWood()
    {
        Cell plot = RoadAndHouse();
        // The .35 offset aims off the cell's centre, beside the villager at the door.
        string shown = Then(new[] { "mouse " + plot.x + ".35 " + plot.z + ".35", "frames 3", "click", "frames 3", "show", "press WorkerUI.Trash", "frames 3" });
        Assert.Contains("WorkerUI/titleText: House", shown); // its panel, clicked beside the villager at its door
        Assert.Null(At("smallhouse", plot));
        ResourceStack left = Object.FindObjectsOfType<ResourceStack>().Single(st => World.inst.GetCellData(st.transform.position) == plot);
        // Half of 3, rounded down.
        Assert.Equal(1, left.Count()); // half of the 3 wood it took
        // 9 left after the house, plus the 1 in the stack left behind.
        Assert.Equal(10, Player.inst.Resources.Get(FreeResourceType.Tree));
    }

    [Fact]
    public void APierGoesOnWaterOnly()
    {
        Found();
        Cell water = RoadToWater().Last();
        // Pointing at land with the pier held makes the refusal show before the pier is placed on
        // the water.
        string shown = Then(Pick("Town", "pier"), Point(Exits().First().start), new[] { "show" }, At(water), new[] { "rightclick", "frames 2" });
        Assert.Contains("buildRuleParent/ruleTextUI: 码头只能建造在水里，陛下。", shown); // on land: refused
        Assert.NotNull(At("pier", water));
        Assert.True(water.RoadCoverage > 0); // land by it is the town's to build on
        // 12 wood less the pier's 5.
        Assert.Equal(7, Player.inst.Resources.Get(FreeResourceType.Tree));
    }

    // In the town save, builders freed (both farms, the quarry at 41,29 and the forester closed): some villager is idle.
    static void FreeBuilders()
    {
        StartTests.FreeBuildersInTheSave();
        Then(new[] { "frames 10" });
        Assert.True(Player.inst.AnyPossibleBuilders());
    }

    // Points at the cell, lets the held building follow the pointer there, and clicks.
    static string[] Put(int x, int z) { return new[] { "mouse " + x + " " + z, "frames 5", "click", "frames 5" }; }

    // Places the building from the tab on each cell in turn (a castle block on a block stacks); a click that did not take
    // is tried again, picking the building anew if none is held.
    static void Build(string tab, string name, params (int x, int z)[] cells)
    {
        foreach (var (x, z) in cells)
        {
            // Counts both lists, so a second block stacked on a cell also counts as taken.
            int before = C(x, z).OccupyingStructure.Count + C(x, z).SubStructure.Count;
            // At most 5 tries per cell. A new pick happens only when nothing is held.
            for (int i = 0; i < 5 && C(x, z).OccupyingStructure.Count + C(x, z).SubStructure.Count == before; i++)
                Then(GameUI.inst.CursorObj ? new string[0] : Pick(tab, name), Put(x, z));
        }
        Then(new[] { "rightclick", "frames 2", "rightclick", "frames 2" });
    }

    // At top speed until every building stands built (or 3000 frames).
    static void BuildAll()
    {
        Then(new[] { "key Alpha3" });
        // At most 30 × 100 = 3000 frames.
        for (int i = 0; i < 30 && Player.inst.Buildings.Any(b => !b.IsBuilt()); i++) Then(new[] { "frames 100" });
    }

    // B6, from the town save: a wall across the road by the quarry: a gate on the road at 40,30, castle blocks at 38,30 and 39,30
    // (a second one stacked on 39,30) and at 41,30. Placed before the town eats its last wheat (see the report), then the
    // buildings are closed so that builders are free. Each block takes the shape its neighbours of its height give it.
    [Fact]
    public void B6_CastleBlocksStackAndJoinAndAGateOpensTheWall()
    {
        StartTests.FromSave();
        Build("Castle", "gate", (40, 30));
        Build("Castle", "castleblock", (38, 30), (39, 30), (39, 30), (41, 30));
        Assert.Contains("stoneTextUI: 42", Then(new[] { "show" })); // 4 blocks of 2 stone, a gate of 10
        FreeBuilders();
        BuildAll();
        Building[] stack = C(39, 30).OccupyingStructure.ToArray();
        Assert.Equal(new[] { "castleblock", "castleblock" }, stack.Select(b => b.UniqueName));
        Assert.Equal(2, C(39, 30).CurrentStackHeight());
        Assert.All(stack, b => Assert.True(b.IsBuilt()));
        // OccupyingStructure lists the stack from the bottom up.
        Assert.Equal("open", Shape(stack[0])); // inside the stack
        Assert.Equal("closed", Shape(stack[1])); // on top: no neighbour as high
        Assert.Equal("threeside", Shape(At("castleblock", C(38, 30)))); // joined to the stack beside it
        Assert.Equal("closed", Shape(At("castleblock", C(41, 30)))); // a gate is no block to join
        Building gate = C(40, 30).OccupyingStructure.Single(b => b.UniqueName == "gate");
        Assert.True(gate.IsBuilt());
        Assert.Contains(C(40, 30).OccupyingStructure, b => b.UniqueName == "road"); // on the road, which stays
        Assert.True(World.BlocksFootPathForVikings(C(40, 30)) && !World.BlocksFootPathForPlayerArmies(C(40, 30))); // shut to raiders only
        Assert.True(World.BlocksFootPathForVikings(C(41, 30)) && World.BlocksFootPathForPlayerArmies(C(41, 30)));
    }

    // B7, from the town save: a destruction crew (20 gold) set on the stone at 42,29 by the quarry; built, its panel's button blows
    // the rock away: the crew goes, the cell is clear land and its 100 stone lie there.
    [Fact]
    public void B7_TheDestructionCrewRemovesARockForItsStone()
    {
        StartTests.FromSave();
        Assert.Equal(ResourceType.Stone, C(42, 29).Type);
        Build("Industry", "destructioncrew", (42, 29));
        Building crew = At("destructioncrew", C(42, 29));
        // 60 gold in the save, less the crew's 20.
        Assert.Contains("goldTextUI: 40/", Then(new[] { "show" }));
        FreeBuilders();
        BuildAll();
        Assert.True(crew.IsBuilt());
        string shown = "";
        for (int i = 0; i < 10 && !shown.Contains("DestructionCrewUI/title: Rock Removal"); i++) // its panel (a villager in front takes a click)
            shown = Then(new[] { "rightclick", "frames 7", "mouse 42.2 29.2", "frames 3", "click", "frames 5", "show" });
        Assert.Contains("DestructionCrewUI/title: Rock Removal", shown);
        shown = Then(new[] { "press DestructionCrewUI.OnClickedStartDemo", "frames 30", "show" });
        Assert.Contains("KingdomLog/Content/LogEntry(Clone)/text: Sire, we've forever removed a source of stone but managed to extract 100", shown);
        // Uses == rather than Assert.Null: a destroyed object equals null only through
        // UnityEngine.Object's == operator, while the reference itself stays set.
        Assert.True(crew == null); // gone with the rock
        Assert.Equal(ResourceType.None, C(42, 29).Type); // clear land now
        // The save's 60 stone plus the rock's 100.
        Assert.Equal(160, Player.inst.Resources.Get(FreeResourceType.Stone)); // the 100 stone on the cell, counted
    }

    // From the town save: rock on the map's east edge (made land here: the maps made keep water there), a quarry and an iron
    // mine pointed at the cell beside it, within the town's reach, are placed.
    [Fact]
    public void AQuarryAndAnIronMineArePlacedBesideRockOnTheMapsEdge()
    {
        StartTests.FromSave();
        int e = World.inst.GridWidth - 1;
        foreach (var (name, rock, z) in new[] { ("quarry", ResourceType.Stone, 27), ("ironmine", ResourceType.IronDeposit, 24) })
        {
            // The cell is changed straight in the data, and the cell beside it gets RoadCoverage
            // so it is within reach without a road.
            C(e, z).Type = rock;
            C(e - 1, z).Type = ResourceType.None;
            C(e - 1, z).RoadCoverage = 1;
            Then(Pick("Industry", name), Put(e - 1, z), new[] { "rightclick", "frames 2" });
            Assert.NotNull(At(name, C(e - 1, z)));
        }
    }

    // B6, from the town save: a moat (2 gold) at 41,31, its button opened by a chamber of war placed at 42,31 (50 gold). The moat
    // needs no goods carried (its panel: "Finishing up..."), only builders standing on its cell (Building.BuildersRequiredOnLocation);
    // the freed builders dig it while the chamber waits for its wood and stone. Built, the cell is water, the ground at -1, and
    // the game takes a pier there (refused on land).
    [Fact]
    public void B6_AMoatDigsItsCellDownToWater()
    {
        StartTests.FromSave();
        Cell cell = C(41, 31);
        Assert.Equal(ResourceType.None, cell.Type);
        Assert.True(TerrainGen.inst.GetTileHeight(cell) > -0.5f);
        Build("Castle", "chamberofwar", (42, 31));
        Build("Castle", "moat", (41, 31));
        Building moat = At("moat", cell), chamber = At("chamberofwar", C(42, 31));
        Assert.NotNull(chamber);
        Assert.NotNull(moat);
        Assert.Contains("goldTextUI: 8/1000", Then(new[] { "show" })); // 60 - 50 - 2
        FreeBuilders();
        string shown = StartTests.ClickOn("mouse 41.2 31.2", "buildingTitle: Moat"); // the chamber in front takes clicks nearer its side
        Assert.Contains("ConstructUI/remainingTitle: Finishing up...", shown); // nothing to fetch: the gold is paid
        Assert.DoesNotContain("ConstructUI/resourceRemainingText", shown);
        Then(new[] { "rightclick", "frames 2", "key Alpha3" });
        for (int i = 0; i < 30 && !moat.IsBuilt(); i++)
        {
            Then(new[] { "frames 50" });
            // Checked only while the moat is partly built, that is, while the ground is being
            // lowered.
            if (!moat.IsBuilt() && moat.constructionProgress > 0) Assert.True(TerrainGen.inst.GetTileHeight(cell) < 0); // digging down
        }
        Assert.True(moat.IsBuilt());
        Assert.False(chamber.IsBuilt()); // the builders went to the moat first
        Assert.Equal(ResourceType.Water, cell.Type);
        // Within 3 decimals.
        Assert.Equal(-1f, TerrainGen.inst.GetTileHeight(cell), 3);
        shown = StartTests.ClickOn("mouse 41.2 31.2", "titleText: Moat");
        Assert.Contains("WorkerUI/titleText: Moat", shown); // built: its panel, no longer the construction one
        // The pointer rests on land at 40.5,33.5 first so the refusal is captured, then the pier
        // is put on the moat's cell.
        shown = Then(Pick("Town", "pier"), new[] { "mouse 40.5 33.5", "frames 5", "show" }, Put(41, 31), new[] { "rightclick", "frames 2" });
        Assert.Contains("buildRuleParent/ruleTextUI: 码头只能建造在水里，陛下。", shown); // on land: refused
        Assert.NotNull(At("pier", cell)); // on the moat's water: taken
        // The moat stays under the pier in SubStructure.
        Assert.Equal(new[] { "moat", "pier" }, cell.SubStructure.Select(b => b.UniqueName));
    }

    static string Shape(Building road)
    {
        return road.GetComponentInChildren<MeshFilter>().sharedMesh.name;
    }

    // B8: Keep.TryLevelUp, called when a chamber of war is placed, counts a chamber of war, a throne room and a great hall once
    // each and raises the keep a level a call; one chamber may stand at a time (BuildingCostUpdater). A new town on Peaceful
    // (no dragon burns the rooms) with Twitch voting on: the votes bring stone and wood for a throne room, built by the
    // villagers of the closed forester and quarry, then gold, with both at work again. The first chamber raises the keep to
    // "Castle"; a great hall raises nothing by itself; the chamber, demolished while it waits for builders and placed again,
    // raises the keep to "Great Castle", and once more to "Citadel", the last level: the three rooms count.
    [Fact]
    public void B8_EachChamberOfWarPlacedRaisesTheKeepALevelUpToTheCastleRoomsThatStand()
    {
        System.Func<FreeResourceType, int> have = MilitaryTests.Have;
        ProductionTests.NewTownWithAForesterAndAQuarry(peaceful: true);
        MilitaryTests.TwitchOn();
        MilitaryTests.Voting(() => have(FreeResourceType.Tree) >= 20 && have(FreeResourceType.Stone) >= 40, 80, () => have(FreeResourceType.Stone) < 40 ? "石头" : "木头");
        StartTests.Close("mouse 41.2 29.2", "Quarry");
        StartTests.Close("mouse 34.2 27.2", "Forester");
        Then(new[] { "key Backspace", "frames 300" }, TownLifeTests.Place("Castle", "throneroom", 40, 25)); // with the camera at rest on the keep
        MilitaryTests.Voting(() => MilitaryTests.Built("throneroom") != null, 80, () => "金币");
        Assert.NotNull(MilitaryTests.Built("throneroom"));
        foreach (var (mouse, title) in new[] { ("mouse 41.2 29.2", "Quarry"), ("mouse 34.2 27.2", "Forester") })
        {
            StartTests.ClickOn(mouse, "titleText: " + title);
            // Reopens each building closed before the throne room, so it works again while the
            // votes bring gold.
            Then(new[] { "press WorkerUI.openCheckbox true", "frames 3", "rightclick", "frames 2" });
        }
        Upgradeable keep = Player.inst.keep.GetComponent<Upgradeable>();
        var levels = new System.Collections.Generic.List<int>();
        foreach (string room in new[] { "chamberofwar", "greathall", "chamberofwar", "chamberofwar" })
        {
            // A great hall takes 100 gold, a chamber of war 50.
            int gold = room == "greathall" ? 100 : 50;
            MilitaryTests.Voting(() => have(FreeResourceType.Gold) >= gold && have(FreeResourceType.Stone) >= 50 && have(FreeResourceType.Tree) >= 30, 400,
                () => have(FreeResourceType.Gold) < gold ? "金币" : "石头");
            Then(new[] { "key Backspace", "frames 300" });
            // Only one chamber may stand at a time, so the one placed before is demolished at its
            // cell (37,25) first.
            if (Player.inst.Buildings.Any(b => b.UniqueName == room))
            {
                Assert.Contains("ConstructUI/buildingTitle: Chamber of War", StartTests.ClickOn("mouse 37.6 25.6", "buildingTitle: Chamber of War"));
                Then(new[] { "press ConstructUI.Trash", "frames 3", "rightclick", "frames 2" });
            }
            // Chambers go at 37,25 and the great hall at 37,23.
            Then(TownLifeTests.Place("Castle", room, 37, room == "greathall" ? 23 : 25));
            levels.Add(keep.level);
        }
        // The great hall raises nothing by itself, so its entry repeats the first chamber's level.
        Assert.Equal(new[] { 1, 1, 2, 3 }, levels);
        Assert.True(keep.upgrades[3].model.activeSelf);
        Assert.Equal("Citadel", keep.upgrades[3].description);
        Assert.True(keep.IsFullyUpgraded());
    }
}
