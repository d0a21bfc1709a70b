using System;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A point cloud placed in a guide: the anchor the point cloud reader fills, shown on the
    /// steps where it is visible.
    /// </summary>
    public class PointCloudObject : GuidesObject
    {
        public Guid PointCloudId { get; private set; }
        public uint ReadOneLineInEvery { get; private set; }

        /// <summary>
        /// A new point cloud gets its own data; one read from the guide is paired with the data
        /// of its file.
        /// </summary>
        public void Initialise(bool isNew, string pointCloudName, Guid pointCloudId, uint readOneLineInEveryX)
        {
            ObjectType = GuideObjectType.PointCloud;
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;
            Name = pointCloudName;
            PointCloudId = pointCloudId;
            ReadOneLineInEvery = readOneLineInEveryX;
            CompInstance = GetComponentInParent<XR.ProductionLayout.ComponentInstance>();

            if (isNew)
            {
                DataManager.CreateNewPointCloudData(this, pointCloudName, pointCloudId, readOneLineInEveryX);
                SaveData(_stepTracker.CurrentStep);
            }
            else
            {
                DataManager.PairWithPointCloudData(this, pointCloudId);
            }

            _stepTracker.StartMonitoring(this);
            SetActiveState(isNew || DataManager.GetActiveState(this, _stepTracker.CurrentStep));

            if (GuideModelsManager.Instance != null)
            {
                GuideModelsManager.Instance.AddToLoadedObjects(this);
            }
        }

        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            bool visible = active || (_guidesManager != null && _guidesManager.IsAuthorMode && GuidesSettings.Instance.HiddenObjectsVisible);
            foreach (var pointRenderer in GetComponentsInChildren<Renderer>(true))
            {
                pointRenderer.enabled = visible;
            }
        }
    }
}
