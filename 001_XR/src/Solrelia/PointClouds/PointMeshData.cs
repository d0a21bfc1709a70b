/*
 * Collects the points for one mesh in three parallel lists; AddPoint appends to all of them, so
 * entry n of each list describes the same point.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Solrelia.PointClouds
{
    public class PointMeshData
    {
        private List<int> _indices = new List<int>();
        public List<int> Indices { get => _indices; }

        private List<Vector3> _vertices = new List<Vector3>();
        public List<Vector3> Vertices { get => _vertices; }

        private List<Color> _colours = new List<Color>();
        public List<Color> Colours { get => _colours; }

        public void AddPoint(int index, CloudPoint point)
        {
            // The index is stored as given; PointMesh uses it to pick a vertex.
            _indices.Add(index);
            _vertices.Add(point.Position);
            _colours.Add(point.Color);
        }
    }
}
