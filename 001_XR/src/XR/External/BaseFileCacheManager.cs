/*
 * Keeps a local file cache of CAD models, experiences, outputs, templates and the project and
 * model listings, all under the path of the server cache currently in use. File paths come from
 * the ServerCacheManager's CachePath. A cached file counts as fresh when its UTC last-write time
 * exactly equals the date the caller passes in, and that date is written onto the file after each
 * download. Downloads go through WebClientManager and hand it a callback that registers the
 * finished file with the ServerCacheManager. The [Obsolete] variants block on Task.Run(...).Wait()
 * or .Result, while the Async variants await. The shared _isDownloading and _progressStream fields
 * feed the IsDownloading and Progress properties.
 */
#pragma warning disable CS0618

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.ManageCache;
using XR.Utility;
using MainThreadInvoker = XR.General.MainThreadInvoker;
using VerboseDebug = XR.Utility.VerboseDebug;
using File = System.IO.File;
using BaseLicensingManager = XR.General.BaseLicensingManager;
using ServerCacheManager = XR.ManageCache.ServerCacheManager;

namespace XR.External
{
    public abstract class BaseFileCacheManager
    {
        /// <summary>
        /// Set to "&lt;path&gt;/cache" and passed to the ServerCacheManager as its root. Files
        /// lying directly in this folder belong to the old cache layout that
        /// IsOldCacheSystemDetected and ClearOldCacheSystem deal with.
        /// </summary>
        private readonly string _cachePath;
        private readonly string _persistentDataPath;
        /// <summary>
        /// Set to "&lt;path&gt;/libraries". It holds customMaterials.dat and is kept apart from the
        /// per-server cache folders.
        /// </summary>
        protected readonly string _altCachePath;
        private readonly string _customMaterialsFile;
        /// <summary>
        /// This is a single flag, not a count. Each request sets it before its download and clears
        /// it in a finally block, so when requests overlap, the first one to finish clears it.
        /// </summary>
        protected bool _isDownloading;
        /// <summary>
        /// Set only while a listing file is being deserialized, and reset to null in a finally
        /// block. Progress reads 0 whenever it is null.
        /// </summary>
        protected ProgressStream _progressStream;

        protected ServerCacheManager _serverCacheManager;

        /// <summary>
        /// Raised by ClearAllServerCaches, and by ClearServerCache only when the cleared cache is
        /// the one currently in use.
        /// </summary>
        public Action CacheCleared;
        public Action CacheChanged;

        /// <summary>
        /// DirectoryInfo.GetFiles is not recursive, so only loose files in the cache root count.
        /// The per-server subfolders alone never make this true.
        /// </summary>
        public bool IsOldCacheSystemDetected
        {
            get
            {
                var di = new DirectoryInfo(_cachePath);
                return di.GetFiles().Length != 0;
            }
        }

        public string LastChecksum => _serverCacheManager.LastChecksum;
        public bool HasCachedModels => _serverCacheManager.HasCachedModels;
        public bool HasCachedProjects => _serverCacheManager.HasCachedProjects;
        public string CachePath => _serverCacheManager.CachePath;
        public string CustomMaterialsFileFullPath => _customMaterialsFile;
        public bool IsDownloading => _isDownloading;
        /// <summary>
        /// Reports stream progress only while it is below 1. A finished stream and the case with no
        /// stream both read 0. For example, 0.4 gives 0.4, and 1.0 gives 0.0.
        /// </summary>
        public float Progress => _progressStream != null ? _progressStream.Progress < 1.0f ? _progressStream.Progress : 0.0f : 0.0f;
        public List<ServerCacheHandler> ServerCacheHandlers => _serverCacheManager.ServerCacheHandlers;
        public ServerCacheHandler CurrentServerCache => _serverCacheManager.CurrentServerCache;

        public List<ServerCacheHandler> AllCachesWithContent => _serverCacheManager.GetAllCachesWithContent();

        /// <summary>
        /// The two folders are created before the ServerCacheManager is built, so it can rely on
        /// the cache root existing. Directory.CreateDirectory also creates any missing parent
        /// folders of path.
        /// </summary>
        public BaseFileCacheManager(string path)
        {
            _cachePath = Path.Combine(path, "cache");
            _persistentDataPath = Application.persistentDataPath;

            _altCachePath = Path.Combine(path, "libraries");
            _customMaterialsFile = Path.Combine(_altCachePath, "customMaterials.dat");
            if (!Directory.Exists(_cachePath))
            {
                Directory.CreateDirectory(_cachePath);
            }

            if (!Directory.Exists(_altCachePath))
            {
                Directory.CreateDirectory(_altCachePath);
            }

            _serverCacheManager = new ServerCacheManager(this, _cachePath, _persistentDataPath);

            // Registers this manager with the licensing manager and subscribes to connection
            // changes, so that a new server connection switches the active server cache.
            BaseLicensingManager.Instance.SetCacheLinking(this);
            ApplicationManager.Instance.TVPConnectionChanged += TVPConnectionChanged;
        }

