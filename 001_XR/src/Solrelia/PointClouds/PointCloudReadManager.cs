using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;

namespace Solrelia.PointClouds
{
    /// <summary>
    /// Reads a .pts point cloud file (a first line with the point count, then one point a line:
    /// "x y z", "x y z intensity", "x y z r g b" or "x y z intensity r g b") on a worker thread,
    /// keeping one line in every ReadOneLineInEveryX, then builds the points as PointMeshes under a
    /// new holder object over the following frames.
    /// </summary>
    public class PointCloudReadManager : MonoBehaviour
    {
        public static PointCloudReadManager Instance { get; private set; }

        /// <summary>
        /// Points per mesh, below the 65535 vertices a 16-bit index buffer can address.
        /// </summary>
        private const int POINTS_PER_MESH = 65000;

        /// <summary>
        /// Meshes built per frame while building.
        /// </summary>
        private const int MESHES_PER_FRAME = 4;

        private const string READ_ERROR_TITLE = "Point Cloud";

        private uint _readOneLineInEveryX = 1;
        private bool _overrideQuestionOverride;
        private CancellationTokenSource _readCancellation;

        // Written by the reading thread, read on the main thread.
        private volatile float _readProgress;

        public string PTSPath { get; set; }

        /// <summary>
        /// The file entry the points file belongs to.
        /// </summary>
        public CADFile PTSFileContainer { get; set; }

        public uint ReadOneLineInEveryX => _readOneLineInEveryX;

        public LoadingState LoadingState { get; private set; } = LoadingState.Inactive;

        /// <summary>
        /// How far the current read or build has got, 0 to 1.
        /// </summary>
        public float Progress { get; private set; }

        /// <summary>
        /// The number of points the last read kept.
        /// </summary>
        public int PointsRead { get; private set; }

        /// <summary>
        /// The holder of the last cloud built (or being built).
        /// </summary>
        public GameObject CurrentPointCloudHolder { get; private set; }

        /// <summary>
        /// Raised on the main thread when a cloud has been built, with its holder.
        /// </summary>
        public event Action<GameObject> PointCloudBuilt;

        /// <summary>
        /// The file to read next: its path in the file cache and how densely to read it.
        /// </summary>
        public void SetFile(CADFile file, uint readOneLineInEveryX)
        {
            PTSFileContainer = file;
            PTSPath = file != null ? Path.Combine(Managers.Get<FileCacheManager>().CachePath, file.Name) : null;
            SetReadOneLineInEveryX(readOneLineInEveryX);
        }

        /// <summary>
        /// Keeps one line in every x; 0 is taken as 1 (every line).
        /// </summary>
        public void SetReadOneLineInEveryX(uint readOneLineInEveryX)
        {
            _readOneLineInEveryX = Math.Max(1u, readOneLineInEveryX);
        }

        /// <summary>
        /// With the override on, starting a read while another is still running cancels the running
        /// one; with it off (the default) the new read is refused.
        /// </summary>
        public void SetOverrideQuestionOverride(bool overrideRunningRead)
        {
            _overrideQuestionOverride = overrideRunningRead;
        }

        /// <summary>
        /// Starts reading the set file and returns the holder the points will be built under (empty
        /// until the build is done), or null when no read could start. With recentre, the points are
        /// placed round the holder's origin (a layout places the holder itself); without, they keep
        /// the file's coordinates.
        /// </summary>
        public GameObject StartRead(bool recentre)
        {
            if (LoadingState != LoadingState.Inactive)
            {
                if (!_overrideQuestionOverride)
                {
                    ReportError("A point cloud is already being read.");
                    return null;
                }

                CancelRead();
            }

            if (string.IsNullOrEmpty(PTSPath) || !File.Exists(PTSPath))
            {
                ReportError("The point cloud file could not be found:\n" + PTSPath);
                return null;
            }

            string holderName = PTSFileContainer != null ? PTSFileContainer.Name : Path.GetFileName(PTSPath);
            var holder = new GameObject(holderName);
            CurrentPointCloudHolder = holder;

            if (PointCloudManager.Instance != null)
            {
                PointCloudManager.Instance.ResetCurrentCloudBounds();
            }

            _readCancellation = new CancellationTokenSource();
            StartCoroutine(ReadAndBuild(PTSPath, _readOneLineInEveryX, recentre, holder, _readCancellation.Token));
            return holder;
        }

