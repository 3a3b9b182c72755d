/*
 * Builds small grids without the full scene and checks the World and Pathfinder queries on them.
 * MakeWorld resets the engine, writes World's private size and cell fields by reflection, then
 * sizes the pathfinder to match; each test then edits cell types before searching. The tests check
 * that walking paths go round stone without cutting corners, that paths avoid water when costs are
 * applied, and that a generated map shades water near shore. The last test checks the structure
 * stack queries on a single cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class WorldTests
{
    // The grid as World.Setup lays it out; Setup itself needs the whole scene (terrain, UI, every system).
    static void MakeWorld(int width, int height)
    {
        Engine.Reset();
        World world = new GameObject("World").AddComponent<World>();
        Cell[] cells = new Cell[width * height];
        for (int i = 0; i < cells.Length; i++)
        {
            // Cells are row-major, so index i is x = i % width and z = i / width; with width 5, i
            // = 7 gives cell 2,1 centred at 2.5, 0, 1.5.
            cells[i] = new Cell(i % width, i / width);
            cells[i].Center = new Vector3(i % width + .5f, 0, i / width + .5f);
        }
        // GetField returns null if a name does not match a field, and SetValue then throws, so
        // these strings must match World's private fields exactly.
        foreach (var f in new (string, object)[] { ("gridWidth", width), ("gridHeight", height), ("cellData", cells) })
            typeof(World).GetField(f.Item1, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(world, f.Item2);
        Pathfinder.inst.InitGrid(width, height);
    }

    static bool Blocked(int x, int z) { return World.BlocksFootPathForVikings(World.inst.GetCellData(x, z)); }

    [Fact]
    public void PathGoesAroundBlockedCellsWithoutCuttingCornersAndIsEmptyWhenWalledOff()
    {
        MakeWorld(5, 5);
        for (int z = 0; z < 4; z++)
            World.inst.GetCellData(2, z).Type = ResourceType.Stone;
        Vector3 from = new Vector3(0.5f, 0, 0.5f), to = new Vector3(4.2f, 0, 0.7f);
        List<Vector3> path = new List<Vector3>();
        foreach (bool diagonal in new[] { false, true })
        {
            Pathfinder.inst.FindPath(from, to, ref path, World.BlocksFootPathForVikings, c => 1, diagonal);
            Assert.Equal(to, path[path.Count - 1]);
            Assert.Contains(new Vector3(2.5f, 0, 4.5f), path);
            Cell prev = World.inst.GetCellData(from);
            foreach (Vector3 p in path)
            {
                Cell c = World.inst.GetCellData(p);
                Assert.False(Blocked(c.x, c.z));
                // Consecutive cells must touch, and in four-way mode only one coordinate may
                // change per step.
                Assert.True(Math.Abs(c.x - prev.x) <= 1 && Math.Abs(c.z - prev.z) <= 1 && (diagonal || c.x == prev.x || c.z == prev.z));
                // A diagonal step is rejected if either orthogonal cell it crosses is blocked, so
                // walkers never slip between two corners of the wall.
                Assert.False(Blocked(c.x, prev.z) || Blocked(prev.x, c.z));
                prev = c;
            }
        }
        // Closing 2,4 seals the wall across the whole grid height, so even the diagonal search
        // finds nothing and leaves the list empty.
        World.inst.GetCellData(2, 4).Type = ResourceType.Stone;
        Pathfinder.inst.FindPath(from, to, ref path, World.BlocksFootPathForVikings, c => 1, true);
        Assert.Empty(path);
    }

    [Fact]
    public void VillagerPathTakesTheCheaperWayRoundWater()
    {
        MakeWorld(5, 3);
        // Water covers x 1 to 3 of row 0, and rows 1 and 2 stay land to give a way round.
        for (int x = 1; x < 4; x++)
            World.inst.GetCellData(x, 0).Type = ResourceType.Water;
        // Costs must be applied to every cell before FindPath reads them through GetFootPathCost.
        foreach (Cell c in World.inst.GetCellsData())
            World.ApplyFootPathCost(c);
        List<Vector3> path = new List<Vector3>();
        Pathfinder.inst.FindPath(new Vector3(0.5f, 0, 0.5f), new Vector3(4.5f, 0, 0.5f), ref path, World.GetBlocksFootPath, World.GetFootPathCost, false);
        Assert.NotEmpty(path);
        Assert.DoesNotContain(path, p => World.inst.GetCellData(p).Type == ResourceType.Water);
    }

    // A new map (seed 1): its water is shaded by the nearest shore (Water.ShoreVector) wherever land lies within four cells
    // straight off it, on whichever side.
    [Fact]
    public void ANewMapShadesItsWaterByTheShoreOnEverySide()
    {
        StartTests.Play(StartTests.NewTownOnEasy.Take(9).ToArray());
        int w = World.inst.GridWidth, h = World.inst.GridHeight;
        Texture2D shore = (Texture2D)Assets.Code.Water.inst.GetComponent<MeshRenderer>().material.mainTexture;
        // The scan reaches one map size past each edge, and tile x,z reads pixel x+w, z+h, so tile
        // -w,-h is pixel 0,0.
        for (int x = -w; x < w * 2; x++)
            for (int z = -h; z < h * 2; z++)
                if (TerrainGen.inst.IsWaterTile(x, z) && Enumerable.Range(1, 4).Any(d => !TerrainGen.inst.IsWaterTile(x + d, z) || !TerrainGen.inst.IsWaterTile(x - d, z)
                    || !TerrainGen.inst.IsWaterTile(x, z + d) || !TerrainGen.inst.IsWaterTile(x, z - d)))
                    Assert.True(shore.GetPixel(x + w, z + h).b > 0, x + "," + z);
    }

    /// <summary>
    /// Sets just the name, the sub-structure flag and the stack height that the cell queries read.
    /// </summary>
    static Building MakeBuilding(string uniqueName, bool subStructure, int stackHeight)
    {
        Building b = new GameObject(uniqueName).AddComponent<Building>();
        b.UniqueName = uniqueName;
        b.SubStructure = subStructure;
        b.StackHeight = stackHeight;
        return b;
    }

    // Stacked as World.Place stacks them: sub-structures (piers) under, the rest on top in placing order.
    [Fact]
    public void StructureQueriesFollowTheStack()
    {
        Engine.Reset();
        Cell cell = new Cell(0, 0);
        Building pier = MakeBuilding("pier", true, 0), gate = MakeBuilding("gate", false, 2), block = MakeBuilding("castleblock", false, 1);
        gate.gameObject.AddComponent<Gate>();

        // With only a pier, TopStructure is null, TopMostStructure falls back to the
        // sub-structure, and the height is the pier's 0.
        cell.SubStructure.Add(pier);
        Assert.Null(cell.TopStructure);
        Assert.Same(pier, cell.TopMostStructure);
        Assert.True(cell.StructureCompareUniqueName("pier"));
        Assert.Equal(0, cell.CurrentStackHeight());

        cell.OccupyingStructure.Add(gate);
        cell.OccupyingStructure.Add(block);
        Assert.Same(gate, cell.BottomStructure);
        Assert.Same(block, cell.TopStructure);
        Assert.Same(block, cell.TopMostStructure);
        Assert.Same(pier, cell.TopSubStructure);
        Assert.True(cell.BottomStructureIs<Gate>());
        Assert.False(cell.TopStructureIs<Gate>());
        Assert.True(cell.StructureCompareUniqueName("gate"));
        // The name check matches the bottom occupying structure, the gate, and not the block above
        // it.
        Assert.False(cell.StructureCompareUniqueName("castleblock"));
        // The heights add up as gate 2 plus block 1 plus pier 0, giving 3.
        Assert.Equal(3, cell.CurrentStackHeight());
        Assert.Same(pier, cell.LowestConstructingStructure);
    }
}