        ~BaseFileCacheManager()
        {
            ApplicationManager.Instance.TVPConnectionChanged -= TVPConnectionChanged;
        }

        /// <summary>
        /// The cache is switched only when the web client is enabled, the licence is valid and a
        /// host name is known. In every other case the current server cache stays as it is.
        /// </summary>
        public void TVPConnectionChanged()
        {
            var webClient = WebClientManager.Instance;
            if (webClient.IsEnabled && XR.General.BaseLicensingManager.Instance.IsValid)
            {
                if (!string.IsNullOrEmpty(webClient.HostName))
                {
                    ChangeServerCache(webClient.ServerID, webClient.HostName);
                }
            }
        }

        public void ChangeServerCache(Guid serverID, string serverAlias)
        {
            _serverCacheManager.UseServerCache(serverID, serverAlias);
        }

        public void ChangeServerCache(ServerCacheHandler serverCacheHandler)
        {
            _serverCacheManager.UseServerCache(serverCacheHandler);
        }

        public void ClearAllServerCaches()
        {
            _serverCacheManager.ClearAllServerCaches();
            CacheCleared?.Invoke();
        }

        public void ClearServerCache(ServerCacheHandler serverCacheHandler)
        {
            bool cacheCleared = false;
            // The comparison is made before the clear, so the event decision uses the cache that
            // was in use at the time of the call. Clearing another server's cache raises no event.
            if (_serverCacheManager.CurrentServerCache != null && _serverCacheManager.CurrentServerCache.ServerID == serverCacheHandler.ServerID)
            {
                cacheCleared = true;
            }

            _serverCacheManager.ClearServerCache(serverCacheHandler, true);
            if (cacheCleared)
            {
                CacheCleared?.Invoke();
            }
        }

        public List<CachedFile> GetListOfAllCachedFiles()
        {
            return _serverCacheManager.GetListOfAllCachedFiles();
        }

        public void GetTotals(out int fileCount, out int size)
        {
            _serverCacheManager.GetTotals(out fileCount, out size);
        }

        /// <summary>
        /// The model file is named only by the GUID, with no extension. It is reused only when its
        /// UTC write time equals date exactly. Otherwise the call blocks the calling thread until
        /// the download finishes, then stamps the file with date so that the next call with the
        /// same date is a cache hit. The result is the path with a final progress of 1.0, or null
        /// with -1.0.
        /// </summary>
        [Obsolete]
        public virtual string RequestCADModel(Guid id, DateTime date, Action<float> progressCallback = null)
        {
            var fileName = Path.Combine(CachePath, id.ToString());
            var alreadyDownloaded = false;
            // DateTime.ToUniversalTime leaves a Utc value unchanged and treats a Local or
            // Unspecified value as local time. For example, 10:00 local time at UTC+2 is compared
            // as 08:00 UTC.
            date = date.ToUniversalTime();

            if (File.Exists(fileName))
            {
                var fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                alreadyDownloaded = date == fileDate;
                if (alreadyDownloaded)
                {
                    VerboseDebug.Log($"File cached: {fileName}", LogType.Assert);
                }
                else
                {
                    VerboseDebug.Log($"File out of date: {fileName} ({fileDate} != {date}).", LogType.Assert);
                }
            }
            else
            {
                VerboseDebug.Log($"File not in cache: {fileName}", LogType.Assert);
            }

            if (alreadyDownloaded == false)
            {
                try
                {
                    _isDownloading = true;
                    // Runs inside the download call. The server's model record is fetched and
                    // registered only if the cache does not already know the model, so a
                    // re-download does not register it twice.
                    Action cacheDataCallback = () =>
                    {
                        if (!_serverCacheManager.IsModelCached(id.ToString()))
                        {
                            CADFile cadFile = GetModel(id, true);
                            CacheModelFile(cadFile, fileName);
                        }
                    };
                    // Progress<T> posts reports through the context it captured when it was
                    // created, and MainThreadInvoker then moves the user callback onto Unity's
                    // main thread.
                    var progress = progressCallback == null
                        ? null
                        : new Progress<float>(p => { MainThreadInvoker.Invoke(() => { progressCallback(p); }); });
                    // The token comes from a new source that is never cancelled, so this download
                    // cannot be stopped. Wait() blocks the caller until the download finishes.
                    Task.Run(() => WebClientManager.Instance.DownloadCADModelAsync(id, fileName, cacheDataCallback, progress, new CancellationTokenSource().Token)).Wait();
                    
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // Stamping the requested date makes the file match the freshness test
                            // on the next request. If the stamp fails, only a warning is logged
                            // and the next request downloads again.
                            new FileInfo(fileName).LastWriteTimeUtc = date;
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"[Cache] Exception setting date on file {fileName}: {e.Message}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Cache] Failed to download file: {fileName}");
                    }
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            // The returned path depends only on whether the file exists at this point, which
            // covers both a cache hit and a completed download.
            if (File.Exists(fileName))
            {
                progressCallback?.Invoke(1.0f);
                return fileName;
            }
            else
            {
                progressCallback?.Invoke(-1.0f);
                return null;
            }
        }

