// Stand-in for Unity's UnityEngine.AI navigation (NavMesh, NavMeshBuilder, NavMeshData, build sources and
// settings): plain holders. A build keeps its sources, settings and bounds in the data and is done at once,
// but no navigation mesh is baked, so the triangulation is empty.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal NavMeshBuildSettings Settings;
        internal List<NavMeshBuildSource> Sources = new List<NavMeshBuildSource>();
        internal Bounds Bounds;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData m_Data;

        public void Remove() { if (m_Data != null) NavMesh.s_Added.Remove(m_Data); }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public static class NavMesh
    {
        internal static readonly List<NavMeshData> s_Added = new List<NavMeshData>();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData != null && !s_Added.Contains(navMeshData)) s_Added.Add(navMeshData);
            return new NavMeshDataInstance { m_Data = navMeshData };
        }

        /// <summary>The settings of an agent type; 0 is Unity's default humanoid.</summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentTypeID = agentTypeID,
            agentRadius = 0.5f,
            agentSlope = 45f,
            agentClimb = 0.75f,
            minRegionArea = 2f,
            tileSize = 256
        };

        /// <summary>The triangles of the loaded navigation meshes: none is baked, so it is empty.</summary>
        public static NavMeshTriangulation CalculateTriangulation()
            => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };
    }

    public static class NavMeshBuilder
    {
        /// <summary>Keeps the build input in the data; no mesh is baked, so the operation is done at once.</summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.Settings = buildSettings;
            data.Sources = new List<NavMeshBuildSource>(sources);
            data.Bounds = localBounds;
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
