// Stand-in for UnityEngine (Unity engine): Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer: settings kept, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial;
        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        // Like Unity: reading .material gives this renderer its own copy of the shared material.
        public Material material
        {
            get { if (sharedMaterial != null && sharedMaterial.owner != this) sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)", owner = this }; return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        internal virtual Mesh DrawnMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f == null ? null : f.sharedMesh; } }
        // World-space box around the mesh's local bounds as placed by the transform.
        public Bounds bounds
        {
            get
            {
                Mesh m = DrawnMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = m.bounds.min, hi = m.bounds.max;
                Bounds b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        internal override Mesh DrawnMesh { get { return sharedMesh; } }
        /// <summary>
        /// The weights are only stored and never read, so no mesh is deformed.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { weights[index] = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public float startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;
        public int positionCount { get { return points.Length; } set { System.Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }
}
