/*
 * Grows trees across the world grid over time and also seeds the starting forest. Each frame,
 * Update moves a saved cursor through the grid column by column and passes each cell to
 * TickGrowthForCell. That method rolls a chance based on the cell's own trees, its full neighbors
 * and the global tree count. GenerateTrees places a noise-shaped forest once, then runs a
 * full-grid growth pass with growTrees false so that pass places trees instead of growing them. No
 * cells are visited during winter.
 */
using UnityEngine;

public class TreeGrowth : MonoBehaviour {
    public static TreeGrowth inst;

    /// <summary>
    /// When false, a successful growth roll calls PlaceTree instead of GrowTree; GenerateTrees
    /// clears it only for its seeding pass, and Start sets it.
    /// </summary>
    private bool growTrees;

    public float updateInterval = 1;
    internal static int MaxTreesPerTile = 4;
    public int MaxTreesOnMap = 1200;
    [Tooltip("% to grow a tree in a cell with trees, from min-max (0-max trees)")]
    public MinMax FillTileChance = new MinMax( 0.4f, 0.8f );
    [Tooltip("% to grow a tree in a new cell, from min-max (0-4 neighboring cells with trees)")]
    public MinMax GrowToNewTileChance = new MinMax( 0, 0.2f );

    /// <summary>
    /// Reusable buffer filled by GetNeighborCells for each empty-cell check; its four entries match
    /// the divisor 4 in the neighbor fraction.
    /// </summary>
    Cell[] neighbors = new Cell[4];

    void Start()
    {
        inst = this;
        growTrees = true;
    }

    public static bool IsValidForTreePlanting(Cell cell)
    {
        if (cell.IsNull())
            return false;

        if(cell.Busy || cell.OccupyingStructure.Count > 0 || cell.SubStructure.Count > 0)
            return false;

        if ( cell.Type != ResourceType.None && cell.Type != ResourceType.Wood )
            return false;

        return true;
    }

    private void TickGrowthForCell(int x, int z)
    {
        Cell c = World.inst.GetCellData( x, z );
        if ( IsValidForTreePlanting( c ) )
        {
            float probability = 0;
            // Partly filled tiles scale with how full they are: with 2 of 4 trees, 2/4 = 0.5 is
            // passed to FillTileChance. Full tiles match neither branch and keep probability 0.
            if ( c.TreeAmount > 0 && c.TreeAmount < MaxTreesPerTile )
            {
                probability += FillTileChance.Lerp( c.TreeAmount / (float)MaxTreesPerTile );
            }
            else if ( c.TreeAmount == 0 )
            {
                // Only neighbors that are plantable and completely full count, so an empty tile
                // sees 0 to 4 of them; 2 full neighbors give 2/4 = 0.5.
                int numNeighborsWithTrees = 0;
                World.inst.GetNeighborCells( c, ref neighbors );
                for ( int i = 0; i < neighbors.Length; ++i )
                    if ( IsValidForTreePlanting( neighbors[i] ) && neighbors[i].TreeAmount > 0 && neighbors[i].TreeAmount == MaxTreesPerTile )
                        numNeighborsWithTrees++;
                probability += GrowToNewTileChance.Lerp( numNeighborsWithTrees / 4f );
            }

            // decrease growth as you approach the max trees
            float pctGlobalTrees = TreeSystem.inst.GetTreeCount() / (float)MaxTreesOnMap;
            // With 600 of 1200 trees the chance is halved; at or past the cap the factor is zero
            // or negative, so no roll can succeed.
            probability *= 1f - pctGlobalTrees;

            float rand = UnityEngine.Random.value;
            // Random.value is never below 0, so a probability of 0 never passes.
            if ( rand < probability )
            {
                if ( growTrees )
                    TreeSystem.inst.GrowTree( c );
                else
                    TreeSystem.inst.PlaceTree( c );
            }
        }
    }

