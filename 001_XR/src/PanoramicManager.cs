using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using XR.Waypoints;

/// <summary>
/// Opens panoramic packages and shows their content. A package (.exp) is a zip of panoramic
/// images (.jpg, .jpeg, .png) and videos (.mp4, .webm, .mov); it is unpacked once, into a folder
/// named after the package beside it. Each media file becomes a panoramic point named after the
/// file, in the order of the file paths. Showing a point puts its image on the sky, or plays its
/// video through the panoramic video manager. The points can be handed to the waypoints manager
/// as panoramic waypoints, laid out in a row in package order unless a waypoints definition
/// gives their places.
/// </summary>
public class PanoramicManager : MonoBehaviour
{
    public static PanoramicManager Instance { get; private set; }

    private static readonly string[] IMAGE_EXTENSIONS = { ".jpg", ".jpeg", ".png" };
    private static readonly string[] VIDEO_EXTENSIONS = { ".mp4", ".webm", ".mov" };

    /// <summary>
    /// The sky material each panoramic image is shown with; every point gets a copy holding its
    /// own image as the main texture.
    /// </summary>
    [SerializeField] private Material _panoramicSkyboxMaterial;

    /// <summary>
    /// Parent of the point objects; this object when empty.
    /// </summary>
    [SerializeField] private Transform _panoramicPointsParent;

    /// <summary>
    /// Distance, in metres, between neighbouring waypoints when no definition places them.
    /// </summary>
    [SerializeField] private float _waypointSpacing = 2f;

    /// <summary>
    /// The marker placed for each panoramic waypoint.
    /// </summary>
    [SerializeField] private PanoramicWaypointIndicator _waypointIndicatorPrefab;

    private readonly List<PanoramicPointBehaviour> _panoramicPoints = new List<PanoramicPointBehaviour>();
    private readonly List<PanoramicWaypointIndicator> _waypointIndicators = new List<PanoramicWaypointIndicator>();

    /// <summary>
    /// Set once the waypoints manager has asked for waypoints, so a package read later hands its
    /// points over as well.
    /// </summary>
    private bool _areWaypointsRequested;
    private WaypointsDefinition _requestedWaypointsDefinition;

    public IReadOnlyList<PanoramicPointBehaviour> PanoramicPoints => _panoramicPoints;
    public PanoramicPointBehaviour CurrentPanoramicPoint { get; private set; }
    public string CurrentPackagePath { get; private set; }

    /// <summary>
    /// Raised when a package's points have been read.
    /// </summary>
    public event Action PanoramicPointsChanged;

    /// <summary>
    /// Raised when a point is shown.
    /// </summary>
    public event Action<PanoramicPointBehaviour> PanoramicContentDisplayed;

    /// <summary>
    /// The folder a package is unpacked into: its path without the extension.
    /// </summary>
    public static string GetPackageFolder(string packagePath)
    {
        return Path.Combine(Path.GetDirectoryName(packagePath) ?? string.Empty, Path.GetFileNameWithoutExtension(packagePath));
    }

    public static bool IsImageFile(string path) => Array.IndexOf(IMAGE_EXTENSIONS, Path.GetExtension(path).ToLowerInvariant()) >= 0;

    public static bool IsVideoFile(string path) => Array.IndexOf(VIDEO_EXTENSIONS, Path.GetExtension(path).ToLowerInvariant()) >= 0;

