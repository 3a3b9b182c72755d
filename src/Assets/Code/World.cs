/*
 * Owns the square-celled map grid. It builds the cells and the per-cell villager buckets, scatters
 * stone clumps, batches the stone meshes, and answers cell lookups, neighbour queries and ring
 * searches through the static inst. Placement is split in two: CanPlace validates, and
 * PlaceInternal both places and undoes, keeping cell stacks, BuildingCount and the road coverage
 * counters in step. Update refreshes the cached per-cell path costs and blocking flags
 * round-robin, and the FindFootPath family hands these to Pathfinder as callbacks. Setup must run
 * before any lookup because cellData stays null until then; Generate and WorldSaveData.Unpack both
 * call it first.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Assets;
using Assets.Code;
using UnityStandardAssets.ImageEffects;

public class World : MonoBehaviour
{
    public Villager personModel;
    public UnityEngine.Tree treeModel;
    public GameObject stoneModel;
    public Material lightStoneMaterial;
    public Material darkStoneMaterial;
    public Material ironDepositMaterial;
    public Material uniMaterial;

    public Material[] villagerColors;
    public Material[] villagerSkin;

    /// <summary>
    /// Row-major cell array, indexed z * GridWidth + x. It is null until Setup allocates it, and
    /// GetCellData checks for that.
    /// </summary>
    Cell[] cellData;
    /// <summary>
    /// One villager bucket per cell, with the same indexing as cellData. RebuildVillagerGrid fills
    /// it and GetVillagersAt reads it.
    /// </summary>
    VillagerGrid[] villagerGrid;

    //the screenshot textures cached by game instance
    public List<Texture2D> screenshotTextures;

    Timer screenshotTimer = new Timer(10);
    /// <summary>
    /// Integer Random.Range excludes its maximum, so widths run from GridMinWidth to GridMaxWidth -
    /// 1. When minimum and maximum are both 20, Unity returns the minimum and every map is 20 by
    /// 20.
    /// </summary>
    public int GridMinWidth = 20;
    public int GridMinHeight = 20;
    public int GridMaxWidth = 20;
    public int GridMaxHeight = 20;

    int gridWidth;
    int gridHeight;

    [HideInInspector]
    public GameObject resourceContainer;

    public GameObject Table;
    public TimelapseGif gifMakerTimelapse;

    public static World inst;

    /// <summary>
    /// Shared candidate queue for FindBestSuitedCell, emptied at the start of each ring.
    /// </summary>
    Priority_Queue.SimplePriorityQueue<Cell> findQueue = new Priority_Queue.SimplePriorityQueue<Cell>();

    /// <summary>
    /// Separate random stream for stone type and stone model choices. PlaceStone swaps it in and
    /// saves it back, so these draws neither consume nor depend on the global Unity random
    /// sequence.
    /// </summary>
    UnityEngine.Random.State randomStoneState;

    /// <summary>
    /// Holders for the combined meshes, one per stone material bucket. CombineStone creates them
    /// once and reuses them on later regenerations.
    /// </summary>
    GameObject lightStone;
    GameObject darkStone;
    GameObject ironStone;

    void Awake()
    {
        // Publishes the singleton in Awake, ahead of any Start, because the static path helpers
        // and other systems reach the grid through World.inst.
        World.inst = this;

        gridWidth = UnityEngine.Random.Range(GridMinWidth, GridMaxWidth);
        gridHeight = UnityEngine.Random.Range(GridMinHeight, GridMaxHeight);

    }

    /// <summary>
    /// Size bounds for the big rocks placed at every fourth model in SetupStoneForCell. Stone cells
    /// skip the random range and start from bigRockSizeMax.
    /// </summary>
    public Vector3 bigRockSizeMin = new Vector3(.35f, .35f, .35f);
    public Vector3 bigRockSizeMax = new Vector3(1.35f, 1.35f, 1.35f);
    
    /// <summary>
    /// Resets every dependent system and reallocates the grid at the given size, leaving every cell
    /// without a resource. Callers then fill terrain, from GenLand or from save data, and finish
    /// with CombineStone.
    /// </summary>
    void Setup(int width, int height)
    {
        Resources.UnloadUnusedAssets();
        // hack-tastic
        var curr = UnityEngine.Random.state;
        // Derives a fixed-seed stream for stone generation without disturbing the caller's global
        // random state. The current state is saved, the seed is applied and captured into
        // randomStoneState, then the saved state is put back. Every Setup therefore restarts stone
        // types and looks from the same seed.
        UnityEngine.Random.InitState(12345678);
        randomStoneState = UnityEngine.Random.state;
        UnityEngine.Random.state = curr;

        gridWidth = width;
        gridWidth = width;
        gridHeight = height;

        // Unity defers Destroy to the end of the frame, so the old container and every stone
        // parented to it disappear together while a fresh container is created below.
        Destroy(resourceContainer);
        JobSystem.inst.RemoveCellJobs();

        GameUI.inst.AbortCursorObjPlacement(); 
        TownNameUI.inst.Reset();
        RaiderSystem.inst.Reset();
        UnitSystem.inst.Reset();
        MusicSystem.inst.Reset();
        Assets.Code.FireManager.inst.ClearFires();
        TreeSystem.inst.Reset();
        if (Player.inst)
            Player.inst.Buildings.Clear();
        if (KingdomLog.inst)
            KingdomLog.inst.Reset();
        resourceContainer = new GameObject();
        resourceContainer.name = "Generated Resources";

        // Empties the previous buckets before the array is replaced. On the very first call the
        // grid doesn't exist yet, so this is skipped.
        if (villagerGrid != null)
            foreach (var v in villagerGrid)
            {
                v.villagers.Clear();
            }
        // Both arrays use the row-major index z * GridWidth + x. On a 20 by 20 grid, cell (3, 2)
        // lands at 2 * 20 + 3 = 43.
        cellData = new Cell[GridWidth * GridHeight];
        villagerGrid = new VillagerGrid[GridWidth * GridHeight];
        // Makes the next Update rebuild rimCells for the new size.
        regenRimCells = true;
        for (int x = 0; x < GridWidth; x++)
        {
            for (int z = 0; z < GridHeight; z++)
            {
                int i = z * GridWidth + x;
                cellData[i] = new Cell(x, z);
                // Position is the cell's minimum corner and Center sits half a unit in on x and z.
                // The ring searches add integer offsets to Center and truncate back to a cell,
                // which relies on that half-unit inset.
                cellData[i].Center = new Vector3(x + .5f, 0, z + .5f);
                cellData[i].Position = new Vector3(x, 0, z);
                villagerGrid[i] = new VillagerGrid();
            }
        }

        TerrainGen.inst.GenerateLand(GridWidth, GridHeight);

        // The table is scaled so that one unit covers one cell.
        Table.transform.localScale = new Vector3(GridWidth, 1, GridHeight);

        if (GameUI.inst)
            GameUI.inst.Reset();

        Weather.inst.Resize();

        Pathfinder.inst.InitGrid(GridWidth, GridHeight);

        if (DragonSpawn.inst)
            DragonSpawn.inst.Reset();

        TerrainGen.inst.ClearOverlay(true);

        // Resets the placement counter, so the next placement counts as the first one: it skips
        // the territory check and teleports homeless villagers.
        BuildingCount = 0;
    }

    TreeGrowth treeGrowth;

    void Start()
    {
        // Cached for MaxTrees.
        treeGrowth = GetComponent<TreeGrowth>();
    }

    /// <summary>
    /// Builds a fresh random map in a fixed order: pick a size, run Setup, fill the land, snapshot
    /// each cell's generated type, then batch the stone meshes. The snapshot must follow GenLand,
    /// and CombineStone must come last, once every stone model exists.
    /// </summary>
    public void Generate()
    {
        if (Player.inst)
            Player.inst.Reset();
        gridWidth = UnityEngine.Random.Range(GridMinWidth, GridMaxWidth);
        gridHeight = UnityEngine.Random.Range(GridMinHeight, GridMaxHeight);

        if (Player.inst)
            Player.inst.Create();

        Setup(gridWidth, gridHeight);
        GenLand();
        foreach (var cell in cellData)
        {
            // Records each cell's type once generation has finished.
            cell.StorePostGenerationType();
        }

        CombineStone();
    }

    /// <summary>
    /// Merges every stone model on the grid into three meshes by material, so each kind of rock
    /// draws as one object. Each model's world matrix is baked into its CombineInstance. The
    /// model's mesh object is then deactivated, leaving only the combined copy visible;
    /// RecombineStone later finds these inactive children again.
    /// </summary>
    void CombineStone()
    {
        List<CombineInstance> lightStones = new List<CombineInstance>();
        List<CombineInstance> darkStones = new List<CombineInstance>();
        List<CombineInstance> ironStones = new List<CombineInstance>();
        for (int i = 0; i < GridWidth; i++)
        {
            for (int j = 0; j < GridHeight; j++)
            {
                var cell = GetCellData(i, j);
                if (cell.Type == ResourceType.Stone ||
                    cell.Type == ResourceType.UnusableStone ||
                    cell.Type == ResourceType.IronDeposit
                )
                {
                    for (int k = 0; k < cell.Models.Count; k++)
                    {
                        CombineInstance combine;
                        combine = new CombineInstance();
                        var meshFilter = cell.Models[k].GetComponentInChildren<MeshFilter>();
                        combine.mesh = meshFilter.sharedMesh;
                        combine.transform = meshFilter.gameObject.transform.localToWorldMatrix;
                        var meshRenderer = cell.Models[k].GetComponentInChildren<MeshRenderer>();
                        // Buckets each model by its renderer's material name. Names containing
                        // "Light" go to the light mesh, names containing the string
                        // RecombineIronStone also uses go to the iron mesh, and everything else
                        // goes to the dark mesh.
                        if (meshRenderer.material.name.Contains("Light"))
                        {
                            lightStones.Add(combine);
                        }
                        else if (meshRenderer.material.name.Contains("铁"))
                        {
                            ironStones.Add(combine);
                        }
                        else
                        {
                            darkStones.Add(combine);

                        }
                        // Hides the original so it isn't drawn twice. The GameObject stays in
                        // cell.Models, so RemoveStone can destroy it and recombining can reuse its
                        // mesh.
                        meshFilter.gameObject.SetActive(false);
                    }
                }
            }
        }

        // A cube primitive serves only as a ready MeshFilter and MeshRenderer; CombineMeshes
        // replaces its mesh contents. The implicit bool test on a Unity object is false for
        // destroyed objects as well as null ones, so a destroyed holder gets recreated.
        if (!lightStone)
            lightStone = GameObject.CreatePrimitive(PrimitiveType.Cube);
        lightStone.GetComponent<MeshFilter>().mesh.CombineMeshes(lightStones.ToArray());
        lightStone.GetComponent<MeshRenderer>().material = lightStoneMaterial;

        if (!darkStone)
            darkStone = GameObject.CreatePrimitive(PrimitiveType.Cube);
        darkStone.GetComponent<MeshFilter>().mesh.CombineMeshes(darkStones.ToArray());
        darkStone.GetComponent<MeshRenderer>().material = darkStoneMaterial;

        if (!ironStone)
            ironStone = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ironStone.GetComponent<MeshFilter>().mesh.CombineMeshes(ironStones.ToArray());
        ironStone.GetComponent<MeshRenderer>().material = ironDepositMaterial;
    }

    public void RecombineLightStone()
    {
        RecombineStone(ResourceType.Stone, "Light", lightStone.GetComponent<MeshFilter>());
    }

    public void RecombineUnusableStone()
    {
        // Rebuilds the dark mesh from UnusableStone cells whose material name begins with "Stone".
        RecombineStone(ResourceType.UnusableStone, "Stone", darkStone.GetComponent<MeshFilter>());
    }

    public void RecombineIronStone()
    {
        RecombineStone(ResourceType.IronDeposit, "铁", ironStone.GetComponent<MeshFilter>());
    }

    /// <summary>
    /// Rebuilds one combined mesh from scratch after rock of that type changes, as RemoveStone
    /// does. It scans every cell of the given type, includes inactive children (CombineStone
    /// deactivated the originals), and keeps only models whose material name starts with the given
    /// prefix. The passed mesh is overwritten.
    /// </summary>
    public void RecombineStone(ResourceType type, string materialStartsWith, MeshFilter meshFilter)
    {
        List<CombineInstance> stones = new List<CombineInstance>();
        for (int i = 0; i < GridWidth; i++)
        {
            for (int j = 0; j < GridHeight; j++)
            {
                var cell = GetCellData(i, j);
                if (cell.Type == type)
                {
                    for (int k = 0; k < cell.Models.Count; k++)
                    {
                        CombineInstance combine;
                        combine = new CombineInstance();
                        var meshFilter1 = cell.Models[k].GetComponentInChildren<MeshFilter>(true);
                        combine.mesh = meshFilter1.sharedMesh;
                        combine.transform = meshFilter1.gameObject.transform.localToWorldMatrix;
                        var meshRenderer = cell.Models[k].GetComponentInChildren<MeshRenderer>(true);
                        // Reading .material gives an instance whose name adds a suffix to the
                        // original, so a prefix test still matches the material that
                        // SetupStoneForCell assigned.
                        if (meshRenderer.material.name.StartsWith(materialStartsWith))
                        {
                            stones.Add(combine);
                        }
                    }
                }
            }
        }

        meshFilter.mesh.CombineMeshes(stones.ToArray());

    }
    
    /// <summary>
    /// Places a stone at (x, z), then on each of its four cardinal neighbours with a 70 percent
    /// chance each, so a clump has one to five stones. These rolls use the global random stream.
    /// PlaceStone ignores targets that are off the grid or already hold a resource.
    /// </summary>
    void PlaceStoneClump(int x, int z)
    {
        PlaceStone(x, z);
        if (UnityEngine.Random.Range(0, 100) < 70)
        {
            PlaceStone(x + 1, z);
        }
        if (UnityEngine.Random.Range(0, 100) < 70)
        {
            PlaceStone(x - 1, z);
        }
        if (UnityEngine.Random.Range(0, 100) < 70)
        {
            PlaceStone(x, z + 1);
        }
        if (UnityEngine.Random.Range(0, 100) < 70)
        {
            PlaceStone(x, z - 1);
        }
    }

    /// <summary>
    /// Lays out water, stone, trees, fertile tiles and terrain shape, in that order, on a grid
    /// Setup has just cleared. Each cell has a 1 in 100 chance of seeding a clump, which averages 4
    /// clumps on a 20 by 20 grid.
    /// </summary>
    void GenLand()
    {
        TerrainGen.inst.CreateWater();

        int stoneCount = 0;
        for (int x = 0; x < GridWidth; x++)
        {
            for (int z = 0; z < GridHeight; z++)
            {
                if (UnityEngine.Random.Range(0, 100) < 1)
                {
                    PlaceStoneClump(x, z);
                    stoneCount++;
                }
            }
        }

        // With two or fewer clumps, three single stones are added at least 6 cells in from each
        // edge. Range excludes its maximum, so x falls in 6..13 on a 20-wide grid. A chosen cell
        // that is already occupied is skipped, so fewer than three may appear.
        if (stoneCount <= 2)
        {
            for (int i = 0; i < 3; i++)
            {
                int stoneMargin = 6;
                int x = UnityEngine.Random.Range(stoneMargin, GridWidth - stoneMargin);
                int z = UnityEngine.Random.Range(stoneMargin, GridHeight - stoneMargin);
                PlaceStone(x, z);
            }
        }

        // Trees come after stones, then the terrain shaping is finalized. Snow is forced off so a
        // new map starts clear.
        GetComponent<TreeGrowth>().GenerateTrees();

        TerrainGen.inst.GenerateFertileTiles();

        TerrainGen.inst.AddShape();
        TerrainGen.inst.AddNoise();
        TerrainGen.inst.FinalizeChanges();

        TerrainGen.inst.SetSnowFade(0f);
        TerrainGen.inst.snowOn = false;

        Assets.Code.Water.inst.UpdateWaterTexture();
    }

    /// <summary>
    /// Instantiates 6 to 11 rock models under resourceContainer (integer Range excludes 12) and
    /// appends them to cell.Models. The cell's Type must already be set, because size, tilt and
    /// material depend on it. Models at t = 0, 4 and 8 are big rocks placed anywhere in the middle
    /// 0.6 of the cell; the rest are small rocks on a ring around the centre.
    /// </summary>
    void SetupStoneForCell(Cell cell)
    {
        int posX = cell.x;
        int posZ = cell.z;

        var numStones = UnityEngine.Random.Range(6, 12);
        for (int t = 0; t < numStones; t++)
        {
            var stone = GameObject.Instantiate(stoneModel);
            stone.transform.parent = resourceContainer.transform;

            if (t % 4 == 0)
            {
                var randomScale = new Vector3(UnityEngine.Random.Range(bigRockSizeMin.x, bigRockSizeMax.x), UnityEngine.Random.Range(bigRockSizeMin.y, bigRockSizeMax.y), UnityEngine.Random.Range(bigRockSizeMin.z, bigRockSizeMax.z));
                if (cell.Type == ResourceType.Stone)
                {
                    
                    // Stone cells start from the largest size and stretch it. With the default
                    // maximum of 1.35, height ends between 1.35 and 2.025, and width and depth
                    // between 1.35 and 1.62.
                    randomScale = bigRockSizeMax;
                    randomScale.x *= 1 + UnityEngine.Random.value * 0.2f;
                    randomScale.y *= 1 + UnityEngine.Random.value * 0.5f;
                    randomScale.z *= 1 + UnityEngine.Random.value * 0.2f;
                }
                else if (cell.Type == ResourceType.IronDeposit)
                {
                    // Iron deposits widen and flatten the random size; for example, a size of 1.0
                    // becomes 1.3 wide and 0.7 tall.
                    randomScale.x *= 1.3f;
                    randomScale.y *= .7f;
                    randomScale.z *= 1.3f;
                }
                stone.transform.localScale = randomScale;
                // The rock is lifted by a quarter of its vertical scale, and x and z land 0.2 to
                // 0.8 into the cell.
                stone.transform.position = new Vector3(posX + .2f + UnityEngine.Random.value * .6f, randomScale.y * 0.25f, posZ + .2f + UnityEngine.Random.value * .6f);
            }
            else
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                // 0.5 * 1.1 puts small rocks 0.55 from the centre, just past the cell's
                // half-width, so they fringe the edge.
                float oz = Mathf.Sin(ang) * 0.5f * 1.1f;
                float ox = Mathf.Cos(ang) * 0.5f * 1.1f;
                stone.transform.position = new Vector3(posX * 1 + 0.5f + ox, 0, posZ * 1 + 0.5f + oz);

                float randomSizeFactor = UnityEngine.Random.Range(.125f, .5f);
                Vector3 randomScale = new Vector3(randomSizeFactor, randomSizeFactor, randomSizeFactor);
                stone.transform.localScale = randomScale;
            }

            // Half the rocks are flipped upside down. Iron rocks can tilt up to 180 degrees on x
            // while others tilt at most 15, and every rock gets a random yaw of up to 180.
            var rotateZ = UnityEngine.Random.Range(0, 100) >= 50 ? 180 : 0;
            var rotateX = cell.Type == ResourceType.IronDeposit ? UnityEngine.Random.value * 180 : UnityEngine.Random.value * 15;
            stone.transform.Rotate(new Vector3(rotateX, UnityEngine.Random.value * 180, rotateZ));
            // Dark is the default material, replaced for Stone and IronDeposit cells. CombineStone
            // later sorts the models by these material names.
            stone.GetComponentInChildren<MeshRenderer>().material = darkStoneMaterial;

            if (cell.Type == ResourceType.Stone)
            {
                stone.GetComponentInChildren<MeshRenderer>().material = lightStoneMaterial;
            }
            else if (cell.Type == ResourceType.IronDeposit)
            {
                stone.GetComponentInChildren<MeshRenderer>().material = ironDepositMaterial;
            }

            // Models can still be null on a cell that has never held stone.
            if (cell.Models == null)
            {
                cell.Models = new List<GameObject>();
            }
            cell.Models.Add(stone);
        }
    }

    /// <summary>
    /// Turns an empty cell into a rock cell with models. The type roll comes from the stone stream:
    /// 0-19 gives Stone, 20-26 IronDeposit and 27-99 UnusableStone, i.e. 20, 7 and 73 percent. A
    /// Stone or IronDeposit roll is downgraded when any of the 12 cells from
    /// GetNeighborCellsExtendedPlus already has that type. This method therefore never puts two of
    /// one minable kind side by side, diagonally adjacent, or two apart in a straight line.
    /// </summary>
    void PlaceStone(int x, int z)
    {
        // The caller's random state is saved first. The early returns leave it untouched because
        // the stone stream hasn't been swapped in yet.
        var curr = UnityEngine.Random.state;
        Cell cell = GetCellData(x, z);
        if (cell == null)
            return;
        if (cell.Type != ResourceType.None) return;

        UnityEngine.Random.state = randomStoneState;
        int stoneType = UnityEngine.Random.Range(0, 100);
        // Set before the neighbour scan so unusable stone is the default unless a roll below
        // upgrades it.
        cell.Type = ResourceType.UnusableStone;
        GetNeighborCellsExtendedPlus(cell, ref scratchNeighborsExtendedPlus);
        if (stoneType >= 0 && stoneType < 20)
        {
            cell.Type = ResourceType.Stone;
            for (int i = 0; i < scratchNeighborsExtendedPlus.Length; i++)
            {
                if (scratchNeighborsExtendedPlus[i] != null && scratchNeighborsExtendedPlus[i].Type == ResourceType.Stone)
                    cell.Type = ResourceType.UnusableStone;
            }
        }
        else if (stoneType >= 20 && stoneType < 27)
        {
            cell.Type = ResourceType.IronDeposit;
            for (int i = 0; i < scratchNeighborsExtendedPlus.Length; i++)
            {
                if (scratchNeighborsExtendedPlus[i] != null && scratchNeighborsExtendedPlus[i].Type == ResourceType.IronDeposit)
                    cell.Type = ResourceType.UnusableStone;
            }
        }
        SetupStoneForCell(cell);
        // Stores the advanced stone stream and restores the global one, so the next stone
        // continues where this one stopped.
        randomStoneState = UnityEngine.Random.state;
        UnityEngine.Random.state = curr;
    }

    /// <summary>
    /// Re-buckets all workers by the cell under them, truncating x and z. Buckets are emptied with
    /// ClearFast rather than reallocated. Workers whose flattened index falls outside the array are
    /// left out.
    /// </summary>
    public void RebuildVillagerGrid()
    {
        for (var i = 0; i < villagerGrid.Length; i++)
        {
            villagerGrid[i].villagers.ClearFast();
        }

        var workers = Player.inst.Workers;
        var size = villagerGrid.Length;
        for (int i = 0, count = workers.Count; i < count; i++)
        {
            var v = workers.data[i];
            int x = (int)v.pos.x;
            int z = (int)v.pos.z;
            int index = z * GridWidth + x;
            if (index >= 0 && index < size)
            {
                villagerGrid[index].villagers.Add(v);
            }
        }
    }

    /// <summary>
    /// Set by Setup and Unpack; the next Update then recomputes rimCells.
    /// </summary>
    bool regenRimCells = false;
    /// <summary>
    /// Cells on the outer border, where x or z is 0 or the last index. A 20 by 20 grid has 76 of
    /// them.
    /// </summary>
    public Cell[] rimCells;
    void Update()
    {
        float dt = Time.deltaTime;

        if (regenRimCells)
        {
            // Filters the live cell array once, comparing each integer-valued Position with the
            // first and last row and column.
            rimCells = inst.GetCellsData().Where(delegate (Cell cell)
            {
                return cell.Position.x == 0 || cell.Position.x == inst.GridWidth - 1 || cell.Position.z == 0 || cell.Position.z == inst.GridHeight - 1;
            }).ToArray();
            regenRimCells = false;
        }

        //progress path costs
        var snow = TerrainGen.inst.GetSnowFade();
        // Pushes the terrain's current snow level into the shared rock and uni materials every
        // frame.
        lightStoneMaterial.SetFloat("_Snow", snow);
        darkStoneMaterial.SetFloat("_Snow", snow);
        uniMaterial.SetFloat("_Snow", snow);

        if (cellData != null)
        {
            //iterate 150 cells a frame for path appraisal
            for (int i = 0; i < 150; i++)
            {
                if (pathCostIdx >= cellData.Length)
                {
                    pathCostIdx = 0;
                }
                var cell = cellData[pathCostIdx];
                World.ApplyFootPathCost(cell);
                World.ApplyOgreFootPathCost(cell);
                World.ApplyBlocksFootPathForVikings(cell);
                World.ApplyBlocksFootPathForPlayerArmies(cell);

                pathCostIdx++;
            }
        }
    }

    /// <summary>
    /// Fills every cell's cached costs and blocking flags at once, so values needn't wait for the
    /// round-robin in Update. It iterates gridWidth * gridHeight entries, which matches cellData
    /// only after Setup.
    /// </summary>
    internal void SetupInitialPathCosts()
    {
        var count = gridWidth * gridHeight;
        var areas = cellData;
        for (int i = 0; i < count; i++)
        {
            var cell = areas[i];
            World.ApplyFootPathCost(cell);
            World.ApplyOgreFootPathCost(cell);
            World.ApplyBlocksFootPathForVikings(cell);
            World.ApplyBlocksFootPathForPlayerArmies(cell);
        }
    }

    /// <summary>
    /// Next cell for the Update round-robin. It wraps to 0 once past the end, which also covers a
    /// grid that shrank between Setups.
    /// </summary>
    int pathCostIdx = 0;


    /// <summary>
    /// Callback for the pending screenshot, cleared once it fires.
    /// </summary>
    UnityEngine.Events.UnityAction onScreenshotComplete;

    void LateUpdate()
    {
        // A non-empty path means TakeScreenshot queued a request. Running it in LateUpdate
        // captures after all of the frame's Update work.
        if (screenieSavePath != string.Empty)
        {
            MakeScreenshot();
        }

        // Hides Unity's development console every frame.
        UnityEngine.Debug.developerConsoleVisible = false;
    }


    /// <summary>
    /// Captures at 800 by 600 (800 / 4 * 3), matching ScreenshotWidth and ScreenshotHeight, and
    /// writes the PNG. It then fires and clears the callback and the request so the shot runs once.
    /// </summary>
    void MakeScreenshot()
    {
        const int w = 800;
        const int h = (w / 4) * 3;

        Texture2D tex = CaptureWorldShot(w, h);
        SaveTexture(screenieSavePath, tex);
        if (onScreenshotComplete != null)
        {
            onScreenshotComplete();
        }
        screenieSavePath = string.Empty;
        onScreenshotComplete = null;

    }

    /// <summary>
    /// Destroys the texture after writing, so callers must not use it afterwards. A failing write
    /// throws before Destroy and leaves the texture alive.
    /// </summary>
    public void SaveTexture(string path, Texture2D texture)
    {
        byte[] bytes = texture.EncodeToPNG();

        System.IO.File.WriteAllBytes(path, bytes);

        Destroy(texture);
    }

    string screenieSavePath = string.Empty;
    /// <summary>
    /// Only queues the request, which runs in the next LateUpdate. A second call before then
    /// replaces both the path and the callback.
    /// </summary>
    public void TakeScreenshot(string name, UnityEngine.Events.UnityAction onCompleteCallback = null)
    {
        screenieSavePath = name;
        onScreenshotComplete = onCompleteCallback;
    }

    /// <summary>
    /// Moves the main camera to a fixed overview, renders, then restores position, rotation and
    /// scene fog. For a 20 by 20 grid halfSide is 10, so the camera sits at (-5, 10, -5) and looks
    /// at (6.6, 0, 6.6), a third of the way across.
    /// </summary>
    public Texture2D CaptureWorldShot(int width, int height)
    {
        bool oldFoggy = RenderSettings.fog;

        var oldPos = Camera.main.transform.position;
        var oldRot = Camera.main.transform.rotation;
        RenderSettings.fog = false;
        var longestSide = GridHeight < GridWidth ? GridWidth : GridHeight;
        var halfSide = longestSide / 2f;
        Camera.main.transform.position = new Vector3(-halfSide / 2, halfSide, -halfSide / 2);
        Camera.main.transform.LookAt(new Vector3(GridWidth * 0.33f, 0, GridHeight * 0.33f));
        // The camera's GlobalFog image effect is switched off for the shot and enabled again
        // afterwards, whatever its previous state.
        Camera.main.GetComponent<GlobalFog>().enabled = false;
        Texture2D result = CaptureCameraShot(width, height);
        Camera.main.GetComponent<GlobalFog>().enabled = true;
        RenderSettings.fog = oldFoggy;
        Camera.main.transform.position = oldPos;
        Camera.main.transform.rotation = oldRot;
        return result;
    }

    /// <summary>
    /// Renders the main camera once into a temporary render texture with a 24-bit depth buffer.
    /// ReadPixels, which reads from RenderTexture.active, copies the image into a new RGB texture.
    /// The target and the active texture are reset before the render texture is destroyed. The
    /// caller owns the returned texture and must destroy it, as SaveTexture does.
    /// </summary>
    public Texture2D CaptureCameraShot(int width, int height)
    {
        RenderTexture cameraRT = new RenderTexture(width, height, 24);
        Camera.main.targetTexture = cameraRT;

        Texture2D shot = new Texture2D(width, height, TextureFormat.RGB24, false);
        Camera.main.Render();

        RenderTexture.active = cameraRT;
        shot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        // Uploads the read pixels and keeps the texture readable, so EncodeToPNG can still use it.
        shot.Apply(true, false);

        Camera.main.targetTexture = null;
        RenderTexture.active = null;
        Destroy(cameraRT);

        return shot;
    }


    public int GridWidth
    {
        get { return gridWidth; }
    }

    public int GridHeight
    {
        get { return gridHeight; }
    }
    
    public Vector3 GridCenter()
    {
        // Centre in world units; a 20 by 20 grid gives (10, 0, 10).
        return new Vector3(GridWidth / 2f, 0, GridHeight / 2f);
    }

    /// <summary>
    /// Mirrors the constants in MakeScreenshot: 800 wide and 800 / 4 * 3 = 600 high.
    /// </summary>
    public int ScreenshotWidth
    {
        get
        {
            return 800;
        }
    }

    public int ScreenshotHeight
    {
        get
        {
            return (ScreenshotWidth / 4) * 3;
        }
    }

    /// <summary>
    ///  Snap "downwards" to an integer
    /// </summary>
    /// <param name="pos"></param>
    /// <returns></returns>
    public Vector3 SnapToGrid2D(Vector3 pos)
    {
        // Floors instead of truncating, so -0.5 snaps to -1 rather than 0; y is kept.
        float fx = Mathf.Floor(pos.x);
        float fy = pos.y;
        float fz = Mathf.Floor(pos.z);
        return new Vector3(fx, fy, fz);
    }

    /// <summary>
    ///  Snap to the "nearest"? integer
    /// </summary>
    /// <param name="pos"></param>
    /// <returns></returns>
    public Vector3 SnapToGrid2DR(Vector3 pos)
    {
        // Mathf.Round sends exact halves to the even integer, so 2.5 becomes 2 and 3.5 becomes 4.
        float fx = Mathf.Round(pos.x);
        float fy = pos.y;
        float fz = Mathf.Round(pos.z);
        return new Vector3(fx, fy, fz);
    }

    /// <summary>
    /// Flooring gives negative indices for negative positions, which GetCellData then rejects.
    /// </summary>
    public void ToGridCoord(Vector3 worldPos, out int x, out int z)
    {
        Vector3 snapped = SnapToGrid2D(worldPos);
        x = (int)snapped.x;
        z = (int)snapped.z;
    }

    /// <summary>
    /// No bounds or null check; meant for callers that already hold a valid flat index.
    /// </summary>
    public Cell GetCellDataUnsafe(int i)
    {
        return cellData[i];
    }

    /// <summary>
    /// Get the Cell at the specified position
    /// </summary>
    /// <param name="x">The x coordinate on the grid.</param>
    /// <param name="z">The z coordinate on the grid.</param>
    public Cell GetCellData(int x, int z)
    {
        // Each coordinate must lie inside the grid on its own. So x = 20 on a 20-wide grid returns
        // null instead of wrapping into the next row, even though the flat index might still be in
        // range.
        int index = z * GridWidth + x;
        if (!cellData.IsNull() && (x >= 0 && x < GridWidth) && (z >= 0 && z < GridHeight))
            return cellData[index];
        else
            return null;
    }


    /// <summary>
    /// Returns the live array, not a copy; it is null before Setup.
    /// </summary>
    public Cell[] GetCellsData()
    {
        return cellData;
    }

    /// <summary>
    /// No checks at all: an out-of-range x wraps into a neighbouring row, and only an index outside
    /// the array throws.
    /// </summary>
    public Cell GetCellDataUnsafe(int x, int z)
    {
        int index = z * GridWidth + x;
        return cellData[index];
    }

    /// <summary>
    /// Get the Cell at the specified world position
    /// </summary>
    /// <param name="pos">The world to lookup.</param>
    public Cell GetCellData(Vector3 worldPos)
    {
        // The casts truncate toward zero, unlike ToGridCoord. So x = -0.5 maps to column 0 and
        // returns a cell instead of null.
        return GetCellData((int)worldPos.x, (int)worldPos.z);
    }

    /// <summary>
    /// Never returns null once the grid exists, because coordinates are truncated and clamped. For
    /// example, (-3, 0, 25) on a 20 by 20 grid gives cell (0, 19).
    /// </summary>
    public Cell GetCellDataClamped(Vector3 worldPos)
    {
        int x = (int)worldPos.x;
        int z = (int)worldPos.z;
        if (x < 0)
        {
            x = 0;
        }
        else if (x >= GridWidth)
        {
            x = GridWidth - 1;
        }
        if (z < 0)
        {
            z = 0;
        }
        else if (z >= GridHeight)
        {
            z = GridHeight - 1;
        }
        return cellData[z * GridWidth + x];
    }

    /// <summary>
    /// Splits at the integer halves of the grid: 0 is high x and low z, 1 is low x and low z, 2 is
    /// low x and high z, 3 is high x and high z. A coordinate equal to the half counts as low, so
    /// on a 20-wide grid x = 10 is low and x = 10.1 is high.
    /// </summary>
    public int GetQuadrant(Vector3 pos)
    {
        if (pos.z > (GridHeight / 2))
        {
            if (pos.x > (GridWidth / 2))
            {
                return 3;
            }
            else
            {
                return 2;
            }
        }
        else
        {
            if (pos.x > (GridWidth / 2))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }
    }

    /// <summary>
    /// Checks the full 3 by 3 block, including the cell itself, so a cell of the type counts as
    /// adjacent to itself. Off-grid cells are skipped.
    /// </summary>
    public bool IsResourceAdjacent(int x, int z, ResourceType Type)
    {
        bool result = false;
        for (int i = x - 1; i <= x - 1 + 2; i++)
        {
            for (int j = z - 1; j <= z - 1 + 2; j++)
            {
                Cell cell = GetCellData(i, j);
                if (cell != null)
                {
                    result |= cell.Type == Type;
                }
            }
        }
        return result;
    }

    public bool IsResourceAdjacentCardinal(int x, int z, ResourceType Type)
    {
        return GetCardinalAdjacentResource(x, z, Type) != null;
    }

    /// <summary>
    /// Checks +x, -x, +z and -z in that order and returns the first match. CanPlace treats that
    /// cell as the rock a quarry or iron mine would work.
    /// </summary>
    public Cell GetCardinalAdjacentResource(int x, int z, ResourceType T)
    {
        Cell cell = GetCellData(x + 1, z);
        if (cell != null && cell.Type == T) return cell;
        cell = GetCellData(x - 1, z);
        if (cell != null && cell.Type == T) return cell;
        cell = GetCellData(x, z + 1);
        if (cell != null && cell.Type == T) return cell;
        cell = GetCellData(x, z - 1);
        if (cell != null && cell.Type == T) return cell;
        return null;
    }

    /// <summary>
    /// Replaces the contents of results with cells that have trees, aren't Busy, and have at least
    /// one corner within r of s. The scan box uses r truncated to an integer, while the corner test
    /// uses the exact r. The box is clamped to the grid, which lets the unchecked lookup be used.
    /// </summary>
    public void GetNonBusyTreeCellInRadius(Vector3 s, float r, ref List<Cell> results)
    {
        results.Clear();
        int posX = (int)s.x;
        int posZ = (int)s.z;
        int radiusSqr = (int)r;
        radiusSqr *= radiusSqr;

        int startX = Mathf.Max(posX - (int)r, 0);
        int startZ = Mathf.Max(posZ - (int)r, 0);
        int endX = Mathf.Min(posX + (int)r, inst.GridWidth - 1);
        int endZ = Mathf.Min(posZ + (int)r, inst.GridHeight - 1);
        for (int x = startX; x <= endX; x++)
        {
            for (int z = startZ; z <= endZ; z++)
            {
                var cellData = GetCellDataUnsafe(x, z);
                if (cellData.Busy)
                    continue;
                if (cellData.TreeAmount > 0 && TileTouchingRadius(cellData, s, r))
                {
                    results.Add(cellData);
                }
            }
        }
    }

    /// <summary>
    /// Walks the cell's structure stack from the bottom. It returns true on reaching b with
    /// everything beneath built, or when the stack is empty. It returns false as soon as an unbuilt
    /// structure sits below b, and also when b isn't in this cell's stack.
    /// </summary>
    public bool BuildingBelowIsBuilt(Building b)
    {
        var cell = b.GetCell();
        if (cell.OccupyingStructure.Count == 0)
            return true;
        foreach (var structure in cell.OccupyingStructure)
        {
            if (structure == b)
                return true;
            if (!structure.IsBuilt())
                return false;
        }
        return false;
    }

    /// <summary>
    /// Fills slots 0-3 with the +x, +z, -x and -z neighbours. The array needs at least four slots,
    /// and off-grid slots become null.
    /// </summary>
    public void GetNeighborCells(Cell cell, ref Cell[] array)
    {
        array[0] = GetCellData(cell.x + 1, cell.z + 0);
        array[1] = GetCellData(cell.x + 0, cell.z + 1);
        array[2] = GetCellData(cell.x - 1, cell.z + 0);
        array[3] = GetCellData(cell.x + 0, cell.z - 1);
    }

    public Cell[] GetNeighborCells(Vector3 pos)
    {
        Cell cell = GetCellData(pos);
        return GetNeighborCells(cell);
    }

    /// <summary>
    /// Allocates a new array on each call; the ref overload reuses the caller's buffer instead.
    /// </summary>
    public Cell[] GetNeighborCells(Cell cell)
    {
        Cell[] array = new Cell[4];
        GetNeighborCells(cell, ref array);
        return array;
    }

    /// <summary>
    /// The eight neighbours, counter-clockwise from +x; slots for off-grid cells become null.
    /// </summary>
    public void GetNeighborCellsExtended(Cell cell, ref Cell[] cells)
    {
        cells[0] = GetCellData(cell.x + 1, cell.z + 0);
        cells[1] = GetCellData(cell.x + 1, cell.z + 1);
        cells[2] = GetCellData(cell.x + 0, cell.z + 1);
        cells[3] = GetCellData(cell.x - 1, cell.z + 1);
        cells[4] = GetCellData(cell.x - 1, cell.z + 0);
        cells[5] = GetCellData(cell.x - 1, cell.z - 1);
        cells[6] = GetCellData(cell.x + 0, cell.z - 1);
        cells[7] = GetCellData(cell.x + 1, cell.z - 1);
    }

    /// <summary>
    /// The eight surrounding cells, plus the four cells two steps away along each axis in slots
    /// 8-11.
    /// </summary>
    public void GetNeighborCellsExtendedPlus(Cell cell, ref Cell[] cells)
    {
        cells[0] = GetCellData(cell.x + 1, cell.z + 0);
        cells[1] = GetCellData(cell.x + 1, cell.z + 1);
        cells[2] = GetCellData(cell.x + 0, cell.z + 1);
        cells[3] = GetCellData(cell.x - 1, cell.z + 1);
        cells[4] = GetCellData(cell.x - 1, cell.z + 0);
        cells[5] = GetCellData(cell.x - 1, cell.z - 1);
        cells[6] = GetCellData(cell.x + 0, cell.z - 1);
        cells[7] = GetCellData(cell.x + 1, cell.z - 1);
        cells[8] = GetCellData(cell.x + 2, cell.z + 0);
        cells[9] = GetCellData(cell.x - 2, cell.z + 0);
        cells[10] = GetCellData(cell.x + 0, cell.z + 2);
        cells[11] = GetCellData(cell.x + 0, cell.z - 2);
    }

    /// <summary>
    /// Unit steps along +x, -x, +z and -z, used by CanPlace to look around a rock cell.
    /// </summary>
    Vector3[] cardinalOffsets = new Vector3[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };

    /// <summary>
    /// True if a built structure whose bottom structure matches T stands within the given radius,
    /// measured between cell indices. For radius 2, (x+1, z+1) is accepted at squared distance 2
    /// &lt;= 4, but (x+2, z+1) is not at 5. The scan box is clamped to the grid first.
    /// </summary>
    public bool IsBuildingInRadius <T> (int x, int z, int radius)
    {

        int startX = Mathf.Max(0, x - radius);
        int startZ = Mathf.Max(0, z - radius);
        int endX = Mathf.Min(x + radius, GridWidth - 1);
        int endZ = Mathf.Min(z + radius, GridHeight - 1);

        for (int i = startX; i <= endX; i++)
        {
            for (int j = startZ; j <= endZ; j++)
            {
                var cell = GetCellData(i, j);
                if (cell.BottomStructureIs<T>() && cell.BottomStructure.GetComponent<Building>().IsBuilt())
                {
                    int dist = (x - i) * (x - i) + (z - j) * (z - j);
                    if (dist <= radius * radius)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public Building GetBuildingAt(int x, int z)
    {
        var cell = GetCellData(x, z);
        return cell != null ? cell.BottomStructure : null;
    }

    /// <summary>
    /// Reused buffers sized for GetNeighborCellsExtended (8) and GetNeighborCellsExtendedPlus (12);
    /// each call overwrites their contents.
    /// </summary>
    Cell[] scratchNeighbors = new Cell[8];
    Cell[] scratchNeighborsExtendedPlus = new Cell[12];

    /// <summary>
    /// Returns the first cell that satisfies match. The origin is tested first when testOrigin is
    /// set, then rings of growing radius up to maxRadius, capped at 100. Each ring is the diamond
    /// of cells at Manhattan distance radius, so radius r tests 4r cells; radius 1 tests (1,0),
    /// (0,1), (-1,0), (0,-1). Off-grid cells are skipped.
    /// </summary>
    public Cell FindMatchingSurroundingCell(Cell origin, bool testOrigin, int maxRadius, Predicate<Cell> match)
    {
        if (origin == null)
            return null;
        if (testOrigin && match(origin))
            return origin;
        if (maxRadius > 100)
            maxRadius = 100;
        // Search in expanding squares,  start with the smallest starting at a one cell radius
        for (int radius = 1; radius <= maxRadius; radius++)
        {
            int x = 0;
            int z = -radius;

            do
            {
                // These step rules trace the diamond. Starting at (0, -r), the walk goes up-right,
                // up-left, down-left and down-right until it returns to (0, -r). For r = 2 it
                // visits (1,-1), (2,0), (1,1), (0,2), (-1,1), (-2,0), (-1,-1), (0,-2).
                bool toTop = x >= 0 && !(x == 0 && z > 0);
                bool toBottom = z < 0 || (z == 0 && x < 0);
                x += toBottom ? 1 : -1;
                z += toTop ? 1 : -1;
                // Test cells in the search area, one at a time
                var cell = GetCellData(origin.Center + new Vector3(x, 0, z));
                if (cell == null)
                    continue;
                if (match(cell))
                    return cell;
            }
            while (!(x == 0 && z == -radius));
        }

        return null;
    }

    public Cell FindMatchingSurroundingCell(Vector3 origin, bool testOrigin, int maxRadius, Predicate<Cell> match)
    {
        // Null when the world position lies off the grid.
        Cell cell = GetCellData(origin);
        if (cell == null)
            return null;
        return FindMatchingSurroundingCell(cell, testOrigin, maxRadius, match);
    }

    public delegate float PredicatePriority<T>(T data);

    /// <summary>
    /// Works like the matching search, but every cell on a ring with a priority above zero goes
    /// into findQueue, and the ring's lowest priority value is returned, since SimplePriorityQueue
    /// dequeues its minimum. Any candidate on a closer ring beats all farther ones, so scores only
    /// compete within a ring. A priority of zero or less excludes a cell, and maxRadius isn't
    /// capped here.
    /// </summary>
    public Cell FindBestSuitedCell(Cell origin, bool testOrigin, int maxRadius, PredicatePriority<Cell> priorityMatch)
    {
        if (origin == null)
            return null;
        if (testOrigin && priorityMatch(origin) > 0f)
            return origin;

        // Search in expanding squares,  start with the smallest starting at a one cell radius
        for (int radius = 1; radius <= maxRadius; radius++)
        {
            findQueue.Clear();
            int x = 0;
            int z = -radius;

            do
            {
                bool toTop = x >= 0 && !(x == 0 && z > 0);
                bool toBottom = z < 0 || (z == 0 && x < 0);
                x += toBottom ? 1 : -1;
                z += toTop ? 1 : -1;
                // Test cells in the search area, one at a time
                var cell = GetCellData(origin.Center + new Vector3(x, 0, z));
                if (cell == null)
                    continue;
                var priority = priorityMatch(cell);
                if (priority > 0f)
                    findQueue.Enqueue(cell, priority);
            }
            while (!(x == 0 && z == -radius));
            if (findQueue.Count > 0)
                return findQueue.Dequeue();
        }

        return null;
    }

    public Cell FindBestSuitedCell(Vector3 origin, bool testOrigin, int maxRadius, PredicatePriority<Cell> priorityMatch)
    {
        Cell cell = GetCellData(origin);
        if (cell == null)
            return null;
        return FindBestSuitedCell(cell, testOrigin, maxRadius, priorityMatch);
    }



    /// <summary>
    /// Cached hashes of structure names, so per-cell checks compare integers instead of strings.
    /// </summary>
    static int farmHash = "farm".GetHashCode();
    static int orchardHash = "orchard".GetHashCode();
    static int castleblockHash = "castleblock".GetHashCode();
    static int pathHash = "path".GetHashCode();
    static int townsquareHash = "townsquare".GetHashCode();
    static int pierHash = "pier".GetHashCode();
    static int moatHash = "moat".GetHashCode();
    static int gateHash = "gate".GetHashCode();
    static int rubbleHash = "rubble".GetHashCode();

    /// <summary>
    /// Any rock cell blocks, as does a cell whose structures include a castle block or a gate.
    /// </summary>
    public static bool BlocksFootPathForVikings(Cell cell)
    {
        if (cell.Type == ResourceType.Stone || cell.Type == ResourceType.UnusableStone || cell.Type == ResourceType.IronDeposit)
        {
            return true;
        }

        if (cell.StructureCompareUniqueNameAll(castleblockHash) || cell.StructureCompareUniqueNameAll(gateHash))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rock blocks. Castle blocks block only when no gate shares the cell, so a gate set into a
    /// wall lets armies through.
    /// </summary>
    public static bool BlocksFootPathForPlayerArmies(Cell cell)
    {
        if (cell.Type == ResourceType.Stone || cell.Type == ResourceType.UnusableStone || cell.Type == ResourceType.IronDeposit)
        {
            return true;
        }

        if (cell.StructureCompareUniqueNameAll(castleblockHash) && !cell.StructureCompareUniqueNameAll(gateHash))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The Apply methods store the verdict on the cell, and the Get forms read that cache and are
    /// what Pathfinder receives. Results are only as fresh as the last Update sweep or
    /// SetupInitialPathCosts.
    /// </summary>
    public static void ApplyBlocksFootPathForPlayerArmies(Cell c)
    {
        c.pathBlockedForPlayerArmies = BlocksFootPathForPlayerArmies(c);
    }
    public static void ApplyBlocksFootPathForVikings(Cell c)
    {
        c.pathBlockedForVikings = BlocksFootPathForVikings(c);
    }
    public static bool GetBlocksFootPathForPlayerArmies(Cell c) { return c.pathBlockedForPlayerArmies; }

    public static bool GetBlocksFootPathForVikings(Cell c) { return c.pathBlockedForVikings; }

    /// <summary>
    /// Villager paths are never blocked outright; obstacles only raise the cost through
    /// GetFootPathCost.
    /// </summary>
    public static bool GetBlocksFootPath(Cell cell)
    {
        return false;
    }

    /// <summary>
    /// Villager cost plus the ogre surcharge. ApplyOgreFootPathCost sets the surcharge to zero, so
    /// ogres see the villager costs.
    /// </summary>
    public static int GetOgreFootPathCost(Cell cell)
    {
        return cell.villagerFootPathCost + cell.ogreFootPathCost;
    }

    public static void ApplyOgreFootPathCost(Cell cell)
    {
        int result = 0;
        cell.ogreFootPathCost = result;
    }

    /// <summary>
    /// Everything can burn except piers, moats and rubble, judged by unique name hash.
    /// </summary>
    public static bool IsBurnable(int hashName)
    {
        return hashName != pierHash && hashName != moatHash && hashName != rubbleHash;
    }

    public static int GetFootPathCost(Cell cell)
    {
        return cell.villagerFootPathCost;
    }

    /// <summary>
    /// Picks the first rule that matches, in this order: path category 2; farm, orchard or town
    /// square 20; castle block 5000; water 350; any other occupied cell 350; a pier-topped cell 1;
    /// otherwise 50. The path rule comes first, so a road laid over water costs 2 instead of 350.
    /// </summary>
    public static void ApplyFootPathCost(Cell cell)
    {
        int categoryHash = cell.StructureGetCategoryHash();
        if (categoryHash == pathHash)
        {
            //Favor roads
            cell.villagerFootPathCost = 2;
            return;
        }

        int uniqueNameHash = cell.StructureGetUniqueNameHash();

        if (uniqueNameHash == farmHash || uniqueNameHash == orchardHash || uniqueNameHash == townsquareHash)
        {
            cell.villagerFootPathCost = 20;
            return;
        }

        if (uniqueNameHash == castleblockHash)
        {
            cell.villagerFootPathCost = 5000;
            return;
        }
        if (cell.Type == ResourceType.Water)
        {
            cell.villagerFootPathCost = 350;
            return;
        }

        if (cell.OccupyingStructure.Count > 0)
        {
            cell.villagerFootPathCost = 350;
            return;
        }

        if (cell.SubStructure.Count > 0 && cell.TopSubStructure.uniqueNameHash == pierHash)
        {
            cell.villagerFootPathCost = 1;
            return;
        }

        cell.villagerFootPathCost = 50;
    }


    /// <summary>
    /// For boats: anything that isn't water blocks, and so does water carrying a pier.
    /// </summary>
    public static bool BlocksWaterPath(Cell cell)
    {
        if (cell.Type != ResourceType.Water)
            return true;
        if (cell.StructureGetUniqueNameHash() == pierHash)
            return true;
        return false;
    }

    /// <summary>
    /// Returns the cost instead of storing it: 20 for water touching land on a cardinal side, 10
    /// for open water. Off-grid neighbours don't count as land.
    /// </summary>
    public static int ApplyWaterPathCost(Cell cell)
    {
        var neighbor = World.inst.GetCellData(cell.x + 1, cell.z);
        if (neighbor != null && neighbor.Type != ResourceType.Water)
            return 20;
        neighbor = World.inst.GetCellData(cell.x - 1, cell.z);
        if (neighbor != null && neighbor.Type != ResourceType.Water)
            return 20;
        neighbor = World.inst.GetCellData(cell.x, cell.z + 1);
        if (neighbor != null && neighbor.Type != ResourceType.Water)
            return 20;
        neighbor = World.inst.GetCellData(cell.x, cell.z - 1);
        if (neighbor != null && neighbor.Type != ResourceType.Water)
            return 20;
        return 10;
    }

    public delegate List<Cell> PathingFunction(Cell start, Cell end);

    /// <summary>
    /// Villager route: nothing blocks, costs come from the cached foot costs, and diagonals are
    /// allowed.
    /// </summary>
    public void FindFootPath(Vector3 start, Vector3 end, ref List<Vector3> path)
    {
        FindFootPath(start, end, ref path, GetBlocksFootPath, GetFootPathCost);

    }

    /// <summary>
    /// Viking and ogre routes use the viking block flags and forbid diagonal steps; they differ
    /// only in the cost function.
    /// </summary>
    public void FindFootPathVikings(Vector3 start, Vector3 end, ref List<Vector3> path)
    {
        FindFootPath(start, end, ref path, GetBlocksFootPathForVikings, GetFootPathCost, false);
    }

    public void FindOgrePathVikings(Vector3 start, Vector3 end, ref List<Vector3> path)
    {
        FindFootPath(start, end, ref path, GetBlocksFootPathForVikings, GetOgreFootPathCost, false);
    }

    /// <summary>
    /// Clears path and refills it with waypoints. Inside a single cell the result is just the end
    /// point; otherwise Pathfinder builds the route. The first waypoint is then dropped if it lies
    /// within one unit of start and others follow. Every waypoint except the last two gets a random
    /// offset from insideUnitSphere, flattened by xz() and divided by 4.
    /// </summary>
    public void FindFootPath(Vector3 start, Vector3 end, ref List<Vector3> path, Pathfinder.blocksPathTest blockTest, Pathfinder.applyExtraCost costFunc, bool doDiagonal = true)
    {
        path.Clear();
        var endCell = GetCellData(end);
        var startCell = GetCellData(start);

        if (startCell == endCell || startCell == endCell)
        {
            path.Add(end);
            return;
        }

        Pathfinder.inst.FindPath(start, end, ref path, blockTest, costFunc, doDiagonal);
        if (path.Count == 0)
            return;
        // A squared distance below 1 means the first waypoint is less than one unit from start.
        float endCloseness = (start - path[0]).sqrMagnitude;
        if (endCloseness < 1 && path.Count > 1)
        {
            path.RemoveAt(0);
        }

        for (int i = 0; i < path.Count - 2; i++)
        {
            path[i] += UnityEngine.Random.insideUnitSphere.xz() / 4f;
        }
    }

    /// <summary>
    /// Boats travel between cell centres over water only, without diagonals; a same-cell request
    /// returns just the centre.
    /// </summary>
    public void FindBoatPath(Cell startCell, Cell endCell, ref List<Vector3> path)
    {
        path.Clear();
        if (startCell == endCell)
        {
            path.Add(endCell.Center);
            return;
        }
        Pathfinder.inst.FindPath(startCell.Center, endCell.Center, ref path, (Pathfinder.blocksPathTest)BlocksWaterPath, (Pathfinder.applyExtraCost)ApplyWaterPathCost, false);
    }



    /// <summary>
    /// Read from the TreeGrowth cached in Start.
    /// </summary>
    internal int MaxTrees
    {
        get { return treeGrowth.MaxTreesOnMap; }
    }

    /// <summary>
    /// Placements minus undos since the last Setup; zero means the next placement counts as the
    /// first.
    /// </summary>
    public int BuildingCount;

    #region road coverage

    /// <summary>
    /// Circle radius around each road within which cells gain RoadCoverage, the coverage
    /// IsTouchingTerritory requires for non-road buildings.
    /// </summary>
    public int RoadBuildRadius = 2;

    public int PierBuildRadius = 1;

    /// <summary>
    /// Time.time of the last non-undo placement; starts far in the past.
    /// </summary>
    public float timeLastPlaced = -999f;

    /// <summary>
    /// Corners of a cell relative to its Position, used by TileTouchingRadius.
    /// </summary>
    Vector3[] cellBoundOffsets = new Vector3[] { new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, 0) };

    /// <summary>
    /// Removes a building from its anchor cell together with everything stacked above it. Each one
    /// runs through PlaceInternal in undo mode and has its GameObject destroyed, top first so the
    /// list indices stay valid. Removing a substructure also takes every occupying structure on the
    /// cell, because index is reset to 0. Only the anchor cell's lists are searched, and null is
    /// returned if the building isn't found there.
    /// </summary>
    Cell Unplace(Building building)
    {
        var startCell = building.GetCell();

        var selected = GameUI.inst.GetCellSelected();

        // Deselects the cell and clears the overlay first if this cell was selected.
        if (selected != null && startCell != null && selected == startCell)
        {
            TerrainGen.inst.ClearOverlay(true);
            GameUI.inst.SelectCell(null, true);
        }

        int index = -1;

        if (startCell.SubStructure.Contains(building))
        {
            index = 0;
            int startIndex = startCell.SubStructure.IndexOf(building);
            for (int j = startCell.SubStructure.Count - 1; j >= startIndex; j--)
            {
                var current = startCell.SubStructure[j];
                PlaceInternal(startCell.SubStructure[j], true);
                Destroy(current.gameObject);
            }
        }

        if (index == -1)
        {
            if (startCell.OccupyingStructure.Contains(building))
            {
                index = startCell.OccupyingStructure.IndexOf(building);
            }
            else
            {
                return null;
            }
        }

        if (startCell.OccupyingStructure.Count > 0)
        {
            for (int j = startCell.OccupyingStructure.Count - 1; j >= index; j--)
            {
                var current = startCell.OccupyingStructure[j];
                PlaceInternal(startCell.OccupyingStructure[j], true);
                Destroy(current.gameObject);
            }
        }

        return startCell;
    }

    /// <summary>
    /// True only when every footprint tile has coverage: roads need RoadConnectCoverage, anything
    /// else needs RoadCoverage. An empty footprint passes.
    /// </summary>
    public bool IsTouchingTerritory(Building PendingObj)
    {
        bool touchingTerritory = true;

        PendingObj.ForEachTileInBounds(delegate (int x, int z, Cell cell)
        {
            if (PendingObj.CategoryName == "path")
                touchingTerritory &= cell.RoadConnectCoverage > 0;
            else
                touchingTerritory &= cell.RoadCoverage > 0;
        });

        return touchingTerritory;
    }

    /// <summary>
    /// Returns one validation result for the whole footprint. Tiles are checked in turn and each
    /// failing check overwrites result, so the reported reason is the last failure found, not the
    /// first. A building passes only if nothing writes a failure after the last reset to Valid.
    /// </summary>
    public PlacementValidationResult CanPlace(Building PendingObj)
    {
        // The first building after Setup, and the listed castle, water and special buildings, skip
        // the territory test.
        if (BuildingCount > 0 && PendingObj.UniqueName != "castleblock" && 
            PendingObj.UniqueName != "throneroom" && PendingObj.UniqueName != "chamberofwar" && 
            PendingObj.UniqueName != "greathall" && PendingObj.UniqueName != "pier" && PendingObj.UniqueName != "moat" &&
            PendingObj.UniqueName != "destructioncrew" && PendingObj.CategoryName != "projectiletopper")
        {
            bool touchingTerritory = IsTouchingTerritory(PendingObj);

            if (!touchingTerritory)
            {
                return PlacementValidationResult.OutsideOfTerritory;
            }
        }
        var result = PlacementValidationResult.Valid;
        var startCell = PendingObj.GetCell();
        PendingObj.ForEachTileInBounds(delegate (int x, int z, Cell cell) {
            if (cell.OccupyingStructure.Count > 0)
            {
                // A gate may go over a road and a road under a gate; any other occupied tile is
                // rejected.
                if (PendingObj.UniqueName == "gate" && cell.StructureCompareUniqueName("road") ||
                    PendingObj.UniqueName == "road" && cell.BottomStructureIs<Gate>())
                {

                }
                else result = PlacementValidationResult.ExistingStructure;
            }
            // Substructures clash only with existing substructures, except a pier laid over a
            // moat.
            if (cell.SubStructure.Count > 0 && PendingObj.SubStructure)
            {
                if (PendingObj.UniqueName == "pier" && cell.TopSubStructure.UniqueName == "moat")
                {

                }
                else result = PlacementValidationResult.ExistingStructure;
            }

            if (PendingObj.CategoryName == "path")
            {
                var road = PendingObj.GetComponent<Road>();

                if (road.IsBridge())
                {
                    if (cell.Type != ResourceType.Water)
                    {
                        result = PlacementValidationResult.BridgeNotInWater;
                    }
                }
                if (!road.IsBridge())
                {
                    if (cell.Type != ResourceType.None || cell.TreeAmount > 0)
                        result = PlacementValidationResult.RoadNotOnLand;
                }
                // Once the player owns any building, each road tile must lie within existing road
                // connect coverage.
                if (cell.RoadConnectCoverage <= 0 && Player.inst.Buildings.Count > 0)
                {
                    result = PlacementValidationResult.RoadCoverage;
                }
            }
            else if (PendingObj.UniqueName == "forester")
            {
                var forester = PendingObj.GetComponent<Forester>();
                int foresterHash = "forester".GetHashCode();
                bool touchingExisting = false;
                bool foundTrees = false;
                // Looks for trees and for other foresters within the forester's radius around its
                // centre. The search repeats for every footprint tile with the same outcome.
                inst.ForEachTileTouchingRadius(PendingObj.Center(), forester.Radius, delegate (int subx, int subz, Cell c)
                {
                    foundTrees |= c.TreeAmount > 0;
                    if (c.BottomStructure && c.BottomStructure.uniqueNameHash == foresterHash)
                    {
                        touchingExisting = true;
                    }
                });
                if (!foundTrees)
                {
                    result = PlacementValidationResult.ForesterNotNearTrees;
                }
                if (touchingExisting)
                {
                    result = PlacementValidationResult.ForesterTooCloseToForester;
                }

                // This check runs last, so an unsuitable tile reports MustBeOnFlatLand over the
                // two tree-related reasons.
                if (cell.TreeAmount != 0 || cell.Type != ResourceType.None)
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
            }
            else if (PendingObj.UniqueName == "quarry")
            {
                if (cell.Type != ResourceType.None || cell.TreeAmount > 0)
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
                // The first cardinally adjacent Stone cell is the rock this quarry would work, and
                // the quarries on that rock's four sides are counted. If two are already there,
                // another is refused. With rock at (5,5) and quarries at (4,5) and (6,5), a quarry
                // at (5,6) gets TooManyQuarries.
                var count = 0;
                var adjacent = GetCardinalAdjacentResource(x, z, ResourceType.Stone);
                if (adjacent != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var directionCell = World.inst.GetCellData(adjacent.Center + cardinalOffsets[i]);
                        if (directionCell != null && directionCell.OccupyingStructure.Count > 0)
                        {
                            // Only the bottom structure of each side cell is checked.
                            if (directionCell.OccupyingStructure[0].UniqueName == "quarry")
                                count++;
                        }
                    }
                    if (count >= 2)
                    {
                        result = PlacementValidationResult.TooManyQuarries;
                    }
                }
                else
                {
                    result = PlacementValidationResult.QuarryMustBeAdjacentToStone;
                }

                // FacingRock is consulted only while nothing has failed so far, including on
                // earlier tiles.
                if (result == PlacementValidationResult.Valid && PendingObj.GetComponent<Quarry>().FacingRock() == false)
                {
                    result = PlacementValidationResult.QuarryMustFaceRock;
                }
            }
            else if (PendingObj.UniqueName == "ironmine")
            {
                if (cell.Type != ResourceType.None || cell.TreeAmount > 0)
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
                // Same counting as for quarries, applied to iron deposits and iron mines.
                var count = 0;
                var adjacent = GetCardinalAdjacentResource(x, z, ResourceType.IronDeposit);
                if (adjacent != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var directionCell = World.inst.GetCellData(adjacent.Center + cardinalOffsets[i]);
                        if (directionCell != null && directionCell.OccupyingStructure.Count > 0)
                        {
                            if (directionCell.OccupyingStructure[0].UniqueName == "ironmine")
                                count++;
                        }
                    }
                    if (count >= 2)
                    {
                        result = PlacementValidationResult.TooManyIronMines;
                    }
                }
                else
                {
                    result = PlacementValidationResult.IronMineMustBeAdjacentToIron;
                }

                if (result == PlacementValidationResult.Valid && PendingObj.GetComponent<IronMine>().FacingRock() == false)
                {
                    result = PlacementValidationResult.IronMineMustFaceRock;
                }
            }
            else if (PendingObj.UniqueName == "farm" || PendingObj.UniqueName == "orchard")
            {
                // Farms and orchards need fertile, resource-free, tree-free ground that doesn't
                // carry a pier.
                if (cell.fertile == 0)
                {
                    result = PlacementValidationResult.MustBeOnFertileLand;
                }


                if (cell.Type != ResourceType.None || cell.TreeAmount > 0)
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
                if (cell.TopSubStructure != null && cell.TopSubStructure.UniqueName == "pier")
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
            }
            else if (PendingObj.UniqueName == "keep")
            {
                // A keep needs only a cell with no resource; trees are allowed because
                // PlaceInternal deletes them under a keep.
                if (cell.Type != ResourceType.None)
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
            }
            else if (PendingObj.UniqueName == "castleblock")
            {
                // The reset discards any failure recorded so far, including the existing-structure
                // check above. Castle blocks are instead allowed on empty tiles or on top of
                // castle blocks, gates or piers.
                result = PlacementValidationResult.Valid;
                if (cell.TopStructure != null && !cell.TopStructureIs<CastleBlock>() && 
                    !cell.TopStructureIs<Gate>() && !cell.TopStructureIs<Pier>())
                {
                    result = PlacementValidationResult.OnlyStackOnCastleBlocks;
                }
                if (cell.Type != ResourceType.None || cell.TreeAmount > 0)
                {
                    result = PlacementValidationResult.MustBeOnFlatLand;
                }
                if (result == PlacementValidationResult.Valid)
                {
                    var neighbors = inst.GetNeighborCells(cell);
                    // Support means at least one cardinal neighbour is no more than 4 lower. A
                    // cell already stacked to height 9 needs a neighbour of at least 5.
                    var stackHeight = cell.CurrentStackHeight();
                    bool hasNeighbourSupport = false;
                    for (int i = 0; i < neighbors.Length; i++)
                    {
                        if (neighbors[i] != null && stackHeight <= neighbors[i].CurrentStackHeight() + 4)
                            hasNeighbourSupport = true;
                    }
                    if (!hasNeighbourSupport)
                    {
                        result = PlacementValidationResult.CastleBlockNoSupport;
                    }
                }
            }
            else if (PendingObj.CategoryName == "projectiletopper")
            {
                // A topper goes only on a castle block; this reset also discards earlier failures.
                result = PlacementValidationResult.Valid;
                if (cell.TopStructure == null || !cell.TopStructureIs<CastleBlock>())
                {
                    result = PlacementValidationResult.OnlyStackOnCastleBlocks;
                }
            }
            else if (PendingObj.UniqueName == "pier")
            {
                if (cell.Type != ResourceType.Water)
                {
                    result = PlacementValidationResult.PierNotInWater;
                }
            }
            else if (PendingObj.UniqueName == "destructioncrew" && cell == startCell)
            {
                if (cell.OccupyingStructure.Count > 0)
                {
                    if (PendingObj.UniqueName == "gate" && cell.StructureCompareUniqueName("road") ||
                        PendingObj.UniqueName == "road" && cell.BottomStructureIs<Gate>())
                    {

                    }
                    else result = PlacementValidationResult.ExistingStructure;
                }
                result = PlacementValidationResult.Valid;
            }
            else
            {
                if (cell.Type != ResourceType.None || cell.TreeAmount > 0)
                    result = PlacementValidationResult.MustBeOnFlatLand;
            }
        });
        // Runs after the tile loop, so it overrides whatever the tiles reported: a destruction
        // crew's anchor must be rock.
        if (PendingObj.UniqueName == "destructioncrew" && startCell != null && startCell.Type != ResourceType.Stone && startCell.Type != ResourceType.UnusableStone && startCell.Type != ResourceType.IronDeposit)
        {
            result = PlacementValidationResult.MustBeUpAgainstRock;
        }
        return result;
    }

    /// <summary>
    /// Acts only while a placement cursor object exists, moving it to the selected cell's corner.
    /// </summary>
    public void ClickCell(Cell cell)
    {
        if (GameUI.inst.CursorObj != null)
        {
            GameUI.inst.SelectCell(cell);
            GameUI.inst.CursorObj.transform.position = GameUI.inst.GetCellSelected().Position;
        }
    }

    /// <summary>
    /// Returns the bucket filled by the last RebuildVillagerGrid. There is no bounds check, so x
    /// and z must lie on the grid.
    /// </summary>
    internal ArrayExt<Villager> GetVillagersAt(int x, int z)
    {
        return villagerGrid[z * GridWidth + x].villagers;
    }

    /// <summary>
    /// A finished building refunds half of what was collected for it. An unfinished one refunds all
    /// of it, except for a destruction crew. ReclaimResources drops stacks only for collected stone
    /// and wood. OnDemolished is sent before Unplace, so receivers still find the building on its
    /// cells.
    /// </summary>
    public void DemolishBuilding(Building b)
    {
        if (b.IsBuilt())
        {
            inst.ReclaimResources(b.GetCell(), b.CollectedForBuild * .5f, default(ResourceAmount));
        }
        else
        {
            // What the build still lacked: its cost minus what was collected.
            var uncollected = b.Cost;
            uncollected.TrySubtract(b.CollectedForBuild);

            if (b.UniqueName != "destructioncrew")
                inst.ReclaimResources(b.GetCell(), b.CollectedForBuild, uncollected);
        }

        b.SendMessage("OnDemolished", SendMessageOptions.DontRequireReceiver);
        inst.Unplace(b);
    }

    /// <summary>
    /// Replaces a building with one rubble per footprint tile; wrecking rubble does nothing. The
    /// footprint is still usable after Unplace because Unity's Destroy takes effect at the end of
    /// the frame. Each rubble goes through Place like any building, so it counts in BuildingCount
    /// and the player's buildings and triggers the placement effects.
    /// </summary>
    public void WreckBuilding(Building b)
    {
        if (b.UniqueName == "rubble")
            return;
        b.SendMessage("OnWrecked", SendMessageOptions.DontRequireReceiver);
        inst.Unplace(b);
        b.ForEachTileInBounds(delegate (int x, int z, Cell c) {
            var rubble = Instantiate(GameState.inst.GetPlaceableByUniqueName("rubble"));
            // Random flips and quarter turns vary the look of each rubble piece.
            rubble.transform.Find("Offset").localRotation = Quaternion.Euler(180 * UnityEngine.Random.Range(0, 2), 90 * UnityEngine.Random.Range(0, 4), 180 * UnityEngine.Random.Range(0, 2));
            rubble.Description = b.FriendlyName + " Rubble";
            // Rubble sits at the wrecked building's height when that was raised, never below the
            // ground.
            Vector3 position = c.Position.xz() + new Vector3(0f, Mathf.Max(0, b.transform.position.y), 0f);
            rubble.transform.position = position;
            inst.Place(rubble);
        });
    }

    /// <summary>
    /// Removes the building with no refund and no message.
    /// </summary>
    public void VanishBuilding(Building b)
    {
        inst.Unplace(b);
        
    }

    public Cell Place(Building PendingObj)
    {
        return PlaceInternal(PendingObj, false);
    }

    public Cell PlaceFromLoad(Building PendingObj)
    {
        return PlaceInternal(PendingObj, false, true);
    }
    
    /// <summary>
    /// Single path for placing (undo false) and removing (undo true). Coverage counters and
    /// BuildingCount change by the undo sign, so a place followed by an undo of the same building
    /// restores them. The anchor cell comes from rounding the transform position. fromLoad skips
    /// the Player building list, the broadcasts, the camera shake and the sound.
    /// </summary>
    Cell PlaceInternal(Building PendingObj, bool undo, bool fromLoad = false)
    {
        if (undo == false)
        {
            timeLastPlaced = Time.time;
        }

        Vector3 pos = SnapToGrid2DR(PendingObj.transform.position);
        int sx = (int)pos.x;
        int sz = (int)pos.z;

        // The very first placement pulls homeless villagers to the anchor cell.
        if (inst.BuildingCount == 0)
        {
            Player.inst.TeleportHomelessToCell(World.inst.GetCellData(new Vector3(sx, 0, sz)));
        }
        // Mark each cell bound for the building object as occupied
        int hash = PendingObj.uniqueNameHash;

        BuildingCount += undo ? -1 : 1;

        if (!fromLoad)
        {
            if (undo)
                Player.inst.RemoveBuilding(PendingObj);
            else
                Player.inst.AddBuilding(PendingObj);
        }

        PendingObj.ForEachTileInBounds(delegate (int x, int z, Cell cell) {
            // Placing a keep deletes the trees on its tiles.
            if (PendingObj.UniqueName == "keep" && !undo)
            {
                TreeSystem.inst.DeleteTreesAt(cell);
            }

            if (undo)
            {
                cell.SubStructure.Remove(PendingObj);
                cell.OccupyingStructure.Remove(PendingObj);
            }
            else
            {
                if (PendingObj.SubStructure)
                {
                    cell.SubStructure.Add(PendingObj);
                }
                else if (PendingObj.UniqueName == "road" && cell.BottomStructureIs<Gate>())
                {
                    cell.OccupyingStructure.Insert(0, PendingObj);
                }
                else
                {
                    cell.OccupyingStructure.Add(PendingObj);
                }
            }
        });
        if (PendingObj.GetComponent<Road>())
        {
            // With RoadBuildRadius 2, cells within squared distance 4 gain RoadCoverage unless
            // they are water. Cells at squared distance 1 or less, the road and its four sides,
            // gain both counters even on water. For a road at (5,5): (5,7) and (6,6) gain
            // RoadCoverage only, while (6,5) gains both.
            ForEachTileInRadius(sx, sz, RoadBuildRadius, delegate (int x, int z, Cell cell) {
                int maxDist = 1 * 1;
                int dist = (x - sx) * (x - sx) + (z - sz) * (z - sz);
                if (dist <= maxDist || cell.Type != ResourceType.Water)
                    cell.RoadCoverage += undo ? -1 : 1;
                if (dist <= 1)
                    cell.RoadConnectCoverage += undo ? -1 : 1;
            });
        }
        if (hash == pierHash)
        {
            // A pier covers itself and its four sides with both counters, whether water or not.
            ForEachTileInRadius(sx, sz, PierBuildRadius, delegate (int x, int z, Cell cell) {
                cell.RoadCoverage += undo ? -1 : 1;
                cell.RoadConnectCoverage += undo ? -1 : 1;
            });
        }

        if (PendingObj.UniqueName == "windmill")
        {
            // A windmill covers its eight surrounding cells, not its own.
            GetNeighborCellsExtended(PendingObj.GetCell(), ref scratchNeighbors);
            for (int i = 0; i < scratchNeighbors.Length; i++)
            {
                if (scratchNeighbors[i] == null)
                    continue;
                scratchNeighbors[i].RoadCoverage += undo ? -1 : 1;
                scratchNeighbors[i].RoadConnectCoverage += undo ? -1 : 1;
            }
        }

        if (hash == townsquareHash)
        {
            // Covers a ring one cell beyond the low sides, with the corner cells skipped: x runs
            // from sx - 1 to sx + rounded bounds.x. For bounds 3 at sx = 5 that is 4 to 8. The
            // keep block below does the same for RoadConnectCoverage only.
            Vector3 bounds = PendingObj.GetBounds();
            int estartX = Mathf.Max(sx - 1, 0);
            int estartZ = Mathf.Max(sz - 1, 0);
            int eendX = Mathf.Min(sx + Mathf.RoundToInt(bounds.x) + 1, GridWidth - 1);
            int eendZ = Mathf.Min(sz + Mathf.RoundToInt(bounds.z) + 1, GridHeight - 1);
            for (int x = estartX; x < eendX; x++)
            {
                for (int z = estartZ; z < eendZ; z++)
                {
                    if (x == estartX && (z == estartZ || z == eendZ - 1))
                        continue;
                    if (x == eendX - 1 && (z == estartZ || z == eendZ - 1))
                        continue;

                    Cell cell = GetCellData(x, z);
                    cell.RoadConnectCoverage += undo ? -1 : 1;
                    cell.RoadCoverage += undo ? -1 : 1;
                }
            }
        }

        if (PendingObj.UniqueName == "keep")
        {
            Vector3 bounds = PendingObj.GetBounds();
            int estartX = Mathf.Max(sx - 1, 0);
            int estartZ = Mathf.Max(sz - 1, 0);
            int eendX = Mathf.Min(sx + Mathf.RoundToInt(bounds.x) + 1, GridWidth - 1);
            int eendZ = Mathf.Min(sz + Mathf.RoundToInt(bounds.z) + 1, GridHeight - 1);
            for (int x = estartX; x < eendX; x++)
            {
                for (int z = estartZ; z < eendZ; z++)
                {
                    if (x == estartX && (z == estartZ || z == eendZ - 1))
                        continue;
                    if (x == eendX - 1 && (z == estartZ || z == eendZ - 1))
                        continue;

                    Cell cell = GetCellData(x, z);
                    cell.RoadConnectCoverage += undo ? -1 : 1;
                }
            }
        }

        // If the anchor isn't marked yet, a stack-based fill marks it and every non-water cell
        // reachable by cardinal steps as buildingAccess. Water stops the fill. Marks are only ever
        // set, on undo as well.
        if (!GetCellData(sx, sz).buildingAccess)
        {
            List<Cell> floodFillQueue = new List<Cell>();
            floodFillQueue.Add(GetCellData(sx, sz));
            while (floodFillQueue.Count > 0)
            {
                var curr = floodFillQueue[floodFillQueue.Count - 1];
                floodFillQueue.RemoveAt(floodFillQueue.Count - 1);

                curr.buildingAccess = true;

                Cell temp = GetCellData(curr.x, curr.z + 1);
                if (temp != null && !temp.buildingAccess && temp.Type != ResourceType.Water)
                {
                    floodFillQueue.Add(temp);
                }
                temp = GetCellData(curr.x, curr.z - 1);
                if (temp != null && !temp.buildingAccess && temp.Type != ResourceType.Water)
                {
                    floodFillQueue.Add(temp);
                }
                temp = GetCellData(curr.x + 1, curr.z);
                if (temp != null && !temp.buildingAccess && temp.Type != ResourceType.Water)
                {
                    floodFillQueue.Add(temp);
                }
                temp = GetCellData(curr.x - 1, curr.z);
                if (temp != null && !temp.buildingAccess && temp.Type != ResourceType.Water)
                {
                    floodFillQueue.Add(temp);
                }
            }
        }

        if (undo == false)
        {
            PendingObj.transform.parent = Player.inst.buildingContainer.transform;
            PendingObj.OnPlacement();
            if (!fromLoad)
            {
                // Call on_any_building_added on every building placed
                Player.inst.buildingContainer.BroadcastMessage("OnAnyBuildingAdded", PendingObj, SendMessageOptions.DontRequireReceiver);

                // Shake strength grows with the square of footprint width: size.x 1 gives the
                // floor of 2, and size.x 3 gives 6.75.
                Cam.inst.Shake(new Vector3(0, -1 * Mathf.Max(2, PendingObj.size.x * PendingObj.size.x * 0.75f), 0));

                if (PendingObj.placementSounds.Length > 0)
                {
                    int idx = UnityEngine.Random.Range(0, PendingObj.placementSounds.Length);
                    string bank = PendingObj.placementSounds[idx];
                    SfxSystem.inst.PlayFromBank(bank, PendingObj.Center());
                }
                else
                {
                    SfxSystem.inst.PlayFromBank("defaultplacement", PendingObj.Center());
                }
            }
        }
        else
        {
            if (!fromLoad)
            {
                Player.inst.buildingContainer.BroadcastMessage("OnAnyBuildingRemoved", PendingObj, SendMessageOptions.DontRequireReceiver);
            }
        }

        // Returns the anchor cell looked up by position; null if the rounded position is off the
        // grid.
        return GetCellData(new Vector3(sx, 0, sz));
    }

    /// <summary>
    /// Drops a stone stack at the cell's corner and a wood stack a quarter unit along x, each only
    /// when its collected amount is positive.
    /// </summary>
    public void ReclaimResources(Cell cell, ResourceAmount collected, ResourceAmount uncollected)
    {
        if (collected.Get(FreeResourceType.Stone) > 0)
        {
            var stack = FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Stone, collected.Get(FreeResourceType.Stone));
            stack.transform.position = cell.Position;
        }
        if (collected.Get(FreeResourceType.Tree) > 0)
        {
            var stack = FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Tree, collected.Get(FreeResourceType.Tree));
            stack.transform.position = cell.Position + new Vector3(.25f, 0, 0);
        }
    }


    public delegate void EvaluateCell(int x, int z, Cell cell);

    /// <summary>
    /// Calls Func on every grid cell whose index distance from (sx, sz) is at most radius, clamped
    /// to the grid. Away from the edges, radius 2 covers 13 cells.
    /// </summary>
    public void ForEachTileInRadius(int sx, int sz, int radius, EvaluateCell Func)
    {
        int maxDist = radius * radius;
        int startX = Mathf.Max(sx - radius, 0);
        int startZ = Mathf.Max(sz - radius, 0);
        int endX = Mathf.Min(sx + radius, GridWidth - 1);
        int endZ = Mathf.Min(sz + radius, GridHeight - 1);
        for (int x = startX; x <= endX; x++)
        {
            for (int z = startZ; z <= endZ; z++)
            {
                var cellData = GetCellData(x, z);
                if (cellData != null)
                {
                    int dist = (x - sx) * (x - sx) + (z - sz) * (z - sz);
                    if (dist <= maxDist)
                    {
                        Func(x, z, cellData);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears a rock cell: destroys its models, rebuilds the combined mesh of its type without
    /// them, then sets Type to None. Only one recombine runs because Type changes last. Cells
    /// without rock are left alone.
    /// </summary>
    public void RemoveStone(Cell cell)
    {
        if (cell.Type == ResourceType.Stone || cell.Type == ResourceType.UnusableStone || cell.Type == ResourceType.IronDeposit)
        {
            for (var i = 0; i < cell.Models.Count; i++)
            {
                Destroy(cell.Models[i]);
            }
            cell.Models.Clear();
            if (cell.Type == ResourceType.Stone)
            {
                RecombineLightStone();
            }
            if (cell.Type == ResourceType.UnusableStone)
            {
                RecombineUnusableStone();
            }
            if (cell.Type == ResourceType.IronDeposit)
            {
                RecombineIronStone();
            }
            cell.Type = ResourceType.None;
        }
    }

    /// <summary>
    /// True when any of the cell's four corners lies within radius of s on the xz plane. For
    /// example, cell (3,3) and s = (5, y, 5) with radius 2 touch through corner (4,4) at squared
    /// distance 2.
    /// </summary>
    public bool TileTouchingRadius(Cell cell, Vector3 s, float radius)
    {
        float sqrRadius = radius * radius;
        for (int i = 0, count = cellBoundOffsets.Length; i < count; i++)
        {
            Vector3 offset = cellBoundOffsets[i];
            Vector3 cellPos = cell.Position + offset;
            float dist = (cellPos.x - s.x) * (cellPos.x - s.x) + (cellPos.z - s.z) * (cellPos.z - s.z);
            if (dist <= sqrRadius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tests every cell of the footprint using the unchecked lookup, so the footprint must lie on
    /// the grid.
    /// </summary>
    public bool IsBuildingTouchingRadius(Building b, Vector3 s, float radius)
    {
        bool hit = false;
        int startX, startZ, endX, endZ;
        b.GetBoundingFootprint(out startX, out startZ, out endX, out endZ);
        for (int z = startZ; z <= endZ; z++)
        {
            for (int x = startX; x <= endX; x++)
            {
                var cell = inst.GetCellDataUnsafe(x, z);

                hit |= TileTouchingRadius(cell, s, radius);
            }
        }
        return hit;
    }

    /// <summary>
    /// Scans the floored and ceiled box around the circle, clamped to the grid, and calls Func on
    /// each cell with a corner inside. Clamping keeps GetCellData from returning null here.
    /// </summary>
    public void ForEachTileTouchingRadius(Vector3 s, float radius, EvaluateCell Func)
    {
        int startX = (int)Mathf.Max(Mathf.Floor(s.x - radius), 0);
        int startZ = (int)Mathf.Max(Mathf.Floor(s.z - radius), 0);
        int endX = (int)Mathf.Min(Mathf.Ceil(s.x + radius), GridWidth - 1);
        int endZ = (int)Mathf.Min(Mathf.Ceil(s.z + radius), GridHeight - 1);
        for (int x = startX; x <= endX; x++)
        {
            for (int z = startZ; z <= endZ; z++)
            {
                var cellData = GetCellData(x, z);

                if (TileTouchingRadius(cellData, s, radius))
                {
                    Func(x, z, cellData);
                }
            }
        }
    }

    /// <summary>
    /// Inclusive rectangle, clamped to the grid.
    /// </summary>
    public void ForEachTile(int sx, int sz, int ex, int ez, EvaluateCell Func)
    {
        int startX = Mathf.Max(sx, 0);
        int startZ = Mathf.Max(sz, 0);
        int endX = Mathf.Min(ex, GridWidth - 1);
        int endZ = Mathf.Min(ez, GridHeight - 1);
        for (int x = startX; x <= endX; x++)
        {
            for (int z = startZ; z <= endZ; z++)
            {
                var cell = GetCellData(x, z);
                Func(x, z, cell);
            }
        }
    }

    /// <summary>
    /// Starts a fire on the currently selected cell.
    /// </summary>
    public void DebugStartFire()
    {
        Assets.Code.FireManager.inst.StartFireAt(GameUI.inst.GetCellSelected());
    }

    #endregion

    /// <summary>
    /// Saves the grid size and one record per cell in cellData order, and rebuilds a world from
    /// them.
    /// </summary>
    [System.Serializable]
    public class WorldSaveData : SaveClass<World, WorldSaveData>
    {
        public int gridWidth;
        public int gridHeight;
        public Cell.CellSaveData[] cellSaveData;

        public override World.WorldSaveData Pack(World w)
        {
            gridWidth = w.GridWidth;
            gridHeight = w.GridHeight;
            cellSaveData = new Cell.CellSaveData[gridWidth * gridHeight];
            for (int i = 0; i < w.cellData.Length; i++)
            {
                cellSaveData[i] = new Cell.CellSaveData(w.cellData[i]);
            }
            return this;
        }

        /// <summary>
        /// Calls Setup with the saved size, which resets every dependent system, then replays each
        /// cell: water, rock type, one PlaceTree per saved tree amount, and fertility, followed by
        /// the post-generation snapshot. Terrain noise, the water texture, waves and stone batching
        /// follow once all cells are in. Records must follow the row-major order, where i % width
        /// is x and i / width is z.
        /// </summary>
        public override World Unpack(World w)
        {
            w.Setup(gridWidth, gridHeight);
            for (int i = 0; i < w.cellData.Length; i++)
            {
                var cell = w.cellData[i];
                int x = i % w.GridWidth;
                int z = i / w.GridWidth;
                if (cellSaveData[i].type == ResourceType.Water)
                {
                    TerrainGen.inst.SetWaterTile(x, z);
                }
                if (cellSaveData[i].type == ResourceType.Stone || cellSaveData[i].type == ResourceType.UnusableStone || cellSaveData[i].type == ResourceType.IronDeposit)
                {
                    cell.Type = cellSaveData[i].type;
                    // SetupStoneForCell draws here from the global random stream, not the stone
                    // stream PlaceStone swaps in, so rock models are generated anew rather than
                    // restored.
                    w.SetupStoneForCell(cell);
                }

                for (var j = 0; j < cellSaveData[i].amount; j++)
                {
                    TreeSystem.inst.PlaceTree(cell);
                }

                TerrainGen.inst.SetFertileTile(x, z, cellSaveData[i].fertile);
                cell.StorePostGenerationType();
            }

            TerrainGen.inst.AddNoise();
            TerrainGen.inst.FinalizeChanges();

            Assets.Code.Water.inst.UpdateWaterTexture();
            WavePlacer.inst.PlaceWaves();

            w.CombineStone();
            w.regenRimCells = true;
            return w;
        }
    }

    /// <summary>
    /// While playing, or while the pause menu is open in main menu mode, the quit is cancelled and
    /// the game returns to the main menu instead.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (GameState.inst.CurrMode == GameState.inst.playingMode ||
            (GameState.inst.CurrMode == GameState.inst.mainMenuMode && GameState.inst.mainMenuMode.pauseMenuUI.activeInHierarchy))
        {
            Application.CancelQuit();
            GameState.inst.SetNewMode(GameState.inst.mainMenuMode);
            GameState.inst.mainMenuMode.OnExitFromGame();
        }
    }
}
