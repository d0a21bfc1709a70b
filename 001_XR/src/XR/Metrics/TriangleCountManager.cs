/*
 * Keeps a process-wide running total of triangles and instanced triangles in one static instance.
 * Callers either overwrite both counters with SetTriangleValues or adjust them as content is added
 * and removed, so each Add needs a matching Remove with the same numbers. For example, adding 1200
 * and 300 and later removing 1200 and 300 returns both counts to where they were.
 */
using UnityEngine;

namespace XR.Metrics
{
    public class TriangleCountManager
    {
        private static readonly TriangleCountManager _instance = new TriangleCountManager();
        private int _trianglesTotal;
        private int _trianglesInstanced;

        public static TriangleCountManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public int TrianglesTotal
        {
            get
            {
                return _trianglesTotal;
            }
        }

        public int TrianglesInstanced
        {
            get
            {
                return _trianglesInstanced;
            }
        }

        public void SetTriangleValues(int triangles, int instancedTriangles)
        {
            _trianglesTotal = triangles;
            _trianglesInstanced = instancedTriangles;
        }

        public void AddTriangleValues(int triangles, int instancedTriangles)
        {
            _trianglesTotal += triangles;
            _trianglesInstanced += instancedTriangles;
        }

        public void RemoveTriangleValues(int triangles, int instancedTriangles)
        {
            _trianglesTotal -= triangles;
            _trianglesInstanced -= instancedTriangles;
        }
    }
}