    private void TickGrowth()
    {
        for ( int x = 0; x < World.inst.GridWidth; ++x )
            for ( int z = 0; z < World.inst.GridHeight; ++z )
            {
                TickGrowthForCell( x, z );
            }
    }

    private float updateTimer;
    private int tickX, tickZ;
    private float cellsPerTick;
    private void Update()
    {
        float dt = Time.deltaTime * Player.inst.timeScale;
        updateTimer += dt;

        float numCells = World.inst.GridWidth * World.inst.GridHeight;
        // Builds up a fractional budget large enough to sweep the grid once per updateInterval of
        // scaled time, clamped to 1 to 50 cells per frame. For example, a 100 by 100 grid at
        // interval 1 and dt 0.016 asks for 160 and gets 50. Any leftover fraction carries into the
        // next frame, possibly as a small negative value.
        cellsPerTick += Mathff.Clamp( (numCells / updateInterval) * dt, 1, 50f );

        // Keeps the cursor in range if the grid has shrunk since the last frame.
        tickX = Mathf.Clamp( tickX, 0, World.inst.GridWidth - 1 );
        tickZ = Mathf.Clamp( tickZ, 0, World.inst.GridHeight - 1 );
        if ( Weather.inst.season != Weather.Season.Winter )
        {
            while ( cellsPerTick > 0 )
            {
                TickGrowthForCell( tickX, tickZ );
                cellsPerTick -= 1;

                // Advances z first, moves to the next column after the last row, and returns to
                // the origin after the last column, so each frame resumes where the last one
                // stopped.
                tickZ += 1;
                if ( tickZ >= World.inst.GridHeight )
                {
                    tickX += 1;
                    tickZ = 0;
                }
                if ( tickX >= World.inst.GridWidth )
                {
                    tickX = 0;
                    tickZ = 0;
                }
            }
        }
        else
        {
            // Drops the budget in winter so no backlog carries into the next season.
            cellsPerTick = 0;
        }
    }

    public void GenerateTrees()
    {
        growTrees = false;

        float noiseOffset = UnityEngine.Random.value;

        // Seeding stops once the count reaches MaxTreesOnMap minus 200, which is 1000 with the
        // default cap.
        int treeOffset = 200;

        for ( int x = 0; x < World.inst.GridWidth; ++x )
        {
            for ( int z = 0; z < World.inst.GridHeight; ++z )
            {
                Cell cell = World.inst.GetCellData( x, z );
                if ( IsValidForTreePlanting(cell) && TreeSystem.inst.GetTreeCount() < (MaxTreesOnMap - treeOffset) )
                {
                    // The integer overload returns 4 or 5, re-rolled for every cell.
                    float noiseScale = UnityEngine.Random.Range( 4, 6 );
                    float noise = Mathf.PerlinNoise(
                        noiseOffset + (float)x / World.inst.GridWidth * noiseScale,
                        noiseOffset + (float)z / World.inst.GridHeight * noiseScale
                    );
                    
                    // A second noise field at half the frequency marks plains; above 0.55 it
                    // zeroes the forest noise, so the cell gets no trees.
                    float plains_noise = Mathf.PerlinNoise( noiseOffset + (float)x / World.inst.GridWidth * noiseScale/2, noiseOffset + (float)z / World.inst.GridHeight * noiseScale/2 );
                       
                    // cut out trees from plains areas
                    if ( plains_noise > 0.55f )
                        noise = 0;
                    
                    if ( noise > 0.5f)
                    {
                        // Integer Random.Range excludes its upper bound, so with 4 max trees this
                        // gives 1 to 3; noise above 0.65 fills the tile to 4.
                        int count = UnityEngine.Random.Range( 1, MaxTreesPerTile );
                        if ( noise > 0.65f )
                            count = MaxTreesPerTile;

                        for ( int i = 0; i < count; ++i )
                            TreeSystem.inst.PlaceTree( cell );
                    }
                }
            }
        }
        
        // Runs while growTrees is still false, so successful rolls place trees at once.
        TickGrowth();
        growTrees = true;
    }
}
