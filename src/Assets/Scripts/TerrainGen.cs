/*
 * Builds and edits a chunked terrain mesh for the world grid, and forwards shader state such as
 * snow, overlay and territory fades, the cursor and highlight pulses to every chunk. GenerateLand
 * must run first: it sizes the territory and overlay textures, records xSize and zSize, and tiles
 * the grid with chunk objects. Heights live on a vertex lattice of (2*xSize+1) by (2*zSize+1)
 * points, where tile (x,z) has its center at (2x+1, 2z+1). SetVert and GetVertY map lattice points
 * to chunks; CreateWater, AddShape, AddNoise and the tile setters all work through them. Update
 * finalizes chunks with dirty vertices once per frame, and ChunkException from chunk edits is
 * enriched and logged by the public generation entry points.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public class TerrainGen : MonoBehaviour
{
    /// <summary>
    /// Parameter set for one water-generation style; GenerateWater picks one entry of settings at
    /// random per run.
    /// </summary>
    [Serializable]
    public class WaterGenSettings
    {
        /// <summary>
        /// Scales how many noise periods span the grid; higher gives smaller, more numerous lakes.
        /// </summary>
        public float waterFreq = 5f;
        /// <summary>
        /// Tiles whose noise sample falls below this become water candidates.
        /// </summary>
        public float waterThreshold = 0.3f;
        /// <summary>
        /// Number of erosion passes in which land tiles strip water from their neighbors, shrinking
        /// lakes by roughly one tile per pass.
        /// </summary>
        public int borderGrowth = 3;
    }

    /// <summary>
    /// Singleton reference assigned in Awake; other code reaches the terrain through it.
    /// </summary>
    public static TerrainGen inst;
    public GameObject chunkPrefab;
    public List<TerrainChunk> terrainChunks;
    public int chunkSize;

    /// <summary>
    /// Territory textures are double-buffered: UpdateTerritoryTexture writes into
    /// newTerritoryTexture, then swaps the two so chunks can blend from the previous mask to the
    /// current one.
    /// </summary>
    private Texture2D oldTerritoryTexture;
    private Texture2D newTerritoryTexture;
    private Texture2D overlayTexture;

    public float perlinExperiment;
    private int xSize;
    private int zSize;
    private int vertWidth;
    private int vertHeight;
    public bool snowOn = false;
    public float snowFade = 0f;

    /// <summary>
    /// Highlight strength animated by PulseTerritory and pushed to chunks on each tween tick.
    /// </summary>
    private float pulse;
    /// <summary>
    /// Territory visibility from 0 to 1, animated by ShowTerritory.
    /// </summary>
    private float territoryFade;
    /// <summary>
    /// Mode used by the previous UpdateTerritoryTexture call; a change of mode makes the next blend
    /// start at 0 instead of 1.
    /// </summary>
    private bool lastTerritoryTypeRoads;
    
    public Color tileColor = new Color(142 / 255f, 203 / 255f, 45 / 255f); // raw
    public Color fertileColor = new Color(92 / 255f, 176 / 255f, 34 / 255f); // fertile Wood bright green
    public Color barrenColor = new Color(92 / 255f, 176 / 255f, 34 / 255f); // barren
    public Color shoreColor = new Color(210 / 255f, 180 / 255f, 140 / 255f); // shore
    public Color snowColor = new Color(1f, 1, 225 / 255f);

    public float SnowFadeTime = 3f;
    public float OverlayFadeTime = .15f;

    public WaterGenSettings[] settings = new WaterGenSettings[2];

    /// <summary>
    /// Ocean depth in tiles on each map edge; MakeOcean computes floor(noise * (Max - Min)) + Min,
    /// so with 6 and 1 a noise value of 0.5 gives floor(2.5) + 1 = 3 tiles.
    /// </summary>
    public int MaxOceanThickness = 6;
    public int MinOceanThickness = 1;

    public float noiseIntensity = 0.01f;

    /// <summary>
    /// Overlay pixels painted since the last clear, so ClearOverlay can reset just those instead of
    /// the whole texture.
    /// </summary>
    List<Vector2> lastColoredPixels = new List<Vector2>(100);

    private void Awake()
    {
        inst = this;
    }

    /// <summary>
    /// Stores the value and passes it to every chunk immediately; Update calls this each frame
    /// while a snow fade is in progress.
    /// </summary>
    public void SetSnowFade(float snow)
    {
        snowFade = snow;
        foreach (var chunk in terrainChunks)
        {
            chunk.SetSnowFade(snowFade);
        }
    }

    public float GetSnowFade()
    {
        return snowFade;
    }

    /// <summary>
    /// Paints pixels into the overlay texture for every tile the World reports within the radius,
    /// then uploads the texture once and hands it to all chunks.
    /// </summary>
    private void SetOverlayCircle(Vector3 s, float radius, Color col)
    {
        World.inst.ForEachTileTouchingRadius(s, radius, (x, z, c) => { SetOverlayPixelColor(x, z, col); });
        UpdateOverlayTextures();
    }

    public void RedrawOverlayCircle(Vector3 s, float radius, Color col)
    {
        // Clears the previous circle without uploading, so the erase and the new circle reach the
        // GPU in a single Apply.
        ClearOverlay(false);
        SetOverlayCircle(s, radius, col);
        // Sets the overlay fully visible at once rather than tweening it.
        FadeOverlay(1f);
    }

    public void ClearOverlay(bool updateToo = true)
    {
        // The overlay texture exists only after GenerateLand, so calls made before then do
        // nothing.
        if (overlayTexture == null)
            return;
        foreach (Vector2 pixel in lastColoredPixels)
        {
            overlayTexture.SetPixel((int)pixel.x, (int)pixel.y, Color.clear);
        }
        lastColoredPixels.Clear();
        if(updateToo)
            UpdateOverlayTextures();
    }

    /// <summary>
    /// Only sets the target; Update moves snowFade toward it over SnowFadeTime seconds.
    /// </summary>
    public void FadeOutSnow()
    {
        snowOn = false;
    }

    public void FadeInSnow()
    {
        snowOn = true;
    }

    public void FadeOutOverlay()
    {
        FadeOverlayOverTime(0f, OverlayFadeTime);
    }

    public void FadeInOverlay()
    {
        FadeOverlayOverTime(1f, OverlayFadeTime);
    }

    /// <summary>
    /// Each chunk runs its own fade toward endFade over the duration; FadeOverlay below sets the
    /// value instantly.
    /// </summary>
    public void FadeOverlayOverTime(float endFade, float duration)
    {
        foreach (var item in terrainChunks)
        {
            item.SetOverlayFadeOverTime(endFade, duration);
        }
    }

    public void FadeOverlay(float endFade)
    {
        foreach (var item in terrainChunks)
        {
            item.SetOverlayFade(endFade);
        }
    }

    void Update()
    {
        // Chunks mark dirtyVerts after height edits; finalizing here batches many SetVert calls in
        // one frame into a single finalize per chunk.
        foreach (var chunk in terrainChunks)
        {
            if (chunk.dirtyVerts)
            {
                chunk.FinalizeChanges();
                chunk.dirtyVerts = false;
            }
        }
        // Runs only while snowFade still has to move toward the on or off target, so an idle
        // terrain does not touch the chunks every frame.
        if (snowOn && snowFade < 1f || !snowOn && snowFade > 0f)
        {
            // Moves at 1/SnowFadeTime per second of scaled time: with SnowFadeTime 3 a full fade
            // takes 3 seconds, and the clamp stops it exactly at 0 or 1.
            snowFade = Mathf.Clamp01(snowFade + Time.deltaTime * (snowOn ? 1 : -1) / SnowFadeTime);
            SetSnowFade(snowFade);
        }
    }

    /// <summary>
    /// Plays a double flash: up to 0.15, down to 0.05, repeated twice, then back to 0, five
    /// 0.1-second steps or 0.5 seconds in all.
    /// </summary>
    public void PulseTerritory()
    {
        pulse = 0f;
        var s = DOTween.Sequence();
        for (var i = 0; i < 2; i++)
        {
            s.Append(DOTween.To(() => pulse, (p) => pulse = p, 0.15f, 0.1f));
            s.Append(DOTween.To(() => pulse, (p) => pulse = p, 0.05f, 0.1f));
        }
        s.Append(DOTween.To(() => pulse, (p) => pulse = p, 0f, 0.1f));
        // Runs the sequence on unscaled time, so the pulse still plays when the game's timescale
        // is zero.
        s.SetUpdate(true);
        s.OnUpdate(() =>
        {
            foreach (var chunk in terrainChunks)
            {
                chunk.UpdateHighlight(pulse);
            }
        });
    }

    /// <summary>
    /// Tweens territoryFade to 1 or 0 over 0.5 seconds of unscaled time and pushes each
    /// intermediate value to every chunk.
    /// </summary>
    public void ShowTerritory(bool show)
    {
        DOTween.To(() => territoryFade, (p) => territoryFade = p, show ? 1f : 0f, 0.5f).SetUpdate(UpdateType.Normal, true).OnUpdate(() => {
            foreach (var chunk in terrainChunks)
            {
                chunk.UpdateFade(territoryFade);
            }
        });
    }

    /// <summary>
    /// Rebuilds a per-tile mask from World cell data: white where the tile has no coverage and
    /// fully transparent where it does. With roads true the test uses RoadConnectCoverage,
    /// otherwise RoadCoverage.
    /// </summary>
    public void UpdateTerritoryTexture(bool roads)
    {
        int w = World.inst.GridWidth;
        int h = World.inst.GridHeight;
        float dt = Time.unscaledDeltaTime;
        for (int x = 0; x < w; x++)
        {
            for (int z = 0; z < h; z++)
            {
                Color pixelColor = new Color(1,1,1,1);
                // Cells are stored row-major, so tile (x,z) sits at z * GridWidth + x.
                int index = z * World.inst.GridWidth + x;
                Cell cell = World.inst.GetCellDataUnsafe(index);
                if ((roads && (cell.RoadConnectCoverage > 0)) || (!roads && (cell.RoadCoverage > 0)))
                {
                    pixelColor = new Color(0,0,0,0);
                }
                newTerritoryTexture.SetPixel(x, z, pixelColor);
            }
        }
        newTerritoryTexture.Apply();
        // The chunks get the previous mask and the new one; the third argument is 0 when the mode
        // changed since the last call and 1 when it is the same.
        SetTerritoryTextures(oldTerritoryTexture, newTerritoryTexture, lastTerritoryTypeRoads != roads ? .0f : 1f);
        lastTerritoryTypeRoads = roads;
        // Swapping makes the mask just built the old one for the next call, which then overwrites
        // the older buffer.
        var temp = oldTerritoryTexture;
        oldTerritoryTexture = newTerritoryTexture;
        newTerritoryTexture = temp;
    }
    
    public void UpdateCursorPosition(Vector4 packedCursorInfo)
    {
        foreach (var item in terrainChunks)
        {
            item.UpdateCursorPosition(packedCursorInfo);
        }
    }

    public void UpdateCursorColor(Color color)
    {
        foreach (var item in terrainChunks)
        {
            item.UpdateCursorColor(color);
        }
    }

    /// <summary>
    /// Packs the terrain origin (x and z) and the grid size in tiles into one Vector4 that every
    /// chunk receives.
    /// </summary>
    public void UpdateDimensions()
    {
        Vector4 dims = new Vector4(transform.position.x, transform.position.z, World.inst.GridWidth, World.inst.GridHeight);
        foreach (var chunk in terrainChunks)
        {
            chunk.UpdateDimensions(dims);
        }
    }

    /// <summary>
    /// Sets up a fresh terrain of xSize by zSize tiles: reuses or creates the three textures,
    /// resets them, destroys the current chunks and builds a new set. It has to run before any
    /// vertex or tile method, because those depend on xSize, zSize and terrainChunks.
    /// </summary>
    public void GenerateLand(int xSize, int zSize)
    {
        if (oldTerritoryTexture == null)
        {
            oldTerritoryTexture = new Texture2D(xSize, zSize, TextureFormat.ARGB32, false);
            // Point filtering keeps each grid cell a sharp single texel instead of blending with
            // its neighbors.
            oldTerritoryTexture.filterMode = FilterMode.Point;
            newTerritoryTexture = new Texture2D(xSize, zSize, TextureFormat.ARGB32, false);
            newTerritoryTexture.filterMode = FilterMode.Point;
            overlayTexture = new Texture2D(xSize, zSize, TextureFormat.ARGB32, false);
            overlayTexture.filterMode = FilterMode.Point;
        } else
        {
            oldTerritoryTexture.Resize(xSize, zSize);
            newTerritoryTexture.Resize(xSize, zSize);
            overlayTexture.Resize(xSize, zSize);
        }

        // Walks pixels in row-major order: i % xSize is the column and i / xSize the row.
        for (int i = 0; i < xSize * zSize; i++)
        {
            oldTerritoryTexture.SetPixel(i % xSize, i / xSize, Color.white);
            newTerritoryTexture.SetPixel(i % xSize, i / xSize, Color.white);
            overlayTexture.SetPixel(i % xSize, i / xSize, Color.clear);
        }
        oldTerritoryTexture.Apply();
        newTerritoryTexture.Apply();
        overlayTexture.Apply();

        foreach (var chunk in terrainChunks)
        {
            // Unity's overloaded bool check skips entries whose objects were already destroyed.
            if (chunk)
                Destroy(chunk.gameObject);
        }
        terrainChunks.Clear();
        this.xSize = xSize;
        this.zSize = zSize;
       
        // Creates chunks row by row (z outer, x inner). GlobalSpaceToChunkLocal depends on this
        // order to compute list indices.
        for (var z = 0; z < zSize; z += chunkSize)
        {
            for (var x = 0; x < xSize; x += chunkSize)
            {
                var chunk = Instantiate(chunkPrefab).GetComponent<TerrainChunk>();
                chunk.transform.SetParent(transform, false);
                chunk.name = "Chunk[" + (x / chunkSize) + "-" + (z / chunkSize) + "]";
                chunk.SetColors(tileColor, fertileColor, shoreColor, snowColor);
                // Edge chunks get whatever is left over: with xSize 40 and chunkSize 16 the column
                // widths are 16, 16 and 8.
                chunk.Generate(Mathf.Min(chunkSize, xSize - x), Mathf.Min(chunkSize, zSize - z));

                // NOTE: It is necessary to do this after the chunk is generated because the mesh renderers were not always being generated correctly otherwise
                chunk.transform.position = new Vector3((x), 0, z);
                terrainChunks.Add(chunk);
            }
        }
        
        UpdateTextures();
        UpdateDimensions();
        // Gives the chunks both territory textures, both still plain white, with 0.1 as the third
        // argument.
        SetTerritoryTextures(oldTerritoryTexture, newTerritoryTexture, 0.1f);
    }

    /// <summary>
    /// Size in tiles as recorded by the last GenerateLand.
    /// </summary>
    public Vector2 GridDimensions()
    {
        return new Vector2(xSize, zSize);
    }

    /// <summary>
    /// Entry point for water generation; a ChunkException stops the remaining steps and is logged,
    /// not passed on to the caller.
    /// </summary>
    public void CreateWater()
    {
        try
        {
            GenerateWater();
        }
        catch (ChunkException ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// Finds every chunk containing a lattice point. Chunk positions are in tile units, so they are
    /// doubled to convert to lattice space. The upper bound is inclusive, so a point on a shared
    /// border matches every chunk that touches it. Example with chunkSize 16: lattice x = 32 is
    /// local 32 in the chunk at x 0 and local 0 in the chunk at x 16. The index field is set to -1
    /// because callers use only the chunk and local coordinates.
    /// </summary>
    IEnumerable<TerrainChunkSelection> GetChunksAffectedAt(int meshVertX, int meshVertZ)
    {
        var selections = new List<TerrainChunkSelection>();
        foreach (var chunk in terrainChunks)
        {
            var chunkTransform = chunk.transform;
            int chunkOriginGlobalSpaceX = (int)Mathf.Round(chunkTransform.position.x) * 2;
            int chunkOriginGlobalSpaceZ = (int)Mathf.Round(chunkTransform.position.z) * 2;

            int localX = meshVertX - chunkOriginGlobalSpaceX;
            int localZ = meshVertZ - chunkOriginGlobalSpaceZ;
            if (localX >= 0 && localX <= chunk.SizeX * 2 && localZ >= 0 && localZ <= chunk.SizeZ * 2)
            {
                selections.Add(new TerrainChunkSelection(-1, chunk, localX, localZ));
            }
        }

        return selections;
    }

    /// <summary>
    /// Maps tile coordinates, not lattice ones, to a chunk and the tile's offset inside it.
    /// Example: xSize 40 and chunkSize 16 give ceil(40/16) = 3 columns, so tile (35,20) is column
    /// 2, row 1, chunk index 5, local (3,4). Off-grid tiles return a null chunk.
    /// </summary>
    TerrainChunkSelection GlobalSpaceToChunkLocal(int globalX, int globalZ)
    {
        // NOTE: If the meshes are assumed to be contiguous in the grid, then
        // this is really easy to find as chunks are just tiled throughought the grid
        int column = globalX / chunkSize;
        int row = globalZ / chunkSize;
        int chunkIndex = column + row * Mathf.CeilToInt((float)xSize / chunkSize);

        var outOfBounds = globalX < 0 || globalX >= this.xSize || globalZ < 0 || globalZ >= this.zSize;
        if (outOfBounds)
        {
            return new TerrainChunkSelection(chunkIndex, null, 0, 0);
        }

        var localChunkX = globalX % chunkSize;
        var localChunkZ = globalZ % chunkSize;
        return new TerrainChunkSelection(chunkIndex, terrainChunks[chunkIndex], localChunkX, localChunkZ);
    }

    /// <summary>
    /// Tile coordinates must lie on the grid; off the grid the selection carries no chunk to paint.
    /// </summary>
    public void SetTerrainPixelColor(int x, int z, Color col)
    {
        var chunkSelection = GlobalSpaceToChunkLocal(x, z);
        chunkSelection.SelectedChunk.SetChunkPixelColor(chunkSelection.LocalX, chunkSelection.LocalZ, col);
    }

    /// <summary>
    /// Changes the CPU copy only; nothing shows until UpdateOverlayTextures applies it.
    /// </summary>
    public void SetOverlayPixelColor(int x, int z, Color col)
    {
        overlayTexture.SetPixel(x, z, col);
        lastColoredPixels.Add(new Vector2(x, z));
    }

    public void SetTerritoryTextures(Texture2D oldTex, Texture newTex, float blendTime)
    {
        foreach (var chunk in terrainChunks)
        {
            chunk.SetTerritoryTextures(oldTex, newTex, blendTime);
        }
    }

    public void UpdateTextures()
    {
        foreach(var chunk in terrainChunks)
        {
            chunk.ApplyMainTexture();
        }
    }

    public void UpdateOverlayTextures()
    {
        // Uploads pending SetPixel changes once, before each chunk gets the texture.
        overlayTexture.Apply();
        foreach(var chunk in terrainChunks)
        {
            chunk.ApplyOverlayTexture(overlayTexture);
        }
    }

    public void FinalizeChanges()
    {
        foreach(var chunk in terrainChunks)
        {
            chunk.FinalizeChanges();
        }
    }

    /// <summary>
    /// Adds large-scale Perlin relief to every lattice point above -0.5, which leaves lowered water
    /// vertices at -1 unchanged. The sample coordinates cover 0 to 10 across the map, so about ten
    /// noise periods span each axis, and perlinExperiment scales the height.
    /// </summary>
    public void AddShape()
    {
        try
        {
            int w = xSize * 2 + 1;
            int h = zSize * 2 + 1;
            for (var x = 0; x < w; x++)
            {
                for (var z = 0; z < h; z++)
                {
                    float y = GetVertY(x, z);
                    if (y > -.5)
                    {
                        SetVert(x, z, y + Mathf.PerlinNoise((float)x / w * 10f, (float)z / h * 10f) * perlinExperiment);
                    }
                }
            }
        }
        catch (ChunkException ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// Adds uniform random jitter of up to ±noiseIntensity to every lattice point, water vertices
    /// included.
    /// </summary>
    public void AddNoise()
    {
        try
        {
            int w = xSize * 2 + 1;
            int h = zSize * 2 + 1;
            for (var x = 0; x < w; x++)
            {
                for (var z = 0; z < h; z++)
                {
                    SetVert(x, z, GetVertY(x,z) + UnityEngine.Random.Range(-noiseIntensity, noiseIntensity));
                }
            }
        }
        catch (ChunkException ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// Makes water in stages: ocean strips on all four edges are written straight to the terrain,
    /// Perlin noise marks lake candidates in a bool grid, random ponds grow around existing water,
    /// land erodes lake edges for borderGrowth passes, and the tiles still marked become water.
    /// </summary>
    void GenerateWater()
    {
        int waterGenSetting = UnityEngine.Random.Range(0, settings.Length);
        float waterFreq = settings[waterGenSetting].waterFreq;
        float waterThreshold = settings[waterGenSetting].waterThreshold;
        int borderGrowth = settings[waterGenSetting].borderGrowth;

        // create oceans with some random scalings;
        MakeOcean(Direction.North);
        MakeOcean(Direction.South);
        MakeOcean(Direction.East);
        MakeOcean(Direction.West);

        bool[] waterTiles = new bool[World.inst.GridWidth * World.inst.GridHeight];
        // Set water based on noise.
        var freq = waterFreq + UnityEngine.Random.Range(-.1f, .1f);
        var randomness = World.inst.GridWidth + UnityEngine.Random.Range(0, 100000);
        for (int x = 0; x < World.inst.GridWidth; x++)
        {
            for (int z = 0; z < World.inst.GridHeight; z++)
            {
                float n = Mathf.PerlinNoise(
                    randomness + (float)x / World.inst.GridWidth * freq,
                    randomness + (float)z / World.inst.GridHeight * freq);
                // Set water if under the threshold
                if (n < waterThreshold)
                {
                    waterTiles[z * World.inst.GridWidth + x] = true;
                }
            }
        }

        // Small chance to grow ponds around water!
        bool[] newWater = new bool[World.inst.GridWidth * World.inst.GridHeight];
        waterTiles.CopyTo(newWater, 0);
        for (int x = 0; x < World.inst.GridWidth; x++)
        {
            for (int z = 0; z < World.inst.GridHeight; z++)
            {
                // Random.Range with integers excludes the maximum, so the values are 0..99 and the
                // test below passes for 76..99, a 24% chance per water tile.
                var randomChance = UnityEngine.Random.Range(0, 100);
                // Ocean tiles count through their World cell type even though they are not in
                // waterTiles, so coasts can sprout ponds too.
                if ((waterTiles[z * World.inst.GridWidth + x] || World.inst.GetCellData(x,z).Type == ResourceType.Water)
                    && randomChance > 75)
                {
                    // Radius 2, 3 or 4; the disc test keeps points with dx² + dz² ≤ radius², so
                    // radius 2 covers 13 tiles, clamped at the grid edge.
                    int pondSize = UnityEngine.Random.Range(2, 5);
                    int minX = Mathf.Max(x - pondSize, 0);
                    int minZ = Mathf.Max(z - pondSize, 0);
                    int maxX = Mathf.Min(x + pondSize, World.inst.GridWidth - 1);
                    int maxZ = Mathf.Min(z + pondSize, World.inst.GridHeight - 1);
                    for (int nx = minX; nx <= maxX; nx++)
                    {
                        for (int nz = minZ; nz <= maxZ; nz++)
                        {
                            int rad = (nx - x) * (nx - x) + (nz - z) * (nz - z);
                            if (rad <= pondSize * pondSize)
                            {
                                newWater[nz * World.inst.GridWidth + nx] = true;
                            }
                        }
                    }
                }
            }
        }

        waterTiles = newWater;

        // For each border growth pass...
        for (int pass = 0; pass < borderGrowth; pass++)
        {
            // ...clear water next to land...
            bool[] newBorderWater = new bool[World.inst.GridWidth * World.inst.GridHeight];
            waterTiles.CopyTo(newBorderWater, 0);
            // The 5-tile margin keeps every ±1 neighbor index inside the array and leaves the
            // outer strip alone. Ocean tiles are false in waterTiles, so here they count as land
            // and can erode nearby lake tiles.
            for (int x = 5; x < World.inst.GridWidth - 5; x++)
            {
                for (int z = 5; z < World.inst.GridHeight - 5; z++)
                {
                    // Only tiles not marked as water go on; each clears water from its neighbors
                    // in the copy, so erosion in one pass spreads just one step.
                    bool nonWaterTile = !waterTiles[z * World.inst.GridWidth + x];
                    if (!nonWaterTile)
                        continue;
                    // Clear water from all adjacent tiles
                    newBorderWater[(z+1) * World.inst.GridWidth + x] = false;
                    newBorderWater[(z-1) * World.inst.GridWidth + x] = false;
                    newBorderWater[z * World.inst.GridWidth + (x + 1)] = false;
                    newBorderWater[z * World.inst.GridWidth + (x - 1)] = false;

                    // Adjacent Diagonal water chance
                    if (UnityEngine.Random.value < 0.5f)
                    {
                       newBorderWater[(z + 1) * World.inst.GridWidth + (x + 1)] = false;
                    }
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        newBorderWater[(z - 1) * World.inst.GridWidth + (x + 1)] = false;
                    }
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        newBorderWater[(z + 1) * World.inst.GridWidth + (x - 1)] = false;
                    }
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        newBorderWater[(z - 1) * World.inst.GridWidth + (x - 1)] = false;
                    }
                }
            }

            // ...set those water tiles
            waterTiles = newBorderWater;
        }

        // Make all the set water tiles water.
        for (int x = 0; x < World.inst.GridWidth; x++)
        {
            for (int z = 0; z < World.inst.GridHeight; z++)
            {
                if (waterTiles[z * World.inst.GridWidth + x])
                {
                    // SetWaterTile returns early for tiles that are already water, so tiles the
                    // oceans already covered are skipped.
                    SetWaterTile(x, z);
                }
            }
        }
    }

    /// <summary>
    /// Fills one map edge with water to a depth that varies smoothly along the edge. A fresh random
    /// offset per call gives each side its own profile. By this code, South fills rows from the top
    /// z down and East fills columns from the top x down, while North and West start at index 0.
    /// </summary>
    void MakeOcean(Direction dir)
    {
        // Going to randomly layer the Perlin noise on top of each other.
        float randomness = UnityEngine.Random.value;

        if (dir == Direction.South || dir == Direction.North)
        {
            for (int x = 0; x < xSize; x++)
            {
                int oceanThickness = Mathf.FloorToInt(Mathf.PerlinNoise(randomness + (float)x / xSize, 0) * (MaxOceanThickness - MinOceanThickness)) + MinOceanThickness;

                for (int i = 0; i < oceanThickness; i++)
                {
                    SetWaterTile(x, (dir == Direction.South ? (zSize - i - 1) : i));
                }
            }
        }

        if (dir == Direction.West || dir == Direction.East)
        {
            for (int z = 0; z < zSize; z++)
            {
                int oceanThickness = Mathf.FloorToInt(Mathf.PerlinNoise(randomness + (float)z / zSize, 0) * (MaxOceanThickness - MinOceanThickness)) + MinOceanThickness;

                for (int i = 0; i < oceanThickness; i++)
                {
                    SetWaterTile((dir == Direction.East ? (xSize - i - 1) : i), z);
                }
            }
        }
    }

    /// <summary>
    /// Stores a fertility level and paints the matching tile color: 2 uses fertileColor, 1 uses
    /// tileColor, 0 uses barrenColor, and other values change only the stored level. Water cells
    /// and null cells are left as they are.
    /// </summary>
    public void SetFertileTile(int x, int z, int fertility)
    {
        var cell = World.inst.GetCellData(x, z);
        if (cell == null || cell.Type == ResourceType.Water)
            return;
        cell.fertile = fertility;
        if (fertility == 2)
        {
            SetTerrainPixelColor(x, z, fertileColor);
        }
        if (fertility == 1)
        {
            // tilecolor
            SetTerrainPixelColor(x, z, tileColor);
        }
        if (fertility == 0)
        {
            SetTerrainPixelColor(x, z, barrenColor);
        }
    }

    /// <summary>
    /// Assigns fertility in three passes over World cells. Pass one marks noise-selected regions
    /// barren and scatters fertile tiles around water and trees. Pass two swaps levels 0 and 1 at
    /// random. Pass three spreads level 0 to neighbors and forces it around stone and iron.
    /// </summary>
    public void GenerateFertileTiles()
    {
        float randomX = UnityEngine.Random.value;
        float randomZ = UnityEngine.Random.value;

        int width = World.inst.GridWidth;
        int height = World.inst.GridHeight;
        // Generate General Trees
        for (int x = 0; x < width; x++)
        {
            for (int z = 0; z < height; z++)
            {
                var cell = World.inst.GetCellDataUnsafe(x, z);
                float freq = 6.0f;
                float normalX = (float)x / width;
                float normalZ = (float)z / height;
                // Both noise fields share the same random origin; n2 samples at half frequency,
                // giving broader regions.
                float n = Mathf.PerlinNoise(randomX + normalX * freq, randomZ + (float)z/height * freq);
                float n2 = Mathf.PerlinNoise(randomX + normalX * freq / 2f, randomZ + normalZ * freq / 2f);

                // Where the coarse field is above 0.4 the fine value is zeroed, so barren patches
                // appear only where n2 ≤ 0.4 and n > 0.3.
                if (n2 > .4f)
                {
                    n = 0;
                }

                if (n > .3f)
                {
                    SetFertileTile(x, z, 0);
                    continue;
                }

                // Water seeds a 5x5 square with a 20% chance per tile, and trees a 3x3 square with
                // 10%. SetFertileTile skips water, so water tiles themselves stay unpainted.
                if (cell.Type == ResourceType.Water || cell.TreeAmount > 0)
                {
                    int amount = 20;
                    int radius = 2;
                    if (cell.TreeAmount > 0)
                    {
                        amount = 10;
                        radius = 1;
                    }

                    int minX = x - radius;
                    int minZ = z - radius;
                    int maxX = x + radius;
                    int maxZ = z + radius;
                    for (int nx = minX; nx <= maxX; nx++)
                    {
                        for (int nz = minZ; nz <= maxZ; nz++)
                        {
                            int rand = UnityEngine.Random.Range(0, 100);
                            if (rand < amount)
                            {
                                SetFertileTile(nx, nz, 2);
                            }
                        }
                    }
                }
            }
        }

        // Second pass, small chance to mutate others.
        for (int x = 0; x < width; x++)
        {
            for (int z = 0; z < height; z++)
            {
                var cell = World.inst.GetCellDataUnsafe(x, z);

                // Fertile has a chance to mutate to tile color.
                if (cell.fertile == 0)
                {
                    // Values 81..99 pass, a 19% chance of swapping 0 to 1.
                    int rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 80)
                    {
                        SetFertileTile(x, z, 1);
                    }
                }

                // Tile has a chance to mutate into fertile.
                else if (cell.fertile == 1)
                {
                    // The same 19% chance swaps 1 to 0; each cell is visited once, so a swapped
                    // cell is not swapped back in this pass.
                    int rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 80)
                    {
                        SetFertileTile(x, z, 0);
                    }
                }
            }
        }

        // Third pass, lil more fertile.
        for (int x = 0; x < width; x++)
        {
            for (int z = 0; z < height; z++)
            {
                var cell = World.inst.GetCellDataUnsafe(x, z);
                if (cell.fertile == 0)
                {
                    // Neighbors have a chance to become fertile.
                    int rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 90)
                    {
                        SetFertileTile(x + 1, z, 0);
                    }
                    rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 90)
                    {
                        SetFertileTile(x - 1, z, 0);
                    }
                    rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 90)
                    {
                        SetFertileTile(x, z + 1, 0);
                    }
                    rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 90)
                    {
                        SetFertileTile(x, z - 1, 0);
                    }
                }

                // Make sure trees, stone is destructible.
                else if (cell.Type == ResourceType.IronDeposit || cell.Type == ResourceType.UnusableStone || cell.Type == ResourceType.Stone)
                {
                    // Orthogonal neighbors of stone and iron tiles always become level 0; each
                    // diagonal does so with a 39% chance (61..99).
                    SetFertileTile(x + 1, z, 0);
                    SetFertileTile(x - 1, z, 0);
                    SetFertileTile(x, z + 1, 0);
                    SetFertileTile(x, z - 1, 0);

                    int rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 60)
                    {
                        SetFertileTile(x + 1, z + 1, 0);
                    }
                    rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 60)
                    {
                        SetFertileTile(x - 1, z - 1, 0);
                    }
                    rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 60)
                    {
                        SetFertileTile(x - 1, z + 1, 0);
                    }
                    rand = UnityEngine.Random.Range(0, 100);
                    if (rand > 60)
                    {
                        SetFertileTile(x + 1, z - 1, 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns a land tile into water: lowers its center vertex to -1, sets the cell type, paints it
    /// shoreColor, then lowers shared edge and corner vertices so it joins water neighbors. The
    /// cell type is read before the bounds check, so callers must pass on-grid coordinates.
    /// </summary>
    public void SetWaterTile(int x, int z)
    {
        int tx = x * 2 + 1;
        int tz = z * 2 + 1;
        var cell = World.inst.GetCellData(x, z);
        if (cell.Type == ResourceType.Water)
            return;
        if (!ValidGridPos(x, z))
            return;

        // The center vertex has to drop before the TryConnect calls and the corner checks, because
        // IsWaterTile and IsVertIsland read these heights.
        SetVert(tx, tz, -1f);
        cell.Type = ResourceType.Water;
        // Water color
        SetTerrainPixelColor(x, z, shoreColor);
        TryConnect(x, z, Direction.North);
        TryConnect(x, z, Direction.East);
        TryConnect(x, z, Direction.South);
        TryConnect(x, z, Direction.West);
        // A corner vertex still at 0 whose axis neighbors are all underwater would stand as a lone
        // spike, so it is lowered too.
        if (IsVertIsland(tx - 1, tz - 1))
        {
            SetVert(tx - 1, tz - 1, -1f);
        }

        if (IsVertIsland(tx + 1, tz + 1))
        {
            SetVert(tx + 1, tz + 1, -1f);
        }

        if (IsVertIsland(tx - 1, tz + 1))
        {
            SetVert(tx - 1, tz + 1, -1f);
        }

        if (IsVertIsland(tx + 1, tz - 1))
        {
            SetVert(tx + 1, tz - 1, -1f);
        }
    }

    /// <summary>
    /// Flattens all nine lattice points of the tile to 0; the cell's Type is not changed here.
    /// </summary>
    public void SetLandTile(int x, int z)
    {
        int tx = x * 2 + 1;
        int tz = z * 2 + 1;
        var cell = World.inst.GetCellData(x, z);
        SetVert(tx - 1, tz - 1, 0f);
        SetVert(tx, tz - 1, 0f);
        SetVert(tx + 1, tz - 1, 0f);
        SetVert(tx - 1, tz, 0f);
        SetVert(tx, tz, 0f);
        SetVert(tx + 1, tz, 0f);
        SetVert(tx - 1, tz + 1, 0f);
        SetVert(tx, tz + 1, 0f );
        SetVert(tx + 1, tz + 1, 0f);
    }

    /// <summary>
    /// True only for an on-grid vertex at exactly 0 whose existing axis neighbors are all at or
    /// below -0.5; off-grid neighbors are ignored, so a border corner can qualify with fewer
    /// checks.
    /// </summary>
    private bool IsVertIsland(int gridX, int gridZ)
    {
        if (!VertOutOfBounds(gridX, gridZ) && GetVertY(gridX, gridZ) == 0f)
        {
            if (!VertOutOfBounds(gridX - 1, gridZ) && GetVertY(gridX - 1, gridZ) > -.5) { return false; }
            if (!VertOutOfBounds(gridX + 1, gridZ) && GetVertY(gridX + 1, gridZ) > -.5) { return false; }
            if (!VertOutOfBounds(gridX, gridZ - 1) && GetVertY(gridX, gridZ - 1) > -.5) { return false; }
            if (!VertOutOfBounds(gridX, gridZ + 1) && GetVertY(gridX, gridZ + 1) > -.5) { return false; }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The tile-grid offset also serves as the lattice offset from the tile center, which selects
    /// the edge midpoint shared with that neighbor. By this code, North steps -x, South +x, East +z
    /// and West -z. The midpoint drops to -1 when the neighbor is off-grid or already water.
    /// </summary>
    void TryConnect(int x, int z, Direction dir)
    {
        int dx = 0, dz = 0;
        if (dir == Direction.North) { dx = -1; dz = 0; }
        if (dir == Direction.South) { dx = 1; dz = 0; }
        if (dir == Direction.East) { dx = 0; dz = 1; }
        if (dir == Direction.West) { dx = 0; dz = -1; }
        bool used = false;

        bool valid = ValidGridPos(x + dx, z + dz);

        if (!valid)
        {
            used = true;
        }
        else if (IsWaterTile(x + dx, z + dz))
        {
            used = true;
        }

        if (used)
        {
            int tx = x * 2 + 1;
            int tz = z * 2 + 1;
            SetVert(tx + dx, tz + dz, -1f);
        }
    }

    bool VertOutOfBounds(int gridX, int gridZ)
    {
        // Upper bounds are inclusive because the lattice has 2*size + 1 points per axis.
        return gridX < 0 || gridX > xSize * 2 || gridZ < 0 || gridZ > zSize * 2;
    }

    /// <summary>
    /// Off-grid positions count as water, so map edges behave like open sea for TryConnect. The
    /// -0.5 cutoff sits between land at 0 and water at -1.
    /// </summary>
    public bool IsWaterTile(int x, int z)
    {
        // oob = water
        if (ValidGridPos(x, z))
        {
            int tx = x * 2 + 1;
            int tz = z * 2 + 1;
            return GetVertY(tx, tz) <= -0.5f;
        }
        return true;
    }

    bool ValidGridPos(int x, int z)
    {
        return x >= 0 && x < xSize && z >= 0 && z < zSize;
    }

    /// <summary>
    /// Scratch buffer reused by SetTileHeight so the neighbor lookup does not allocate on every
    /// call.
    /// </summary>
    Cell[] scratchCells = new Cell[8];
    /// <summary>
    /// Raises or lowers a tile's center to the height, and moves an edge midpoint only when the
    /// neighbor across it (indices 0, 2, 4 and 6) is not land. A corner moves only when both
    /// adjacent edges and the odd index between them are all not land, so vertices shared with land
    /// tiles keep their height.
    /// </summary>
    public void SetTileHeight(Cell cell, float height)
    {
        int tx = (int)cell.Position.x * 2 + 1;
        int tz = (int)cell.Position.z * 2 + 1;

        World.inst.GetNeighborCellsExtended(cell, ref scratchCells);

        bool a = IsNonLandCell(scratchCells[0]);
        bool b = IsNonLandCell(scratchCells[1]);
        bool c = IsNonLandCell(scratchCells[2]);
        bool d = IsNonLandCell(scratchCells[3]);
        bool e = IsNonLandCell(scratchCells[4]);
        bool f = IsNonLandCell(scratchCells[5]);
        bool g = IsNonLandCell(scratchCells[6]);
        bool h = IsNonLandCell(scratchCells[7]);

        SetVert(tx, tz, height);
        // right
        if (a) SetVert(tx + 1, tz, height);

        // up right
        if (a && b && c) SetVert(tx + 1, tz + 1, height);

        // up
        if (c) SetVert(tx, tz + 1, height);

        // up left
        if (c && d && e) SetVert(tx - 1, tz + 1, height);

        // left
        if (e) SetVert(tx - 1, tz, height);

        // down left
        if (e && f && g) SetVert(tx - 1, tz - 1, height);

        // down
        if (g) SetVert(tx, tz - 1, height);

        // down right
        if (g && h && a) SetVert(tx + 1, tz - 1, height);
    }

    /// <summary>
    /// Reads only the center vertex; edges and corners may differ after SetTileHeight or noise.
    /// </summary>
    public float GetTileHeight(Cell cell)
    {
        float height;
        int tx = (int)cell.Position.x * 2 + 1;
        int tz = (int)cell.Position.z * 2 + 1;
        // center
        height = GetVertY(tx, tz);

        return height;
    }
    bool IsNonLandCell(Cell c)
    {
        // A missing neighbor, a water cell, or a cell whose bottom structure is a Moat all count
        // as not land.
        return c == null || c.Type == ResourceType.Water || c.BottomStructureIs<Moat>();
    }

    /// <summary>
    /// Writes the height into every chunk that shares the lattice point, so border vertices stay
    /// consistent between neighboring chunks. Points outside all chunks are silently skipped.
    /// </summary>
    public void SetVert(int meshX, int meshZ, float y)
    {
        var chunkSelections = GetChunksAffectedAt(meshX, meshZ);
        try
        {
            foreach (var chunkSelection in chunkSelections)
            {
                chunkSelection.SelectedChunk.SetVert(chunkSelection.LocalX, chunkSelection.LocalZ, y);
            }
        }
        catch (ChunkException ex)
        {
            // Adds the grid size to the exception's data, then rethrows with the original stack
            // intact for HandleException.
            ex.args.Add("totalX", xSize);
            ex.args.Add("totalZ", zSize);
            throw;
        }
    }

    public float GetVertY(int meshX, int meshZ)
    {
        // Reads from the first matching chunk, relying on SetVert having written every copy of a
        // shared vertex. If no chunk contains the point, First throws InvalidOperationException.
        var chunkSelection = GetChunksAffectedAt(meshX, meshZ).First();
        return chunkSelection.SelectedChunk.GetVertY(chunkSelection.LocalX, chunkSelection.LocalZ);
    }

    /// <summary>
    /// Logs a ChunkException as a warning, not an error, with the call chain and collected
    /// arguments. The call chain comes from the exception's own stack trace, outermost frame first,
    /// nested with parentheses.
    /// </summary>
    void HandleException(ChunkException ex)
    {
        var stackTrace = new StackTrace(ex);
        string debugFlow = string.Empty;
        // Frames run from the throw site outward, so the list is reversed to start at the outer
        // caller. For frames C, B, A this builds "A(B(C", then the next loop appends three ")".
        foreach (var frame in stackTrace.GetFrames().Reverse())
        {
            if (debugFlow.Length > 0)
            {
                debugFlow += "(";
            }
            debugFlow += frame.GetMethod().Name;
        }
        foreach (var frame in stackTrace.GetFrames())
        {
            debugFlow += ")";
        }

        // Adds chunkSize to the arguments SetVert already attached and formats them all as "[key:
        // value, ...]".
        ex.args.Add("chunkSize", chunkSize);
        string debugArgs = "[";
        foreach (var pair in ex.args)
        {
            if (debugArgs.Length > 1)
            {
                debugArgs += ", ";
            }
            debugArgs += pair.Key + ": " + pair.Value;
        }
        debugArgs += "]";
        Debug.LogWarning("TerrainChunk Logic Error. " + debugFlow + debugArgs);
    }
}