    /// <summary>
    /// Unpacks the package if that was not done yet. With displayContent, its points are then
    /// read and the first one is shown; without, the package is only unpacked into the cache.
    /// </summary>
    public void ProcessPanoramicPackage(string packagePath, bool displayContent = true)
    {
        PanoramicDownloadManager downloadManager = PanoramicDownloadManager.Instance;
        SetLoadingState(downloadManager, PanoramicDownloadManager.LoadState.LoadingFile);

        try
        {
            string folder = GetPackageFolder(packagePath);
            if (!UnpackPackage(packagePath, folder))
            {
                return;
            }

            if (!displayContent)
            {
                return;
            }

            SetLoadingState(downloadManager, PanoramicDownloadManager.LoadState.ProcessingPoints);

            ClearPanoramicPoints();
            CurrentPackagePath = packagePath;
            CreatePanoramicPoints(folder);

            SetLoadingState(downloadManager, PanoramicDownloadManager.LoadState.Rendering);

            PanoramicPointsChanged?.Invoke();

            if (_areWaypointsRequested)
            {
                ConvertToWaypoints(_requestedWaypointsDefinition);
            }

            if (_panoramicPoints.Count > 0)
            {
                DisplayPanoramicContent(_panoramicPoints[0]);
            }
            else
            {
                Debug.LogWarning($"[Panorama] No panoramic images or videos found in {packagePath}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[Panorama] Failed to process panoramic package {packagePath}: {e.Message}");
        }
        finally
        {
            SetLoadingState(downloadManager, PanoramicDownloadManager.LoadState.Waiting);
        }
    }

    /// <summary>
    /// Shows a point: a video plays in the panoramic video player, an image becomes the sky.
    /// </summary>
    public void DisplayPanoramicContent(PanoramicPointBehaviour panoramicPoint)
    {
        if (panoramicPoint == null || panoramicPoint.PanoramicPoint == null)
        {
            return;
        }

        PanoramicVideoManager videoManager = PanoramicVideoManager.Instance;

        if (panoramicPoint.PanoramicPoint.Type == PanoramicPoint.MediaType.Video)
        {
            if (videoManager == null)
            {
                Debug.LogWarning("[Panorama] No panoramic video player to play " + panoramicPoint.ImagePath);
                return;
            }

            videoManager.PanoramicVideoPlayer.url = panoramicPoint.ImagePath;
            videoManager.Begin(panoramicPoint.PanoramicPoint.Name);
        }
        else
        {
            if (!LoadPanoramicImage(panoramicPoint))
            {
                Debug.LogWarning("[Panorama] Could not read panoramic image " + panoramicPoint.ImagePath);
                return;
            }

            if (videoManager != null && CurrentPanoramicPoint != null && CurrentPanoramicPoint.PanoramicPoint.Type == PanoramicPoint.MediaType.Video)
            {
                videoManager.Pause();
                videoManager.VideoPlaybackPanel.ClosePanel();
            }

            RenderSettings.skybox = panoramicPoint.PanoramicImage;
        }

        CurrentPanoramicPoint = panoramicPoint;
        PanoramicContentDisplayed?.Invoke(panoramicPoint);
    }

    /// <summary>
    /// Hands the points to the waypoints manager as panoramic waypoints, places a marker for each
    /// and lists them on the waypoints panel. Where the given definition has a waypoint of the
    /// same name, the point takes its place and view rotation. Packages read afterwards are
    /// handed over the same way.
    /// </summary>
    public List<Waypoint> ConvertToWaypoints(WaypointsDefinition waypointsDefinition)
    {
        _areWaypointsRequested = true;
        _requestedWaypointsDefinition = waypointsDefinition;

        List<Waypoint> waypoints = new List<Waypoint>();

        for (int i = 0; i < _panoramicPoints.Count; i++)
        {
            PanoramicPointBehaviour point = _panoramicPoints[i];
            Waypoint placed = FindWaypoint(waypointsDefinition, point.PanoramicPoint.Name);

            Vector3 position = placed != null ? placed.WaypointPosition : point.PanoramicPoint.Position;
            float rotation = placed != null ? placed.ViewRotation : point.PanoramicPoint.Rotation.y;
            string description = placed != null ? placed.Description : point.PanoramicPoint.FilePath;

            waypoints.Add(new PanoramicWaypoint(point.PanoramicPoint.Name, description, WaypointType.FeetPosition, position, rotation, point));
        }

        if (WaypointsManagerBase.Instance != null)
        {
            WaypointsManagerBase.Instance.OverrideWaypoints = waypoints;
            (WaypointsManagerBase.Instance.WaypointsPanel as WaypointsPanelBase)?.EnsureCorrectWaypointIdentifierRows(waypoints);
        }

        PlaceWaypointIndicators(waypoints);

        return waypoints;
    }

    /// <summary>
    /// One marker per waypoint, reusing the markers placed before; markers left over are
    /// disabled.
    /// </summary>
    private void PlaceWaypointIndicators(List<Waypoint> waypoints)
    {
        if (_waypointIndicatorPrefab == null)
        {
            return;
        }

        Transform parent = _panoramicPointsParent != null ? _panoramicPointsParent : transform;

        for (int i = 0; i < waypoints.Count; i++)
        {
            if (i >= _waypointIndicators.Count)
            {
                _waypointIndicators.Add(Instantiate(_waypointIndicatorPrefab, parent));
            }

            _waypointIndicators[i].SetWaypointDefinition(waypoints[i]);
        }

        for (int i = waypoints.Count; i < _waypointIndicators.Count; i++)
        {
            _waypointIndicators[i].Disable();
        }
    }

    /// <summary>
    /// Removes the points of the package shown last.
    /// </summary>
    public void ClearPanoramicPoints()
    {
        foreach (PanoramicPointBehaviour point in _panoramicPoints)
        {
            if (point != null)
            {
                Destroy(point.gameObject);
            }
        }

        _panoramicPoints.Clear();

        foreach (PanoramicWaypointIndicator indicator in _waypointIndicators)
        {
            if (indicator != null)
            {
                indicator.Disable();
            }
        }

        CurrentPanoramicPoint = null;
        CurrentPackagePath = null;
    }

    /// <summary>
    /// Unpacks into a temporary folder first, so a failed unpack never leaves a folder that looks
    /// complete.
    /// </summary>
    private static bool UnpackPackage(string packagePath, string folder)
    {
        if (Directory.Exists(folder))
        {
            return true;
        }

        if (!File.Exists(packagePath))
        {
            Debug.LogWarning($"[Panorama] Panoramic package not found: {packagePath}");
            return false;
        }

        string partialFolder = folder + ".partial";
        if (Directory.Exists(partialFolder))
        {
            Directory.Delete(partialFolder, true);
        }

        ZipFile.ExtractToDirectory(packagePath, partialFolder);
        Directory.Move(partialFolder, folder);
        return true;
    }

    private void CreatePanoramicPoints(string folder)
    {
        List<string> mediaFiles = new List<string>();
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (IsImageFile(file) || IsVideoFile(file))
            {
                mediaFiles.Add(file);
            }
        }
        mediaFiles.Sort(StringComparer.OrdinalIgnoreCase);

        Transform parent = _panoramicPointsParent != null ? _panoramicPointsParent : transform;

        for (int i = 0; i < mediaFiles.Count; i++)
        {
            string file = mediaFiles[i];

            PanoramicPoint point = new PanoramicPoint
            {
                Name = Path.GetFileNameWithoutExtension(file),
                FilePath = file,
                Type = IsVideoFile(file) ? PanoramicPoint.MediaType.Video : PanoramicPoint.MediaType.Image,
                Position = new Vector3(i * _waypointSpacing, 0f, 0f),
                Rotation = Vector3.zero,
                SuccessfullyRead = true
            };

            GameObject pointObject = new GameObject(point.Name);
            pointObject.transform.SetParent(parent, false);
            pointObject.transform.localPosition = point.Position;
            pointObject.transform.localEulerAngles = point.Rotation;

            PanoramicPointBehaviour behaviour = pointObject.AddComponent<PanoramicPointBehaviour>();
            behaviour.PanoramicPoint = point;
            behaviour.Index = i;
            behaviour.ImagePath = file;

            _panoramicPoints.Add(behaviour);
        }
    }

