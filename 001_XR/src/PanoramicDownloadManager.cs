/*
 * Fetches a panorama package into the file at PackagePath and hands it to PanoramicManager once it
 * is complete. ForceStart runs the OpenPanoramicPackageFile coroutine. That coroutine starts a
 * background download when the cache flag is off and the file is missing or the wrong size, then
 * polls the file until its length equals the expected FileSize. During a download,
 * UpdateProgressPanel also polls the file and feeds the progress indicator. The flags
 * _downloadFailed and _cancelDownload are shared between the worker's completion handler and both
 * polling loops. The completion flag is picked up in Update, which passes the package on.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Threading.Tasks;

using UnityEngine;

using XR.General;
using XR.External;

using Debug     = UnityEngine.Debug;

public class PanoramicDownloadManager : MonoBehaviour
{
    public static  PanoramicDownloadManager Instance            { get; private set; }

    /// <summary>
    /// Shared flags: _cancelDownload ends the progress polling, _downloadFailed ends every wait,
    /// and _panoramicPackageDownloadComplete tells Update to pass the package on.
    /// </summary>
    private bool    _cancelDownload = false;
    private bool    _panoramicPackageDownloadComplete = false;
    private bool    _downloadFailed = false;

    public  string  PackagePath
    {
        get { return _packagePath; }
        set { _packagePath = value; }
    }
    private string  _packagePath;

    public  LoadState LoadingState { get; set; }

    public enum LoadState
    {
        Waiting,
        LoadingFile,
        ProcessingPoints,
        Rendering,
        Downloading,
    }

    private CADFile _panoramaPackageContainer;
    public CADFile PanoramaPackageFileContainer
    {
        get { return _panoramaPackageContainer; }
        set { _panoramaPackageContainer = value; }
    }

    /// <summary>
    /// PackagePath and PanoramaPackageFileContainer must be set first, because the coroutine reads
    /// both.
    /// </summary>
    public void ForceStart()
    {
        StartCoroutine(OpenPanoramicPackageFile());
    }

    public void DownloadPanoramicPackageFile()
    {
        // Show progress screen
        InteractionMenuManager.Instance.ProgressIndicatorInterface.ShowProgress($"Downloading {_panoramaPackageContainer.Name}");
        InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(0f);

        // Start tracking the file progress
        StartCoroutine(UpdateProgressPanel(_panoramaPackageContainer.FileSize));

        // RequestPanorama runs on a worker thread while the two coroutines keep polling the file
        // on disk.
        BackgroundWorker workerThread = new BackgroundWorker();
        workerThread.DoWork += (s, e) =>
        {
            e.Result = Managers.Get<FileCacheManager>().RequestPanorama(PanoramicFileFromCADFile(_panoramaPackageContainer));
        };
        // RequestPanorama gives null when no package was downloaded, and a package that ended at
        // another size than expected is not whole either; the waits end and the progress panel is
        // closed.
        workerThread.RunWorkerCompleted += (s, e) =>
        {
            // A file that is present but whose length differs from FileSize counts as a failure.
            // The indicator is set to full so that it closes.
            if (e.Error != null || e.Result == null || new FileInfo((string)e.Result).Length != _panoramaPackageContainer.FileSize)
            {
                Debug.LogError($"Panorama download failed: {e.Error?.Message ?? _panoramaPackageContainer.Name}");
                _downloadFailed = true;
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1f);
            }
        };
        workerThread.RunWorkerAsync();
    }

    /// <summary>
    /// Blocks the calling thread until the package download task finishes. MainThreadInvoker sends
    /// each progress value to the main thread.
    /// </summary>
    [Obsolete]
    public void DownloadPanoramaFileToCache(PanoramicFile file, Action cacheDataCallback, Action<float> progressCallback = null)
    {
        var progress = progressCallback is null ? null : new Progress<float>(p =>
        {
            MainThreadInvoker.Invoke(() =>
            {
                progressCallback(p);
            });
        });

        Task.Run(() => WebClientManager.Instance.DownloadPanoramaPackageAsync(file.Id, _packagePath, cacheDataCallback, progress)).Wait();
    }

    /// <summary>
    /// Works the same as the blocking version, but the caller awaits the download instead of
    /// waiting on it.
    /// </summary>
    public async Task DownloadPanoramaFileToCacheAsync(PanoramicFile file, Action cacheDataCallback, Action<float> progressCallback = null)
    {
        var progress = progressCallback is null ? null : new Progress<float>(p =>
        {
            MainThreadInvoker.Invoke(() =>
            {
                progressCallback(p);
            });
        });

        await WebClientManager.Instance.DownloadPanoramaPackageAsync(file.Id, _packagePath, cacheDataCallback, progress);
    }

    public void CancelAll()
    {
        CancelDownload();
    }

    /// <summary>
    /// Only sets the flag. Within this class, only UpdateProgressPanel reads it, and the flag ends
    /// that method's polling loop.
    /// </summary>
    public void CancelDownload()
    {
        if (!_cancelDownload)
        {
            _cancelDownload = true;
        }
    }

    /// <summary>
    /// Adds ".exp" to the name and attaches a single PanoramicImages experience, so that a panorama
    /// can be listed like a CAD file. For example, "Site" becomes "Site.exp".
    /// </summary>
    public static CADFile CADFileFromPanoramic(PanoramicFile panoramic)
    {
        CADFile cadFile       = new CADFile();

        cadFile.FileSize      = panoramic.FileSize;
        cadFile.Id            = panoramic.Id;
        cadFile.Name          = panoramic.Name + ".exp";
        cadFile.Folder        = panoramic.Folder;
        cadFile.FolderId      = panoramic.FolderId;
        cadFile.Experiences   = new Experience[] { new Experience() { Type = "PanoramicImages", Name = panoramic.Name } };
        cadFile.ModifiedDate  = panoramic.ModifiedDate;
        cadFile.IsPanoramic   = true;

        return cadFile;
    }

    public static PanoramicFile PanoramicFileFromCADFile(CADFile cadFile)
    {
        string name = cadFile.Name;
        if (name.EndsWith(".exp"))
        {
            // The name is cut at the first ".exp". For example, "Site.exp" gives back "Site", and
            // "a.exp.exp" gives "a".
            name = name.Substring(0, name.IndexOf(".exp"));
        }

        return new PanoramicFile()
        {
            Id = cadFile.Id,
            Name = name,
            FileSize = cadFile.FileSize,
            Folder = cadFile.Folder,
            FolderId = cadFile.FolderId,
            ModifiedDate = cadFile.ModifiedDate
        };
    }

    /// <summary>
    /// This sets the flag that Update reads, so processing of the package begins on the next frame.
    /// </summary>
    private void OnFileReadCompleted()
    {
        Debug.Log("In OnFileReadCompleted");
        _panoramicPackageDownloadComplete = true;

        // Refresh select model panel
        InteractionMenuManager.Instance.SelectModelViewModel.RefreshView();
    }

    private IEnumerator UpdateProgressPanel(long fileSize)
    {
        bool downloadFinished = false;

        // Both sizes are divided by the same factor, so percComplete comes out as a fraction from
        // 0 to 1. For example, with a FileSize of 5,000,000 and 2,500,000 bytes on disk, the
        // values are 25 / 50 = 0.5.
        float hundredPercent = fileSize / 100000f;

        while(!_cancelDownload && !downloadFinished && !_downloadFailed)
        {
            // While the file does not yet exist, the loop waits 0.1 seconds and checks again.
            if (File.Exists(_packagePath))
            {
                FileInfo packageInfo = new FileInfo(_packagePath);
                long currentFileSize = packageInfo.Length;
                float percComplete = (currentFileSize / 100000f) / hundredPercent;

                // update progress panel
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(percComplete);

                // Only an exact size match ends the loop; apart from that, cancellation or a failed
                // download stops it.
                if (currentFileSize == fileSize)
                {
                    InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1f);
                    downloadFinished = true;
                    break;
                }

                // Poll file every 1/10th of a second for updated size
                yield return new WaitForSeconds(.1f);
            }
            else
            {
                yield return new WaitForSeconds(.1f);
            }
        }
    }

    /// <summary>
    /// The wait loops yield before they test their condition, so even a file that is already
    /// complete waits about one second before OnFileReadCompleted runs.
    /// </summary>
    private IEnumerator OpenPanoramicPackageFile()
    {
        // When the cache flag is set, the download and the waits are skipped, and the package at
        // _packagePath is processed directly.
        if (!ApplicationManager.Instance.FoundPanoramaInCache)
        {
            _downloadFailed = false;
            FileInfo panoramicPackage = new FileInfo(_packagePath);
            if (File.Exists(_packagePath))
            {
                // An existing file of the right size is used as it is, without a new download.
                if(panoramicPackage.Length != _panoramaPackageContainer.FileSize)
                {
                    DownloadPanoramicPackageFile();
                }
            }
            else
            {
                DownloadPanoramicPackageFile();
            }

            // Wait until file exists
            do
            {
                // A new FileInfo is created on each pass, because Exists holds the state from when
                // the object was made.
                panoramicPackage = new FileInfo(_packagePath);
                yield return new WaitForSeconds(.5f);
            }
            while(!panoramicPackage.Exists && !_downloadFailed);

            // Wait until file size is complete
            do
            {
                // Refresh reloads Length so that the size comparison sees new writes.
                panoramicPackage.Refresh();
                yield return new WaitForSeconds(.5f);
            }
            while(!_downloadFailed && panoramicPackage.Length != _panoramaPackageContainer.FileSize);

            // If the download failed, OnFileReadCompleted is not called, so Update never processes
            // a partial file.
            if (_downloadFailed)
            {
                yield break;
            }
        }
        OnFileReadCompleted();
    }

    #region MonoBehaviour Functions

    private void OnApplicationQuit()
    {
        CancelAll();
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        CancelAll();
    }

    private void Update()
    {
        // The flag is cleared before the call so that the package is processed only once for each
        // completion.
        if (_panoramicPackageDownloadComplete)
        {
            _panoramicPackageDownloadComplete = false;
            PanoramicManager.Instance.ProcessPanoramicPackage(_packagePath);
        }
    }
    #endregion
}