        /// <summary>
        /// Stops the running read or build; the points built so far stay.
        /// </summary>
        public void CancelRead()
        {
            if (_readCancellation != null)
            {
                _readCancellation.Cancel();
            }
        }

        private IEnumerator ReadAndBuild(string path, uint readOneInEvery, bool recentre, GameObject holder, CancellationToken token)
        {
            LoadingState = LoadingState.Reading;
            Progress = 0f;
            _readProgress = 0f;
            ShowProgress("Reading point cloud...");

            var readTask = Task.Run(() => ReadPointsFile(path, readOneInEvery, token), token);
            while (!readTask.IsCompleted)
            {
                Progress = _readProgress;
                SetProgress(Progress);
                yield return null;
            }

            if (readTask.IsCanceled || token.IsCancellationRequested)
            {
                FinishCancelledLoad(token);
                yield break;
            }

            if (readTask.IsFaulted)
            {
                var exception = readTask.Exception.GetBaseException();
                FinishLoad();
                ReportError("The point cloud file could not be read:\n" + exception.Message);
                yield break;
            }

            List<CloudPoint> points = readTask.Result;
            PointsRead = points.Count;

            LoadingState = LoadingState.Building;
            SetProgressMessage("Building point cloud...");

            if (recentre && points.Count > 0)
            {
                Recentre(points);
            }

            var manager = PointCloudManager.Instance;
            if (manager == null || manager.PointMeshPrefab == null)
            {
                FinishLoad();
                ReportError("No point mesh is set up to show the point cloud.");
                yield break;
            }

            int meshCount = (points.Count + POINTS_PER_MESH - 1) / POINTS_PER_MESH;
            for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
            {
                if (token.IsCancellationRequested || holder == null)
                {
                    FinishCancelledLoad(token);
                    yield break;
                }

                var meshData = new PointMeshData();
                int first = meshIndex * POINTS_PER_MESH;
                int last = Math.Min(first + POINTS_PER_MESH, points.Count);
                for (int i = first; i < last; i++)
                {
                    meshData.AddPoint(i - first, points[i]);
                }

                PointMesh pointMesh = Instantiate(manager.PointMeshPrefab, holder.transform);
                pointMesh.name = "PointMesh " + meshIndex;
                pointMesh.OnInstantiate(meshIndex, meshData, manager.PointMaterial);

                Progress = (meshIndex + 1f) / meshCount;
                SetProgress(Progress);

                if ((meshIndex + 1) % MESHES_PER_FRAME == 0)
                {
                    yield return null;
                }
            }

            AddBoundsCollider(holder, manager);

            FinishLoad();
            PointCloudBuilt?.Invoke(holder);
        }

        /// <summary>
        /// Reads the points file. The first line holds the point count (used only to size the list
        /// and the progress); every later line that parses is a point, and of those one in every
        /// readOneInEvery is kept.
        /// </summary>
        private List<CloudPoint> ReadPointsFile(string path, uint readOneInEvery, CancellationToken token)
        {
            var points = new List<CloudPoint>();
            var fileInfo = new FileInfo(path);
            long fileLength = Math.Max(1L, fileInfo.Length);

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                string header = reader.ReadLine();
                if (header == null)
                {
                    throw new InvalidDataException("The file is empty.");
                }

                if (long.TryParse(header.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long declaredCount) && declaredCount > 0)
                {
                    points.Capacity = (int)Math.Min(int.MaxValue, declaredCount / readOneInEvery + 1);
                }

                long lineIndex = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if ((lineIndex & 0x3FFF) == 0)
                    {
                        token.ThrowIfCancellationRequested();
                        _readProgress = (float)((double)stream.Position / fileLength);
                    }

                    if (lineIndex++ % readOneInEvery != 0) continue;

                    if (TryParsePoint(line, out CloudPoint point))
                    {
                        points.Add(point);
                    }
                }
            }

