using UnityEngine;

namespace Solrelia.PointClouds
{
    /// <summary>
    /// One point read from a point cloud file: where it is and its colour.
    /// </summary>
    public struct CloudPoint
    {
        public Vector3 Position;
        public Color Color;

        public CloudPoint(Vector3 position, Color color)
        {
            Position = position;
            Color = color;
        }
    }
}
