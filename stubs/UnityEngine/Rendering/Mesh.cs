// Stand-in for Unity's UnityEngine.Mesh: keeps vertices, normals, uvs, colours and sub-mesh indices, and
// computes bounds and normals; nothing is uploaded to a GPU.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        Vector2[] m_UV2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        readonly List<(int[] indices, MeshTopology topology)> m_SubMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
        Bounds m_Bounds;

        public Mesh() { }

        internal Mesh Copy()
        {
            var m = new Mesh { name = name + " Instance" };
            m.m_Vertices = (Vector3[])m_Vertices.Clone();
            m.m_Normals = (Vector3[])m_Normals.Clone();
            m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_UV = (Vector2[])m_UV.Clone();
            m.m_UV2 = (Vector2[])m_UV2.Clone();
            m.m_Colors = (Color[])m_Colors.Clone();
            m.m_SubMeshes.Clear();
            foreach (var (i, t) in m_SubMeshes) m.m_SubMeshes.Add(((int[])i.Clone(), t));
            m.m_Bounds = m_Bounds;
            m.indexFormat = indexFormat;
            return m;
        }

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;
        public int vertexCount => m_Vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_UV2.Clone(); set => m_UV2 = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public int[] triangles
        {
            get => m_SubMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            // Setting triangles leaves the bounds as they were here; Unity recomputes them on
            // assignment.
            set { m_SubMeshes.Clear(); m_SubMeshes.Add(((int[])value.Clone(), MeshTopology.Triangles)); }
        }
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add((new int[0], MeshTopology.Triangles));
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        /// <summary>
        /// Any channel other than 0 writes uv2, so channels 2 and up overwrite it; in Unity each
        /// channel has its own set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        /// <summary>
        /// calculateBounds is ignored: bounds change only when vertices are set or
        /// RecalculateBounds runs, while Unity recomputes them from the indexed vertices when it is
        /// true.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = ((int[])indices.Clone(), topology);
        }
        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, since this stub keeps no vertex layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes.Clear(); m_SubMeshes.Add((new int[0], MeshTopology.Triangles));
            m_Bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var (indices, topology) in m_SubMeshes)
            {
                if (topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
}
