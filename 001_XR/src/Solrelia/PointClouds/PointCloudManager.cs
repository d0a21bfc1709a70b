using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;

namespace Solrelia.PointClouds
{
    /// <summary>
    /// Hands out the point cloud files the user can add (the scan files of the model listing), the
    /// reader that builds them, and the bounds of the cloud being built, which each point mesh
    /// widens as it is made.
    /// </summary>
    public class PointCloudManager : MonoBehaviour
    {
        public static PointCloudManager Instance { get; private set; }

        [SerializeField] private PointCloudReadManager _pointCloudReadManager;

        [Header("Point Meshes")]
        [SerializeField] private PointMesh _pointMeshPrefab;
        [SerializeField] private Material _pointMaterial;

        private Bounds _currentCloudBounds;
        private bool _hasCurrentCloudBounds;

        public PointCloudReadManager PointCloudReadManager => _pointCloudReadManager;

        public PointMesh PointMeshPrefab => _pointMeshPrefab;

        public Material PointMaterial => _pointMaterial;

        /// <summary>
        /// The point cloud files known now (see GetPointCloudFiles).
        /// </summary>
        public CADFile[] PointCloudFiles => GetPointCloudFiles().ToArray();

        /// <summary>
        /// The world bounds of the cloud being built; empty until its first mesh is made.
        /// </summary>
        public Bounds CurrentCloudBounds => _currentCloudBounds;

        public bool HasCurrentCloudBounds => _hasCurrentCloudBounds;

        /// <summary>
        /// The scan (point cloud) files among the models the file cache lists.
        /// </summary>
        public List<CADFile> GetPointCloudFiles()
        {
            var pointClouds = new List<CADFile>();
            var cacheManager = Managers.Get<FileCacheManager>();
            if (cacheManager == null) return pointClouds;

            var models = cacheManager.RequestModels();
            if (models == null) return pointClouds;

            foreach (var model in models)
            {
                if (IsPointCloudFile(model))
                {
                    pointClouds.Add(model);
                }
            }

            return pointClouds;
        }

        /// <summary>
        /// The point cloud file with this id, or null when it is not listed.
        /// </summary>
        public CADFile GetPointCloudFile(Guid id)
        {
            foreach (var file in GetPointCloudFiles())
            {
                if (file.Id == id)
                {
                    return file;
                }
            }

            Debug.LogWarning("[PointClouds] No point cloud file with id " + id);
            return null;
        }

        /// <summary>
        /// Forgets the bounds of the previous cloud; called when a new cloud starts building.
        /// </summary>
        public void ResetCurrentCloudBounds()
        {
            _currentCloudBounds = new Bounds();
            _hasCurrentCloudBounds = false;
        }

        /// <summary>
        /// Widens the bounds of the cloud being built by one of its meshes.
        /// </summary>
        public void EncapsulateNewMeshInBounds(Bounds meshBounds)
        {
            if (!_hasCurrentCloudBounds)
            {
                _currentCloudBounds = meshBounds;
                _hasCurrentCloudBounds = true;
                return;
            }

            _currentCloudBounds.Encapsulate(meshBounds);
        }

        private static bool IsPointCloudFile(CADFile file)
        {
            return file != null && file.Experiences != null && file.Experiences.Length > 0
                && file.Experiences[0] != null && file.Experiences[0].ExperienceType == EExperienceType.ScanData;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
