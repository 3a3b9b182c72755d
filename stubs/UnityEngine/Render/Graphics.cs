// Stand-in for UnityEngine (Unity engine): Graphics (draw calls, nothing drawn), Light, RenderSettings, Cloth.

namespace UnityEngine
{
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        /// <summary>
        /// Both overloads check nothing, whereas Unity throws on a null mesh, on too many matrices
        /// (over 1023) and when instancing is not supported.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, shadowStrength = 1f;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = Color.gray;
        public static float fogStartDistance, fogEndDistance = 300f;
    }

    public class Cloth : Component
    {
        public bool enabled = true;
    }
}