    /// <summary>
    /// Images are read when first shown, so a large tour is not held in memory all at once.
    /// </summary>
    private bool LoadPanoramicImage(PanoramicPointBehaviour point)
    {
        if (point.PanoramicImage != null)
        {
            return true;
        }

        if (!File.Exists(point.ImagePath))
        {
            point.PanoramicPoint.SuccessfullyRead = false;
            return false;
        }

        Texture2D texture = new Texture2D(2, 2);
        if (!texture.LoadImage(File.ReadAllBytes(point.ImagePath)))
        {
            point.PanoramicPoint.SuccessfullyRead = false;
            Destroy(texture);
            return false;
        }

        texture.name = point.PanoramicPoint.Name;
        point.PanoramicTexture = texture;

        Material material = _panoramicSkyboxMaterial != null ? new Material(_panoramicSkyboxMaterial) : new Material(Shader.Find("Skybox/Panoramic"));
        material.name = point.PanoramicPoint.Name;
        material.mainTexture = texture;
        point.PanoramicImage = material;

        return true;
    }

    private static Waypoint FindWaypoint(WaypointsDefinition waypointsDefinition, string name)
    {
        if (waypointsDefinition == null || waypointsDefinition.Waypoints == null)
        {
            return null;
        }

        foreach (Waypoint waypoint in waypointsDefinition.Waypoints)
        {
            if (waypoint != null && waypoint.Name == name)
            {
                return waypoint;
            }
        }

        return null;
    }

    private static void SetLoadingState(PanoramicDownloadManager downloadManager, PanoramicDownloadManager.LoadState state)
    {
        if (downloadManager != null)
        {
            downloadManager.LoadingState = state;
        }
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
