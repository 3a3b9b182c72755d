// Stand-in for UnityEngine (Unity engine): Mesh, MeshFilter and CombineInstance: geometry kept as set, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Vector4[] tans = new Vector4[0];
        int[] tris = new int[0];
        public Bounds bounds;
        internal MeshFilter owner; // the filter that made this copy

        public Mesh() { }
        internal Mesh(Mesh m) { name = m.name; verts = m.vertices; norms = (Vector3[])m.norms.Clone(); uvs = m.uv; tans = m.tangents; tris = m.triangles; bounds = m.bounds; }

        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = (Vector2[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])tans.Clone(); } set { tans = (Vector4[])value.Clone(); } }
        // Like Unity: setting the triangles recomputes the bounds.
        public int[] triangles { get { return (int[])tris.Clone(); } set { tris = (int[])value.Clone(); RecalculateBounds(); } }
        public void MarkDynamic() { }

        void RecalculateBounds()
        {
            Bounds b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex normal: the area-weighted sum of the normals of the faces that use it.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
        // Appends every instance's geometry, placed by its matrix, into this mesh (as one submesh).
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector2> u = new List<Vector2>();
            List<int> t = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                Matrix4x4 mx = useMatrices ? ci.transform : Matrix4x4.identity;
                int off = v.Count;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(mx.MultiplyPoint3x4(m.verts[i]));
                    n.Add(i < m.norms.Length ? (mx.MultiplyPoint3x4(m.norms[i]) - mx.MultiplyPoint3x4(Vector3.zero)).normalized : Vector3.zero);
                    u.Add(i < m.uvs.Length ? m.uvs[i] : Vector2.zero);
                }
                foreach (int i in m.tris) t.Add(i + off);
            }
            verts = v.ToArray(); norms = n.ToArray(); uvs = u.ToArray(); tans = new Vector4[0]; tris = t.ToArray();
            RecalculateBounds();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        // Like Unity: reading .mesh gives this filter its own copy of the shared mesh (a new empty one if none).
        public Mesh mesh
        {
            get { if (sharedMesh == null || sharedMesh.owner != this) { sharedMesh = sharedMesh == null ? new Mesh() : new Mesh(sharedMesh); sharedMesh.owner = this; } return sharedMesh; }
            set { sharedMesh = value; }
        }
    }
}
