using System;
using UnityEngine;

namespace Solrelia.PointClouds
{
    /// <summary>
    /// Marks the object a point cloud was built under, with the file it came from and how densely it
    /// was read, so the cloud can be saved and read again the same way.
    /// </summary>
    public class PointCloudObject : MonoBehaviour
    {
        /// <summary>
        /// Whether the cloud was added now rather than loaded with saved data.
        /// </summary>
        public bool IsNew { get; private set; }

        public string PointCloudName { get; private set; }

        public Guid PointCloudId { get; private set; }

        /// <summary>
        /// 1 when every point was read, n when one line in every n was read.
        /// </summary>
        public uint ReadOneLineInEveryX { get; private set; } = 1;

        public void Initialise(bool isNew, string pointCloudName, Guid pointCloudId, uint readOneLineInEveryX)
        {
            IsNew = isNew;
            PointCloudName = pointCloudName;
            PointCloudId = pointCloudId;
            ReadOneLineInEveryX = readOneLineInEveryX == 0 ? 1 : readOneLineInEveryX;
            name = pointCloudName;
        }
    }
}