        /// <summary>
        /// Works like RequestCADModel but is awaitable and can be cancelled. On a cache hit it also
        /// fetches the model's CADFile and registers the existing file again, so the cache's record
        /// follows the current server data.
        /// </summary>
        public virtual async Task<string> RequestCADModelAsync(Guid id, DateTime date, CancellationToken cancellationToken, Action<float> progressCallback = null)
        {
            var fileName = Path.Combine(CachePath, id.ToString());
            var alreadyDownloaded = false;
            date = date.ToUniversalTime();

            if (File.Exists(fileName))
            {
                var fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                alreadyDownloaded = date == fileDate;
                if (alreadyDownloaded)
                {
                    VerboseDebug.Log($"File cached: {fileName}", LogType.Assert);
                }
                else
                {
                    VerboseDebug.Log($"File out of date: {fileName} ({fileDate} != {date}).", LogType.Assert);
                }
            }
            else
            {
                VerboseDebug.Log($"File not in cache: {fileName}", LogType.Assert);
            }

            if (alreadyDownloaded == false)
            {
                try
                {
                    _isDownloading = true;
                    // Because this lambda is typed as Action, the download call cannot await it.
                    // The model lookup and cache registration may finish after this method has
                    // returned, and a cancelled load skips the registration, as nothing could
                    // catch an exception from here.
                    Action cacheDataCallback = async () =>
                    {
                        if (!_serverCacheManager.IsModelCached(id.ToString()))
                        {
                            CADFile cadFile = await GetCADFileFromGUIDAsync(id);
                            if (cadFile != null && !cancellationToken.IsCancellationRequested)
                            {
                                CacheModelFile(cadFile, fileName);
                            }
                        }
                    };
                    IProgress<float> progress = progressCallback == null
                        ? null
                        : new Progress<float>(p => { MainThreadInvoker.Invoke(() => { progressCallback(p); }); });
                    // Task.Run moves the download off the calling thread. The caller's token is
                    // passed through so the download itself can stop early.
                    await Task.Run(() => WebClientManager.Instance.DownloadCADModelAsync(id, fileName, cacheDataCallback, progress, cancellationToken));

                    if (File.Exists(fileName))
                    {
                        // A cancelled download is discarded so that it is neither dated nor reported as complete
                        if (cancellationToken.IsCancellationRequested)
                        {
                            File.Delete(fileName);
                        }
                        else
                        {
                            try
                            {
                                new FileInfo(fileName).LastWriteTimeUtc = date;
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning($"[Cache] Exception setting date on file {fileName}: {e.Message}");
                            }
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Cache] Failed to download file: {fileName}");
                    }
                }
                finally
                {
                    _isDownloading = false;
                }
            }
            else
            {
                // WithCancellation lets the caller's token end the wait for the server lookup. The
                // file is registered only when a CADFile comes back.
                CADFile cadFile = await GetCADFileFromGUIDAsync(id).WithCancellation(cancellationToken);
                if (cadFile != null)
                {
                    CacheModelFile(cadFile, fileName);
                }
            }

            if (File.Exists(fileName))
            {
                progressCallback?.Invoke(1.0f);
                return fileName;
            }
            else
            {
                progressCallback?.Invoke(-1.0f);
                return null;
            }
        }

