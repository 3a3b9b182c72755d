// A chunk of the terrain and a point in it, in the chunk's own coordinates.
public class TerrainChunkSelection
{
    public TerrainChunk SelectedChunk;
    public int LocalX;
    public int LocalZ;

    /// <summary>
    /// chunkIndex is not stored; only the chunk and the local point are kept.
    /// </summary>
    public TerrainChunkSelection(int chunkIndex, TerrainChunk chunk, int localX, int localZ)
    {
        SelectedChunk = chunk;
        LocalX = localX;
        LocalZ = localZ;
    }
}
