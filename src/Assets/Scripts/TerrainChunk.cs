/*
 * Generate must run first, because it creates the verts, mesh and texture that the other methods
 * write into. SetVert and SetChunkPixelColor change only the CPU copies; FinalizeChanges uploads
 * both, and ApplyMainTexture uploads the pixels alone. Shader values go through Mat.
 */
using DG.Tweening;
using UnityEngine;

// One square piece of the terrain: a mesh of (2*SizeX+1) x (2*SizeZ+1) vertices half a cell apart,
// a texture of one pixel per cell, and the shader values TerrainGen drives (snow, overlay, territory, cursor).
// Needs a MeshFilter and a MeshRenderer beside it.
public class TerrainChunk : MonoBehaviour
{
    public int SizeX;
    public int SizeZ;
    public bool dirtyVerts;

    Vector3[] verts;
    Mesh mesh;
    Texture2D mainTexture;
    Color tileColor = Color.white;
    float overlayFade;

    /// <summary>
    /// Renderer.material is this renderer's own material instance, so shader values set here affect
    /// only this chunk.
    /// </summary>
    Material Mat { get { return GetComponent<MeshRenderer>().material; } }

    public void SetColors(Color tile, Color fertile, Color shore, Color snow)
    {
        tileColor = tile;
        Mat.SetColor("_SnowColor", snow);
    }

    public void Generate(int sizeX, int sizeZ)
    {
        SizeX = sizeX;
        SizeZ = sizeZ;
        // sizeX 4 gives w = 9 vertices at x = 0, 0.5 … 4, so each cell has a centre vertex and
        // edge midpoints.
        int w = sizeX * 2 + 1, h = sizeZ * 2 + 1, t = 0;
        verts = new Vector3[w * h];
        var uv = new Vector2[w * h];
        // Each of the (w-1)*(h-1) quads becomes two triangles of three indices.
        var tris = new int[(w - 1) * (h - 1) * 6];
        for (int z = 0; z < h; z++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = z * w + x;
                verts[i] = new Vector3(x * 0.5f, 0f, z * 0.5f);
                // UVs span 0..1 across the whole chunk, so each cell covers exactly one texel.
                uv[i] = new Vector2(x / (w - 1f), z / (h - 1f));
                if (x < w - 1 && z < h - 1)
                {
                    // Every quad uses the same winding, i then i+w, so all triangles face the same
                    // way.
                    tris[t++] = i; tris[t++] = i + w; tris[t++] = i + 1;
                    tris[t++] = i + 1; tris[t++] = i + w; tris[t++] = i + w + 1;
                }
            }
        }
        mesh = new Mesh();
        mesh.vertices = verts;
        mesh.uv = uv;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        GetComponent<MeshFilter>().mesh = mesh;

        mainTexture = new Texture2D(sizeX, sizeZ, TextureFormat.ARGB32, false);
        // Point filtering gives each cell a flat colour instead of blending it into its
        // neighbours.
        mainTexture.filterMode = FilterMode.Point;
        for (int z = 0; z < sizeZ; z++)
            for (int x = 0; x < sizeX; x++)
                mainTexture.SetPixel(x, z, tileColor);
        Mat.mainTexture = mainTexture;
    }

    public void SetVert(int x, int z, float y)
    {
        // Valid indices run from 0 to 2*Size inclusive. GetVertY has no such check.
        if (x < 0 || x > SizeX * 2 || z < 0 || z > SizeZ * 2)
            throw new ChunkException(name, x, z);
        // Indexes row by row, matching the layout Generate uses: z times the row width, plus x.
        verts[z * (SizeX * 2 + 1) + x].y = y;
        dirtyVerts = true;
    }

    public float GetVertY(int x, int z)
    {
        return verts[z * (SizeX * 2 + 1) + x].y;
    }

    public void FinalizeChanges()
    {
        mesh.vertices = verts;
        mesh.RecalculateNormals();
        mainTexture.Apply();
    }

    public void SetChunkPixelColor(int x, int z, Color color) { mainTexture.SetPixel(x, z, color); }
    public void ApplyMainTexture() { mainTexture.Apply(); }
    public void ApplyOverlayTexture(Texture2D overlay) { Mat.SetTexture("_OverlayTex", overlay); }

    public void SetTerritoryTextures(Texture oldTex, Texture newTex, float blendTime)
    {
        Mat.SetTexture("_TerritoryOld", oldTex);
        Mat.SetTexture("_TerritoryNew", newTex);
        // Each call starts the blend again from 0, tweening up to 1.
        DOTween.To(() => 0f, b => Mat.SetFloat("_TerritoryBlend", b), 1f, blendTime);
    }

    public void SetOverlayFade(float fade)
    {
        overlayFade = fade;
        Mat.SetFloat("_OverlayFade", fade);
    }

    /// <summary>
    /// Reads the current overlayFade so the tween starts from where the fade is now. SetOverlayFade
    /// keeps that field in step.
    /// </summary>
    public void SetOverlayFadeOverTime(float endFade, float duration) { DOTween.To(() => overlayFade, SetOverlayFade, endFade, duration); }
    public void SetSnowFade(float snow) { Mat.SetFloat("_Snow", snow); }
    public void UpdateHighlight(float pulse) { Mat.SetFloat("_Highlight", pulse); }
    public void UpdateFade(float territoryFade) { Mat.SetFloat("_TerritoryFade", territoryFade); }
    public void UpdateCursorPosition(Vector4 cursor) { Mat.SetVector("_Cursor", cursor); }
    public void UpdateCursorColor(Color color) { Mat.SetColor("_CursorColor", color); }
    public void UpdateDimensions(Vector4 dims) { Mat.SetVector("_Dimensions", dims); }
}