        /// <summary>
        /// The path is the experience name appended directly to the model GUID, with no separator.
        /// forceDownload skips the date match. An empty experienceID downloads by model ID and
        /// name, and any other ID downloads by experience ID. Exceptions are caught here, so the
        /// result depends only on whether the file exists afterwards.
        /// </summary>
        [Obsolete]
        public string RequestExperience(Guid modelID, string experienceName, Guid experienceID, DateTime date, bool forceDownload = false, Action<float> progressCallback = null)
        {
            var fileName = Path.Combine(CachePath, modelID.ToString() + experienceName);
            date = date.ToUniversalTime();
            var downloadFile = true;
            if (File.Exists(fileName))
            {
                var fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                if (fileDate == date)
                {
                    downloadFile = false;
                }
            }

            if (downloadFile || forceDownload)
            {
                try
                {
                    _isDownloading = true;

                    // The registration callback returns a Task, so the download call can await the
                    // registration of the experience.
                    Func<Task> cacheDataCallback = () => CacheExperienceFileAsync(modelID, experienceID, fileName);
                    IProgress<float> progress = progressCallback == null
                        ? null
                        : new Progress<float>(p => { MainThreadInvoker.Invoke(() => { progressCallback(p); }); });
                    if(experienceID== Guid.Empty)
                    {
                        Task.Run(() => WebClientManager.Instance.DownloadExperienceAsync(modelID, experienceName, fileName, cacheDataCallback, progress)).Wait();
                    }
                    else
                    {
                        Task.Run(() => WebClientManager.Instance.DownloadExperienceAsync(experienceID, fileName, cacheDataCallback, progress)).Wait();
                    }
                    
                    if (File.Exists(fileName))
                    {
                        // Stamps the requested server date so that later requests with the same
                        // date skip the download.
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                    else
                    {
                        Debug.LogWarning($"[Cache] Failed to download file: {fileName}");
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// This is the awaitable form of the date-checked RequestExperience. The freshness test,
        /// naming and choice between ID and name are the same.
        /// </summary>
        public async Task<string> RequestExperienceAsync(Guid modelID, string experienceName, Guid experienceID, DateTime date, bool forceDownload = false, Action<float> progressCallback = null)
        {
            var fileName = Path.Combine(CachePath, modelID.ToString() + experienceName);
            date = date.ToUniversalTime();
            var downloadFile = true;
            if (File.Exists(fileName))
            {
                var fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                if (fileDate == date)
                {
                    downloadFile = false;
                }
            }

            if (downloadFile || forceDownload)
            {
                try
                {
                    _isDownloading = true;

                    Func<Task> cacheDataCallback = () => CacheExperienceFileAsync(modelID, experienceID, fileName);
                    IProgress<float> progress = progressCallback == null
                        ? null
                        : new Progress<float>(p => { MainThreadInvoker.Invoke(() => { progressCallback(p); }); });
                    if (experienceID == Guid.Empty)
                    {
                        await WebClientManager.Instance.DownloadExperienceAsync(modelID, experienceName, fileName, cacheDataCallback, progress);
                    }
                    else
                    {
                        await WebClientManager.Instance.DownloadExperienceAsync(experienceID, fileName, cacheDataCallback, progress);
                    }

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                    else
                    {
                        Debug.LogWarning($"[Cache] Failed to download file: {fileName}");
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// The file is named by the output's GUID. On success it is registered as an output through
        /// CacheOutputFile. Unlike the model and experience requests, a missing file after download
        /// logs no warning.
        /// </summary>
        [Obsolete]
        public string RequestOutput(CADFile outputCADFile, DateTime date, bool forceDownload = false, Action<float> progressCallback = null)
        {
            var outputId = outputCADFile.Id;
            var fileName = Path.Combine(CachePath, outputId.ToString());
            date = date.ToUniversalTime();
            var downloadFile = true;
            if (File.Exists(fileName))
            {
                var fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                if (fileDate == date)
                {
                    downloadFile = false;
                }
            }

            if (downloadFile || forceDownload)
            {
                try
                {
                    _isDownloading = true;

                    Action cacheDataCallback = () => CacheOutputFile(outputCADFile, fileName);
                    IProgress<float> progress = progressCallback == null
                        ? null
                        : new Progress<float>(p => { MainThreadInvoker.Invoke(() => { progressCallback(p); }); });

                    // Blocks the caller until the download and its registration callback have
                    // finished. The progress callback is moved to the main thread as in
                    // RequestCADModel.
                    Task.Run(() => WebClientManager.Instance.DownloadOutputAsync(outputId, fileName, cacheDataCallback, progress)).Wait();

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// This is the awaitable form of RequestOutput, with the same freshness test and
        /// registration.
        /// </summary>
        public async Task<string> RequestOutputAsync(CADFile outputCADFile, DateTime date, bool forceDownload = false, Action<float> progressCallback = null)
        {
            var outputId = outputCADFile.Id;
            var fileName = Path.Combine(CachePath, outputId.ToString());
            date = date.ToUniversalTime();
            var downloadFile = true;
            if (File.Exists(fileName))
            {
                var fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                if (fileDate == date)
                {
                    downloadFile = false;
                }
            }

            if (downloadFile || forceDownload)
            {
                try
                {
                    _isDownloading = true;

                    Action cacheDataCallback = () => CacheOutputFile(outputCADFile, fileName);
                    // There is no MainThreadInvoker here. Progress<T> runs the callback on the
                    // synchronization context that was current when this line ran, which is the
                    // caller's context.
                    IProgress<float> progress = progressCallback == null
                        ? null
                        : new Progress<float>(progressCallback);

                    await WebClientManager.Instance.DownloadOutputAsync(outputId, fileName, cacheDataCallback, progress);

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// The file is named by the experience ID plus name. It is stamped with the current UTC
        /// time, not a server date, so its write time records when it was fetched.
        /// </summary>
        [Obsolete]
        public string RequestExperience(Guid modelID, Guid id, string name)
        {
            var fileName = Path.Combine(CachePath, id.ToString() + name);
            var downloadFile = true;
            // When working offline, a download is attempted only if the file is missing.
            // Online, it always downloads again.
            if (BaseLicensingManager.Instance.IsWorkingOffline)
            {
                downloadFile = !File.Exists(fileName);
            }

            if (downloadFile)
            {
                try
                {
                    _isDownloading = true;
                    Func<Task> cacheDataCallback = () => { return CacheExperienceFileAsync(modelID, id, fileName); };
                    Task.Run(() => WebClientManager.Instance.DownloadExperienceAsync(id, fileName, cacheDataCallback)).Wait();
                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = DateTime.UtcNow;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// This is the awaitable form of the ID-based RequestExperience, with the same offline rule
        /// and the same stamping with the current time.
        /// </summary>
        public async Task<string> RequestExperienceAsync(Guid modelID, Guid id, string name)
        {
            var fileName = Path.Combine(CachePath, id.ToString() + name);
            var downloadFile = true;
            if (BaseLicensingManager.Instance.IsWorkingOffline)
            {
                // When working offline, a download is attempted only if the file is missing.
                // Online, it always downloads again.
                downloadFile = !File.Exists(fileName);
            }

            if (downloadFile)
            {
                try
                {
                    _isDownloading = true;
                    Func<Task> cacheDataCallback = () => { return CacheExperienceFileAsync(modelID, id, fileName); };
                    await WebClientManager.Instance.DownloadExperienceAsync(id, fileName, cacheDataCallback);
                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = DateTime.UtcNow;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// The second element of the returned tuple is discarded, so a failed request shows only as
        /// the item data the web client returned.
        /// </summary>
        public async Task<MetaData.ItemData> RequestItemDataAsync(Guid id, string itemName)
        {
            try
            {
                _isDownloading = true;
                var (itemData, _) = await WebClientManager.Instance.RequestItemDataAsync(id, itemName);
                return itemData;
            }
            finally
            {
                _isDownloading = false;
            }
        }


        /// <summary>
        /// When a refresh is due, the old listing is deleted before the download. A failed download
        /// therefore leaves no projects file, and RequestProjectFolders then returns null.
        /// </summary>
        [Obsolete]
        public void DownloadProjects(bool forceRefresh)
        {
            var projectFile = _serverCacheManager.ProjectsFile;
            try
            {
                bool web = false;
                if (forceRefresh || !File.Exists(projectFile))
                {
                    web = true;
                }

                if (web)
                {
                    _isDownloading = true;
                    if (File.Exists(projectFile))
                    {
                        File.Delete(projectFile);
                    }

                    Task.Run(() => WebClientManager.Instance.DownloadProjectDataAsync(projectFile, new CancellationTokenSource().Token)).Wait();
                }
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// This is the awaitable form of DownloadProjects. The existing file is kept unless
        /// forceRefresh is set or the file is missing.
        /// </summary>
        public async Task DownloadProjectsAsync(bool forceRefresh, CancellationToken cancellationToken)
        {
            var projectFile = _serverCacheManager.ProjectsFile;
            try
            {
                var web = false;
                if (forceRefresh || !File.Exists(projectFile))
                {
                    web = true;
                }

                if (web)
                {
                    _isDownloading = true;
                    if (File.Exists(projectFile))
                    {
                        File.Delete(projectFile);
                    }

                    await WebClientManager.Instance.DownloadProjectDataAsync(projectFile, cancellationToken);
                }
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// Chooses between a forced download and a checksum comparison. Without forceRefresh and
        /// with the file present, the server checksum is fetched and a download happens when the
        /// stored checksum is empty, or when the server's checksum is non-empty and differs. For
        /// example, stored "A" and server "B" downloads, stored "A" and an empty server value keeps
        /// the file, and an empty stored value always downloads.
        /// </summary>
        public async Task DownloadModelsAsync(CancellationToken cancelToken, bool forceRefresh)
        {
            var getChecksumAsyncAfter = false;
            var modelFile = _serverCacheManager.ModelsFile;
            var currentChecksum = _serverCacheManager.LastChecksum;

            try
            {
                bool web = false;
                if (forceRefresh || !File.Exists(modelFile))
                {
                    web = true;
                    getChecksumAsyncAfter = true;
                }
                else
                {
                    var (checksum, error) = await GetModelDataChecksumAsync(cancelToken);
                    web = string.IsNullOrEmpty(currentChecksum) || (!string.IsNullOrEmpty(checksum) && currentChecksum != checksum);

                    // The fetched value is stored whatever it is, even when it is empty after a
                    // failed request.
                    _serverCacheManager.CurrentServerCache.UpdateChecksumValue(checksum);
                }

                if (web)
                {
                    _isDownloading = true;
                    if (File.Exists(modelFile))
                    {
                        File.Delete(modelFile);
                    }

                    await WebClientManager.Instance.DownloadAllModelDataAsync(modelFile, cancelToken);
                }
            }
            finally
            {
                _isDownloading = false;

                // A forced or first download has no checksum yet, so one is fetched after the
                // download. This runs in finally, so it also runs when the download throws. The
                // value is stored only when no error is reported.
                if (getChecksumAsyncAfter)
                {
                    var (checksum, error) = await GetModelDataChecksumAsync(cancelToken);

                    if (string.IsNullOrEmpty(error))
                    {
                        ChecksumObtainedCallback(checksum);
                    }
                    else
                    {
                        Debug.LogWarning("[Cache] failed to obtain checksum: " + error);
                    }
                }
            }
        }

        private async Task<(string checksum, string error)> GetModelDataChecksumAsync(CancellationToken cancellationToken)
        {
            return await WebClientManager.Instance.GetModelDataChecksumAsync(true, cancellationToken);
        }

        /// <summary>
        /// Reads the projects listing through a ProgressStream, so Progress shows how far the parse
        /// has got. The current ProjectFolderList format is tried first, with the legacy format as
        /// a fallback. The result is null when the file is missing or any step throws.
        /// </summary>
        public ProjectFolder[] RequestProjectFolders()
        {
            ProjectFolder[] folders = null;
            var projectsFile = _serverCacheManager.ProjectsFile;
            try
            {
                if (File.Exists(projectsFile))
                {
                    var fs = new FileStream(projectsFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var info = new FileInfo(projectsFile);
                    using (var progress = new ProgressStream(fs, info.Length))
                    {
                        if (progress != null)
                        {
                            _progressStream = progress;
                            // Setting XmlResolver to null stops the reader from fetching external
                            // resources named in the document.
                            XmlReader reader = new XmlTextReader(progress) { XmlResolver = null };
                            try
                            {
                                var deserializer = new XmlSerializer(typeof(ProjectFolderList));
                                // CanDeserialize checks whether the root element matches the type.
                                // The reader has already read from the stream by this point, so
                                // both branches rewind it to position 0 before deserializing.
                                if (deserializer.CanDeserialize(reader))
                                {
                                    progress.Position = 0;
                                    folders = (deserializer.Deserialize(progress) as ProjectFolderList)?.ProjectFolders;
                                }
                                else
                                {
                                    var legacyDeserializer = new XmlSerializer(typeof(ProjectFolderListLegacy));
                                    progress.Position = 0;

                                    folders = (legacyDeserializer.Deserialize(progress) as ProjectFolderListLegacy)?.ProjectFolders;
                                }
                            }
                            finally
                            {
                                _progressStream = null;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return folders;
        }

        public async Task<ProjectFolder[]> RequestProjectFoldersAsync(CancellationToken cancellationToken)
        {
            // The parse runs on the thread pool. With Task.Run, the token only prevents the work
            // from starting if it is already cancelled when the task is scheduled.
            return await Task.Run(RequestProjectFolders, cancellationToken);
        }

        /// <summary>
        /// Deserializes the cached model listing as an array of CADFile. It then calls
        /// SetExperienceReferences on each model, so a model and its experiences refer to one
        /// another. The result is null when the file is missing or unreadable.
        /// </summary>
        [Obsolete]
        public virtual CADFile[] RequestModels()
        {
            CADFile[] models = null;
            var modelsFile = _serverCacheManager.ModelsFile;

            try
            {
                if (File.Exists(modelsFile))
                {
                    var serializer = new XmlSerializer(typeof(CADFile[]));
                    var fs = new FileStream(modelsFile, FileMode.Open, FileAccess.Read,
                        FileShare.Read);
                    var info = new FileInfo(modelsFile);
                    using (var progress = new ProgressStream(fs, info.Length))
                    {
                        try
                        {
                            _progressStream = progress;

                            models = (CADFile[])serializer.Deserialize(progress);
                        }
                        finally
                        {
                            _progressStream = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (models != null)
            {
                foreach (var t in models)
                {
                    t.SetExperienceReferences();
                }
            }

            return models;
        }

        /// <summary>
        /// This is the awaitable form of RequestModels. The file read, the deserialization and the
        /// reference linking all run on the thread pool. The return inside the lambda only ends
        /// that lambda, and models is returned afterwards.
        /// </summary>
        public virtual async Task<CADFile[]> RequestModelsAsync()
        {
            CADFile[] models = null;

            try
            {
                await Task.Run(() =>
                {
                    var modelsFile = _serverCacheManager.ModelsFile;
                    if (File.Exists(modelsFile))
                    {
                        var serializer = new XmlSerializer(typeof(CADFile[]));
                        var fs = new FileStream(modelsFile, FileMode.Open, FileAccess.Read,
                            FileShare.Read);
                        var info = new FileInfo(modelsFile);
                        using (var progress = new ProgressStream(fs, info.Length))
                        {
                            try
                            {
                                _progressStream = progress;

                                models = (CADFile[])serializer.Deserialize(progress);
                                if (models != null)
                                {
                                    foreach (var t in models)
                                    {
                                        t.SetExperienceReferences();
                                    }
                                }

                                return;
                            }
                            finally
                            {
                                _progressStream = null;
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
            }

            return models;
        }

        /// <summary>
        /// Blocks on .Result until the web client answers. An error is logged but does not throw,
        /// so the caller receives whatever model came back, which may be null.
        /// </summary>
        [Obsolete]
        public CADFile GetModel(Guid modelGuid, bool includeThumbnail = false)
        {
            var (model, error) = Task.Run(() => WebClientManager.Instance.GetCADFileAsync(modelGuid, includeThumbnail)).Result;
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogError($"In GetModel, Error in acquiring model with GUID {modelGuid}, error = {error}");
            }

            return model;
        }

        public async Task<CADFile> GetModelAsync(Guid modelGuid, bool includeThumbnail = false)
        {
            var (model, error) = await WebClientManager.Instance.GetCADFileAsync(modelGuid, includeThumbnail);
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogError($"In GetModel, Error in acquiring model with GUID {modelGuid}, error = {error}");
            }

            return model;
        }

       

        /// <summary>
        /// There is no freshness check, so every call downloads again. The flag chooses between the
        /// instance file and the original file. The stamp is the UTC time taken before the download
        /// began.
        /// </summary>
        [Obsolete]
        public string RequestTemplate(Guid id, string name, bool isTemplateInstanceRequest)
        {
            var fileName = Path.Combine(CachePath, id.ToString() + name);
            var date = DateTime.UtcNow;
            try
            {
                _isDownloading = true;
                if (isTemplateInstanceRequest)
                {
                    Task.Run(() => WebClientManager.Instance.DownloadTemplateInstanceFileAsync(id, fileName)).Wait();
                }
                else
                {
                    Task.Run(() => WebClientManager.Instance.DownloadTemplateOriginalFileAsync(id, fileName)).Wait();
                }

                if (File.Exists(fileName))
                {
                    new FileInfo(fileName).LastWriteTimeUtc = date;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _isDownloading = false;
            }

            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// This is the awaitable form of RequestTemplate, with the same naming by ID plus name and
        /// the same stamp taken before the download.
        /// </summary>
        public async Task<string> RequestTemplateAsync(Guid id, string name, bool isTemplateInstanceRequest)
        {
            var fileName = Path.Combine(CachePath, id.ToString() + name);
            var date = DateTime.UtcNow;
            try
            {
                _isDownloading = true;
                if (isTemplateInstanceRequest)
                {
                    await WebClientManager.Instance.DownloadTemplateInstanceFileAsync(id, fileName);
                }
                else
                {
                    await WebClientManager.Instance.DownloadTemplateOriginalFileAsync(id, fileName);
                }

                if (File.Exists(fileName))
                {
                    new FileInfo(fileName).LastWriteTimeUtc = date;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _isDownloading = false;
            }

            return File.Exists(fileName) ? fileName : null;
        }
        
        /// <summary>
        /// A model whose first experience is scan data is looked up as a file named after the
        /// model's Name in CachePath. Every other model is looked up through the cache manager by
        /// its Id.
        /// </summary>
        public virtual bool GetFileCachedStatus(CADFile file)
        {
            if (file.Experiences != null && file.Experiences.Length > 0 && file.Experiences[0].ExperienceType == EExperienceType.ScanData)
            {
                return GetGenericIDCachedStatus(file.Name);
            }
            else
            {
                return GetCachedStatus(ManageCache.CachedFileType.Model, file.Id);
            }
        }

        public bool GetExperienceCachedStatus(Experience experience)
        {
            return GetCachedStatus(ManageCache.CachedFileType.Experience, experience.Id);
        }

        /// <summary>
        /// Checks only that the file exists. The file is not looked up in the cache manager's
        /// records.
        /// </summary>
        public bool GetGenericIDCachedStatus(string fileName)
        {
            var fileName2 = Path.Combine(CachePath, fileName);
            return File.Exists(fileName2);
        }

        /// <summary>
        /// Fetches the model through the paged listing manager. A lookup that fails, or returns no
        /// file and no error, gives null, and a warning is logged only when an error text is
        /// present.
        /// </summary>
        private async Task<CADFile> GetCADFileFromGUIDAsync(Guid modelId, bool includeThumbnail = false)
        {
            var results = await ModelSelect.BasePagedListingManager.Instance.AcquireIndividualCADFileAsync(modelId, true, false);

            if (results.CADFile != null)
            {
                return results.CADFile;
            }

            if (string.IsNullOrEmpty(results.Error) == false)
            {
                UnityEngine.Debug.LogWarning($"Failed to obtain CAD file (id={modelId}): {results.Error}");
            }
            return null;
        }

        public bool GetCachedStatus(ManageCache.CachedFileType cachedFileType, Guid id)
        {
            return _serverCacheManager.GetCachedStatus(cachedFileType, id.ToString());
        }

        /// <summary>
        /// Deletes the folder and everything in it. Any failure is logged, not thrown.
        /// </summary>
        public void DeleteCachedDirectory(string filePath)
        {
            if (Directory.Exists(filePath))
            {
                try
                {
                    Directory.Delete(filePath, true);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        public void DeleteCachedFileByID(ManageCache.CachedFileType cachedFileType, string id)
        {
            var cachedFile = _serverCacheManager.GetCachedFileByID(cachedFileType, id);

            DeleteCachedFile(cachedFile);
        }

        /// <summary>
        /// Removes the file from the cache manager's records before deleting it on disk. A null
        /// entry, for example an unknown ID passed to DeleteCachedFileByID, does nothing.
        /// </summary>
        public void DeleteCachedFile(ManageCache.CachedFile cachedFile)
        {
            if (cachedFile == null)
                return;

            _serverCacheManager.RemoveFromCachedUnderstanding(cachedFile);
            cachedFile.DeleteCachedFile();
        }

        public void ClearOldCacheSystem()
        {
            var di = new DirectoryInfo(_cachePath);
            //Delete all the files within the directory
            foreach (var fi in di.GetFiles())
            {
                fi.Delete();
            }

            // Delete any "child directories" that aren't custom server caches
            foreach (var subDir in di.GetDirectories())
            {
                if (_serverCacheManager.IsDirectoryServerCache(subDir) == false)
                {
                    subDir.Delete(true);
                }
            }

            // Runs after the folders are cleared, so the preferences left by the old layout are
            // removed together with its files.
            BaseLicensingManager.Instance.RemoveOldPlayerPrefs();
        }

        private void ChecksumObtainedCallback(string checksum)
        {
            _serverCacheManager.CurrentServerCache.UpdateChecksumValue(checksum);
        }
        
        /// <summary>
        /// Compares the cached file's UTC write time with the given date, with the same exact-match
        /// rule the Request methods use. A file the cache does not know reports false, not out of
        /// date.
        /// </summary>
        public bool IsOutOfDate(ManageCache.CachedFileType cachedFileType, string id, DateTime date)
        {
            ManageCache.CachedFile cachedFile = _serverCacheManager.GetCachedFileByID(cachedFileType, id);
            if (cachedFile != null)
            {
                FileInfo fi = new FileInfo(cachedFile.FilePath);
                return fi.LastWriteTimeUtc != date.ToUniversalTime();
            }
            return false;
        }

        public CADFile GetKnownCADFileFromGUID(Guid modelId)
        {
            return _serverCacheManager.GetModelByID(modelId.ToString());
        }

        /// <summary>
        /// Does nothing when the download produced no file. The record takes the file's local-time
        /// LastWriteTime, not the UTC value used for the freshness checks.
        /// </summary>
        private void CacheModelFile(CADFile cadFile, string filePath)
        {
            if (!File.Exists(filePath))
                return;

            ManageCache.ModelCachedFile modelCachedFile = new ManageCache.ModelCachedFile(new FileInfo(filePath).LastWriteTime, cadFile, filePath);
            _serverCacheManager.AddToCachedUnderstanding(modelCachedFile);
        }

        private void CacheOutputFile(CADFile cadFile, string filePath)
        {
            if (!File.Exists(filePath))
                return;

            ManageCache.OutputCachedFile outputCachedFile = new ManageCache.OutputCachedFile(new FileInfo(filePath).LastWriteTime, cadFile, filePath);
            _serverCacheManager.AddToCachedUnderstanding(outputCachedFile);
        }

        /// <summary>
        /// Looks for the parent model in the cache manager's records first and asks the server only
        /// when it is not found. The experience is then found by ID on that model and registered
        /// together with it.
        /// </summary>
        [Obsolete]
        private void CacheExperienceFile(Guid modelID, Guid experienceID, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            CADFile modelCADFile = null;
            modelCADFile = _serverCacheManager.GetModelByID(modelID.ToString());

            var fileInfo = new FileInfo(filePath);
            if (modelCADFile == null)
            {
                modelCADFile = GetModel(modelID, true);
            }

            if (modelCADFile != null)
            {
                Experience experience = modelCADFile.GetExperienceByID(experienceID);

                ManageCache.ExperienceCachedFile experienceCachedFile = new ManageCache.ExperienceCachedFile(fileInfo.LastWriteTime, experience, modelCADFile, CachePath, filePath);
                _serverCacheManager.AddToCachedUnderstanding(experienceCachedFile);
            }
            else
            {
                UnityEngine.Debug.LogError("No CADFile Understanding");
            }
        }

        /// <summary>
        /// This is the awaitable form of the experience registration used as the download callback.
        /// A model missing from the cache is fetched with GetCADFileFromGUIDAsync, and when no
        /// model is found an error is logged and nothing is registered.
        /// </summary>
        private async Task CacheExperienceFileAsync(Guid modelID, Guid experienceID, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            UnityEngine.Debug.Log($"Looking for cached model, id={modelID}");
            CADFile modelCADFile = null;
            modelCADFile = _serverCacheManager.GetModelByID(modelID.ToString());

            var fileInfo = new FileInfo(filePath);
            if (modelCADFile == null)
            {
                modelCADFile = await GetCADFileFromGUIDAsync(modelID, true);
            }

            if (modelCADFile != null)
            {
                Experience experience = modelCADFile.GetExperienceByID(experienceID);

                ManageCache.ExperienceCachedFile experienceCachedFile = new ManageCache.ExperienceCachedFile(fileInfo.LastWriteTime, experience, modelCADFile, CachePath, filePath);
                _serverCacheManager.AddToCachedUnderstanding(experienceCachedFile);
            }
            else
            {
                UnityEngine.Debug.LogError("No CADFile Understanding");
            }
        }
    }
}
