/*
 * Downloads guides, guide media and panoramic packages into the local cache, and reads the cached
 * guide list, panoramic list and scene colours back from XML. The guide, media and panorama
 * requests share one path: skip the download when the cached file exists with a write time equal
 * to the item's modified date in UTC; otherwise download, stamp the file with that date so the
 * next request matches, and return the path or null. Guides and panoramas also register the
 * finished file with _serverCacheManager through a Cache... callback. _isDownloading is raised
 * around each download and cleared in finally. Most XML readers set _progressStream while
 * deserializing and return null when the file is missing or unreadable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;
using XR.General;
using XR.ManageCache;

namespace XR.External
{
    public class FileCacheManager : BaseFileCacheManager
    {
        private readonly string _sceneColoursFile;

        public FileCacheManager(string path) : base(path)
        {
            _sceneColoursFile = Path.Combine(_altCachePath, "sceneColours.dat");
        }

        /// <summary>
        /// Both flags are read from _serverCacheManager; LoadPanoramicSelection uses
        /// HasCachedPanoramics to decide whether a cache-only load is possible.
        /// </summary>
        public bool HasCachedGuides => _serverCacheManager.HasCachedGuides;
        public bool HasCachedPanoramics => _serverCacheManager.HasCachedPanoramics;

        /// <summary>
        /// Blocking version of RequestGuideAsync: it waits on the download with
        /// Task.Run(...).Wait(), so the calling thread is held until the download ends. Returns the
        /// cached path, or null when no file exists afterwards.
        /// </summary>
        [Obsolete]
        public string RequestGuide(Guide guide, Action<float> progressCallback = null)
        {
            Guid id = guide.Id;
            // The cache path is built from the guide Id alone, so a newer version of the same
            // guide is downloaded to the same path.
            string fileName = Path.Combine(CachePath, id.ToString());

            DateTime date = guide.ModifiedDate.ToUniversalTime();

            bool download = true;
            // Freshness test: an existing file whose UTC write time equals the guide's
            // ModifiedDate in UTC counts as current. Any other time, earlier or later, triggers a
            // new download. For example, a file stamped by an earlier request for the same
            // ModifiedDate is reused without going to the network.
            if (File.Exists(fileName) && new FileInfo(fileName).LastWriteTimeUtc == date)
            {
                download = false;
            }

            if (download)
            {
                try
                {
                    _isDownloading = true;
                    // Passed to the download so the finished file is registered with the server
                    // cache manager; CacheGuideFile does nothing if the file is absent.
                    void CacheDataCallback() => CacheGuideFile(guide, fileName);

                    // With no callback, no IProgress is created. Otherwise each report is handed
                    // to MainThreadInvoker, so the caller's callback runs on the main thread.
                    IProgress<float> progress = progressCallback == null ? (IProgress<float>) null : new Progress<float>(p => MainThreadInvoker.Invoke(() => progressCallback(p)));
                    // Wait() surfaces download failures as AggregateException, which the empty
                    // catch below swallows; the result then depends only on whether the file
                    // exists.
                    Task.Run(() => WebClientManager.Instance.DownloadGuideAsync(id, fileName, CacheDataCallback, progress)).Wait();

                    if (File.Exists(fileName))
                    {
                        // Stamping the write time with the guide's date is what lets the freshness
                        // test above skip the next download.
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception) { }
                finally { _isDownloading = false; }
            }

            // Returns null both when the download threw and when it finished without producing a
            // file.
            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }

        /// <summary>
        /// Awaitable counterpart of RequestGuide with the same freshness test, date stamping and
        /// registration callback. Exceptions from the download are swallowed, and the result is the
        /// path or null.
        /// </summary>
        public async Task<string> RequestGuideAsync(Guide guide, Action<float> progressCallback = null)
        {
            Guid id = guide.Id;
            string fileName = Path.Combine(CachePath, id.ToString());

            DateTime date = guide.ModifiedDate.ToUniversalTime();

            bool download = true;
            if (File.Exists(fileName) && new FileInfo(fileName).LastWriteTimeUtc == date)
            {
                download = false;
            }

            if (download)
            {
                try
                {
                    _isDownloading = true;

                    void CacheDataCallback() => CacheGuideFile(guide, fileName);
                    IProgress<float> progress = progressCallback == null ? (IProgress<float>) null : new Progress<float>(p => MainThreadInvoker.Invoke(() => progressCallback(p)));

                    await WebClientManager.Instance.DownloadGuideAsync(id, fileName, CacheDataCallback, progress);

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception) { }
                finally { _isDownloading = false; }
            }

            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }

        /// <summary>
        /// The media path joins the guide Id and the name with no separator; for example, an Id
        /// followed by "photo.png" gives "&lt;CachePath&gt;/&lt;Id&gt;photo.png". It uses the same
        /// freshness test as guides, but the file is not registered with the server cache manager
        /// and no progress is reported.
        /// </summary>
        public string RequestGuideMedia(Guid id, string name, DateTime date)
        {
            string fileName = Path.Combine(CachePath, id + name);

            date = date.ToUniversalTime();

            bool download = true;
            if (File.Exists(fileName) && new FileInfo(fileName).LastWriteTimeUtc == date)
            {
                download = false;
            }

            if (download)
            {
                try
                {
                    _isDownloading = true;
                    // Blocks the calling thread until the media download completes; any failure is
                    // swallowed by the catch below.
                    Task.Run(async () => await WebClientManager.Instance.DownloadNonProcMediaAsync(id, fileName)).Wait();

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception) { }
                finally
                {
                    _isDownloading = false;
                }
            }

            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }

        [Obsolete]
        public string RequestPanorama(PanoramicFile file, bool forceDownload = false, Action<float> progressCallback = null)
        {
            // The package path and the image folder come from the same name. Name "Lobby" gives
            // "<CachePath>/Lobby.exp" and folder "<CachePath>/Lobby". Name "Lobby.jpg" gives
            // "<CachePath>/Lobby.jpg.exp" and folder "<CachePath>/Lobby".
            string fileName = Path.Combine(CachePath, file.Name + ".exp");
            string panoramaImageFolder = CachePath + "/" + Path.GetFileNameWithoutExtension(file.Name);

            DateTime date = file.ModifiedDate.ToUniversalTime();

            bool download = true;
            if (File.Exists(fileName) && new FileInfo(fileName).LastWriteTimeUtc == date)
            {
                download = false;
            }

            // forceDownload bypasses the freshness test and downloads even when the cached package
            // is current.
            if (download || forceDownload)
            {
                try
                {
                    _isDownloading = true;
                    void CacheDataCallback() { CachePanoramicFile(file, fileName); }

                    // PackagePath is state on the shared PanoramicDownloadManager instance and
                    // must be set before the download call that writes the package.
                    PanoramicDownloadManager manager = PanoramicDownloadManager.Instance;
                    manager.PackagePath = fileName;
                    manager.DownloadPanoramaFileToCache(file, CacheDataCallback, progressCallback);

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception) { }
                finally
                {
                    _isDownloading = false;
                }
            }
            else if (!Directory.Exists(panoramaImageFolder))
            {
                // When the package is current but its image folder is missing, the package is
                // processed again rather than downloaded. The path passed is the folder plus
                // ".exp", which matches fileName only when Name has no extension.
                PanoramicManager.Instance.ProcessPanoramicPackage(panoramaImageFolder + ".exp", false);
            }

            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }

        /// <summary>
        /// Awaitable counterpart of RequestPanorama, with the same paths, the same forceDownload
        /// rule, the same reprocessing of a missing image folder and the same swallowing of
        /// download errors.
        /// </summary>
        public async Task<string> RequestPanoramaAsync(PanoramicFile file, bool forceDownload = false, Action<float> progressCallback = null)
        {
            string fileName = Path.Combine(CachePath, file.Name + ".exp");
            string panoramaImageFolder = CachePath + "/" + Path.GetFileNameWithoutExtension(file.Name);

            DateTime date = file.ModifiedDate.ToUniversalTime();

            bool download = true;
            if (File.Exists(fileName) && new FileInfo(fileName).LastWriteTimeUtc == date)
            {
                download = false;
            }

            if (download || forceDownload)
            {
                try
                {
                    _isDownloading = true;
                    void CacheDataCallback() { CachePanoramicFile(file, fileName); }

                    PanoramicDownloadManager manager = PanoramicDownloadManager.Instance;
                    manager.PackagePath = fileName;
                    await manager.DownloadPanoramaFileToCacheAsync(file, CacheDataCallback, progressCallback);

                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                }
                catch (Exception) { }
                finally { _isDownloading = false; }
            }
            else if (!Directory.Exists(panoramaImageFolder))
            {
                PanoramicManager.Instance.ProcessPanoramicPackage(panoramaImageFolder + ".exp", false);
            }

            // Null when no package file exists after the steps above.
            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// Downloads the guide listing into _serverCacheManager.GuidesFile and blocks until it
        /// finishes. Unlike the per-item requests there is no catch: a failure reaches the caller
        /// wrapped in AggregateException, after _isDownloading has been cleared.
        /// </summary>
        public void DownloadGuides(bool forceRefresh)
        {
            string fileName = _serverCacheManager.GuidesFile;
            try
            {
                _isDownloading = true;
                Task.Run(async () => await WebClientManager.Instance.DownloadGuidesAsync(fileName)).Wait();
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// Same as DownloadGuides, but for the panoramic listing, written to PanoramasFile, which
        /// RequestPanoramics and RequestImages later parse.
        /// </summary>
        public void DownloadPanoramics(bool forceRefresh)
        {
            string fileName = _serverCacheManager.PanoramasFile;
            try
            {
                _isDownloading = true;
                Task.Run(async () => await WebClientManager.Instance.DownloadPanoramicDataAsync(fileName)).Wait();
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// A null or empty array deletes the saved file instead of writing an empty list, so
        /// GetSceneColours then returns null. Any other array replaces the whole file, because
        /// FileMode.Create truncates it.
        /// </summary>
        public void SaveCustomSceneColours(SceneColoursDefinition[] sceneColours)
        {
            try
            {
                if (sceneColours == null || sceneColours.Length < 1)
                {
                    if (File.Exists(_sceneColoursFile))
                    {
                        File.Delete(_sceneColoursFile);
                    }
                }
                else
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SceneColoursDefinition[]));
                    using FileStream stream = new FileStream(_sceneColoursFile, FileMode.Create);
                    serializer.Serialize(stream, sceneColours);
                }
            }
            finally
            {
                // Being in finally, the warning is logged whether the write or delete succeeded or
                // threw; an exception still propagates, since there is no catch.
                Debug.LogWarning("Saved Custom Scene Colours to file cache");
            }
        }

        /// <summary>
        /// Parses the guide listing saved by DownloadGuides; returns null if the file is missing or
        /// if any read or parse error occurs.
        /// </summary>
        public Guide[] RequestGuides()
        {
            Guide[] guides = null;

            string fileName = _serverCacheManager.GuidesFile;

            try
            {
                if (File.Exists(fileName))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Guide[]));

                    using (FileStream origStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (ProgressStream progressStream = new ProgressStream(origStream, new FileInfo(fileName).Length))
                    {
                        try
                        {
                            // _progressStream points at this stream only while deserializing. It
                            // is cleared in finally before the using blocks dispose the stream.
                            _progressStream = progressStream;
                            guides = (Guide[]) serializer.Deserialize(progressStream);
                        }
                        finally
                        {
                            _progressStream = null;
                        }
                    }
                }
            }
            catch (Exception) { }
            return guides;
        }

        /// <summary>
        /// Parses the panoramic listing into PanoramicFile objects, one per element and in order.
        /// Returns null when the file is missing, unreadable or has no NonProcFile elements.
        /// </summary>
        public PanoramicFile[] RequestPanoramics()
        {
            PanoramicFile[] panoramicFiles = null;

            string fileName = _serverCacheManager.PanoramasFile;

            try
            {
                if (File.Exists(fileName))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PanoramicPackageXMLHandler));

                    using (FileStream origStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (ProgressStream progressStream = new ProgressStream(origStream, new FileInfo(fileName).Length))
                    {
                        try
                        {
                            _progressStream = progressStream;
                            PanoramicPackageXMLHandler nonProcList = (PanoramicPackageXMLHandler) serializer.Deserialize(progressStream);
                            if (nonProcList.NonProcFile != null)
                            {
                                panoramicFiles = new PanoramicFile[nonProcList.NonProcFile.Length];

                                int i = 0;
                                foreach (PanoramicPackageXMLElement element in nonProcList.NonProcFile)
                                {
                                    panoramicFiles[i++] = new PanoramicFile
                                    {
                                        Id = element.Id,
                                        Name = element.Name,
                                        FileSize = element.FileSize,
                                        Folder = element.Folder,
                                        FolderId = element.FolderId,
                                        ModifiedDate = element.ModifiedDate
                                    };
                                }
                            }
                        }
                        finally
                        {
                            _progressStream = null;
                        }
                    }
                }
            }
            catch (Exception) { }

            return panoramicFiles;
        }

        /// <summary>
        /// Reads the same panoramic listing as RequestPanoramics, but wraps each element as a
        /// CADFile whose Name gains ".exp" and whose single Experience has type "PanoramicImages".
        /// Returns an empty list, not null, when the file is missing or cannot be parsed. No
        /// progress stream is set here.
        /// </summary>
        public List<CADFile> RequestImages()
        {
            List<CADFile> Images = new List<CADFile>();
            XmlSerializer serializer = new XmlSerializer(typeof(PanoramicPackageXMLHandler));
            string fileName = _serverCacheManager.PanoramasFile;
            try
            {
                if (File.Exists(fileName))
                {
                    using (FileStream stream = new FileStream(fileName, FileMode.Open))
                    {
                        PanoramicPackageXMLHandler nonProcList = (PanoramicPackageXMLHandler) serializer.Deserialize(stream);
                        if (nonProcList.NonProcFile != null)
                        {
                            foreach (PanoramicPackageXMLElement element in nonProcList.NonProcFile)
                            {
                                Images.Add(new CADFile
                                {
                                    FileSize = element.FileSize,
                                    Id = element.Id,
                                    Name = element.Name + ".exp",
                                    Folder = element.Folder,
                                    Experiences = new Experience[]
                                    {
                                        new Experience
                                        {
                                            Type = "PanoramicImages",
                                            Name = element.Name
                                        }
                                    },
                                    ModifiedDate = element.ModifiedDate
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return Images;
        }

        /// <summary>
        /// Loads the colours saved by SaveCustomSceneColours; returns null when none are saved or
        /// the file cannot be read.
        /// </summary>
        public SceneColoursDefinition[] GetSceneColours()
        {
            SceneColoursDefinition[] sceneColours = null;
            try
            {
                if (File.Exists(_sceneColoursFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SceneColoursDefinition[]));
                    using (FileStream origStream = new FileStream(_sceneColoursFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (ProgressStream progressStream = new ProgressStream(origStream, new FileInfo(_sceneColoursFile).Length))
                    {
                        try
                        {
                            _progressStream = progressStream;
                            sceneColours = (SceneColoursDefinition[]) serializer.Deserialize(progressStream);
                        }
                        finally
                        {
                            _progressStream = null;
                        }
                    }
                }
            }
            catch (Exception) { }

            return sceneColours;
        }

        /// <summary>
        /// Order matters here. A file with a Guide is checked as a guide even if IsPanoramic is
        /// set; panoramic files are looked up by Name; only the rest fall through to the base model
        /// check. IsPanoramic is CADFile's own field, which hides the base member.
        /// </summary>
        public override bool GetFileCachedStatus(CADFile file)
        {
            if (file.Guide != null)
            {
                return GetGuideCachedStatus(file.Guide);
            }

            if (file.IsPanoramic)
            {
                return GetGenericIDCachedStatus(file.Name);
            }

            return base.GetFileCachedStatus(file);
        }

        /// <summary>
        /// The Guide and PanoramicFile overloads return false for null instead of throwing.
        /// </summary>
        public bool GetFileCachedStatus(Guide guide)
        {
            if (guide == null)
            {
                return false;
            }

            return GetGuideCachedStatus(guide);
        }

        public bool GetFileCachedStatus(PanoramicFile panoramic)
        {
            if (panoramic == null)
            {
                return false;
            }

            return GetPanoramaFileCachedStatus(panoramic);
        }

        public bool GetPanoramaFileCachedStatus(CADFile file)
        {
            // Only checks that "<CachePath>/<Name without extension>.exp" exists, with no date
            // check. For example, Name "Lobby.exp" and Name "Lobby" both map to
            // "<CachePath>/Lobby.exp".
            string fileName = Path.Combine(CachePath, Path.GetFileNameWithoutExtension(file.Name)) + ".exp";
            return File.Exists(fileName);
        }

        public bool GetPanoramaFileCachedStatus(PanoramicFile panoramic)
        {
            // Looks the panoramic up by Id through GetCachedStatus, unlike the CADFile overload,
            // which goes by file name.
            return GetCachedStatus(CachedFileType.Panoramic, panoramic.Id);
        }

        public bool GetGuideCachedStatus(Guide guide)
        {
            return GetCachedStatus(CachedFileType.Guide, guide.Id);
        }

        /// <summary>
        /// Registers a scan that is already on disk; nothing is recorded if filePath does not
        /// exist.
        /// </summary>
        public void AddScanToCache(CADFile scanFile, string filePath)
        {
            CacheScanFile(scanFile, filePath);
        }

        private void CacheScanFile(CADFile scanFile, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(filePath);
            // Records the file's local LastWriteTime, not the UTC time used by the freshness tests
            // above.
            ScanCachedFile cachedScan = new ScanCachedFile(filePath, fileInfo.LastWriteTime, scanFile);
            _serverCacheManager.AddToCachedUnderstanding(cachedScan);
        }

        private void CachePanoramicFile(PanoramicFile panoramicFile, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // Relies on the CADFile built from the panoramic having at least one Experience; its
            // first one is stored with the cache entry.
            CADFile fakeCADFile = PanoramicDownloadManager.CADFileFromPanoramic(panoramicFile);

            FileInfo fileInfo = new FileInfo(filePath);
            PanoramicCachedFile cachedPanoramic = new PanoramicCachedFile(filePath, fileInfo.LastWriteTime, panoramicFile, fakeCADFile.Experiences[0]);
            _serverCacheManager.AddToCachedUnderstanding(cachedPanoramic);
        }

        private void CacheGuideFile(Guide guide, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(filePath);
            // The cache entry gets a "Guide" Experience built from the guide's own Id, name and
            // date, matching the Guide experience that CADFile builds for a guide.
            Experience guideExperience = new Experience(guide.Id, guide.Name, "Guide", guide.ModifiedDate, "");
            GuideCachedFile cachedGuide = new GuideCachedFile(filePath, fileInfo.LastWriteTime, guide, guideExperience);
            _serverCacheManager.AddToCachedUnderstanding(cachedGuide);
        }
    }
}