            _readProgress = 1f;
            return points;
        }

        private static readonly char[] Separators = { ' ', '\t', ',' };

        private static bool TryParsePoint(string line, out CloudPoint point)
        {
            point = default;
            if (string.IsNullOrWhiteSpace(line)) return false;

            string[] fields = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3) return false;

            var values = new float[Math.Min(fields.Length, 7)];
            for (int i = 0; i < values.Length; i++)
            {
                if (!float.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }

            var position = new Vector3(values[0], values[1], values[2]);
            Color color;
            switch (values.Length)
            {
                case 4:
                    float grey = IntensityToGrey(values[3]);
                    color = new Color(grey, grey, grey, 1f);
                    break;
                case 6:
                    color = new Color(values[3] / 255f, values[4] / 255f, values[5] / 255f, 1f);
                    break;
                case 7:
                    color = new Color(values[4] / 255f, values[5] / 255f, values[6] / 255f, 1f);
                    break;
                default:
                    color = Color.white;
                    break;
            }

            point = new CloudPoint(position, color);
            return true;
        }

        /// <summary>
        /// Intensities come as 0..1, 0..255, or scanner values of -2048..2047.
        /// </summary>
        private static float IntensityToGrey(float intensity)
        {
            if (intensity >= 0f && intensity <= 1f) return intensity;
            if (intensity >= 0f && intensity <= 255f) return intensity / 255f;
            return Mathf.Clamp01((intensity + 2048f) / 4095f);
        }

        private static void Recentre(List<CloudPoint> points)
        {
            var bounds = new Bounds(points[0].Position, Vector3.zero);
            for (int i = 1; i < points.Count; i++)
            {
                bounds.Encapsulate(points[i].Position);
            }

            Vector3 centre = bounds.center;
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                point.Position -= centre;
                points[i] = point;
            }
        }

        /// <summary>
        /// A box collider round the built cloud lets it be pointed at and picked like a part.
        /// </summary>
        private static void AddBoundsCollider(GameObject holder, PointCloudManager manager)
        {
            if (holder == null || !manager.HasCurrentCloudBounds) return;

            var worldBounds = manager.CurrentCloudBounds;
            var collider = holder.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = holder.AddComponent<BoxCollider>();
            }

            Vector3 localCentre = holder.transform.InverseTransformPoint(worldBounds.center);
            Vector3 lossyScale = holder.transform.lossyScale;
            collider.center = localCentre;
            collider.size = new Vector3(
                lossyScale.x != 0f ? worldBounds.size.x / Mathf.Abs(lossyScale.x) : worldBounds.size.x,
                lossyScale.y != 0f ? worldBounds.size.y / Mathf.Abs(lossyScale.y) : worldBounds.size.y,
                lossyScale.z != 0f ? worldBounds.size.z / Mathf.Abs(lossyScale.z) : worldBounds.size.z);
        }

        /// <summary>
        /// Ends a stopped read; a read cancelled because a new one replaced it leaves the state and
        /// progress to the new read.
        /// </summary>
        private void FinishCancelledLoad(CancellationToken token)
        {
            if (_readCancellation == null || _readCancellation.Token == token)
            {
                FinishLoad();
            }
        }

        private void FinishLoad()
        {
            LoadingState = LoadingState.Inactive;
            if (PointCloudUI.Instance != null)
            {
                PointCloudUI.Instance.SetProgressPanelProgress(1f);
            }
        }

        private void ShowProgress(string message)
        {
            if (PointCloudUI.Instance != null) PointCloudUI.Instance.ShowProgressPanel(message);
        }

        private void SetProgressMessage(string message)
        {
            if (PointCloudUI.Instance != null) PointCloudUI.Instance.SetProgressPanelMessage(message);
        }

        private void SetProgress(float progress)
        {
            if (PointCloudUI.Instance != null) PointCloudUI.Instance.SetProgressPanelProgress(progress);
        }

        private void ReportError(string message)
        {
            Debug.LogError("[PointClouds] " + message);
            if (PointCloudUI.Instance != null)
            {
                PointCloudUI.Instance.ShowError(READ_ERROR_TITLE, message);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            CancelRead();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
