/*
 * Base for files attached to a CAD model, outputs and experiences, read from XML attributes and
 * cached through FileCacheManager. DownloadToCacheAsync first resolves the linked CAD file when
 * none is set. It then starts the additional file's download, and it also downloads the CAD file
 * when the cache does not hold it. Progress from both downloads is blended into
 * DownloadToCacheProgress. An associated CAD file with a BaseModelCADFile marks this as an output;
 * otherwise it is handled as an experience, and RemoveFromCache deletes by the same rule. A
 * progress of -1 is the state before any download, after a caught failure and after removal.
 */
using System;
using XR.ManageCache;
using XR.ModelSelect;
using System.Xml.Serialization;
using XR.General;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.External
{
    public abstract class ModelAdditionalFile : ModelListingSelectable, ICacheableData
    {
        // IsUserSelectable is needed to filter out additional files that will not be popularly displayed for sorting.
        public abstract bool IsUserSelectable { get; }

        // GetLinkedModelGUID is used to differentiate what model to load with these additional files, if applicable.
        [Obsolete]
        public abstract Guid GetLinkedModelGUID();

        public abstract Task<Guid> GetLinkedModelGUIDAsync();

        [XmlAttribute]
        public Guid Id;
        
        [XmlAttribute]
        public string Name;
        
        [XmlAttribute]
        public long FileSize;
        
        [XmlAttribute(DataType = "dateTime")]
        public DateTime ModifiedDate;

        /// <summary>
        /// Not part of the XML; it is set by callers or filled in by DownloadToCacheAsync from the
        /// linked model GUID.
        /// </summary>
        [XmlIgnore]
        public CADFile AssociatedCADFile;
        
        /// <summary>
        /// With an associated CAD file, half comes from that file's progress (or its base model's)
        /// and half from this file's. Example: CAD file at 0.5 and this file at 0.8 gives 0.25 +
        /// 0.4 = 0.65.
        /// </summary>
        public float DownloadToCacheProgress
        {
            get
            {
                if (_downloadToCacheProgress == -1)
                {
                    return -1;
                }

                if (AssociatedCADFile != null)
                {
                    float associationProgress = 0;
                    if (AssociatedCADFile.BaseModelCADFile != null)
                    {
                        associationProgress += (AssociatedCADFile.BaseModelCADFile.DownloadToCacheProgress / 2);
                    }
                    else
                    {
                        associationProgress += (AssociatedCADFile.DownloadToCacheProgress / 2);
                    }

                    if (_downloadToCacheProgress != -1)
                    {
                        associationProgress += (_downloadToCacheProgress / 2);
                    }

                    return associationProgress;
                }

                return _downloadToCacheProgress;
            }
        }

        private float _downloadToCacheProgress = -1;
        
        private FileCacheManager _cacheManager;

        public async Task DownloadToCacheAsync(Action<float> progressCallback = null)
        {
            try
            {
                // The cache manager is looked up on first use and reused afterwards.
                _cacheManager ??= Managers.Get<FileCacheManager>();

                _downloadToCacheProgress = 0;
                // Progress is always recorded locally, and it is forwarded to the caller only when
                // a callback was given.
                Action<float> progressHandler = progressCallback == null
                    ? (progress) =>
                    {
                        _downloadToCacheProgress = progress;
                    }
                    : (progress) =>
                    {
                        _downloadToCacheProgress = progress;
                        progressCallback(progress);
                    };

                Task additionalFileTask;
                if (AssociatedCADFile != null)
                {
                    if (AssociatedCADFile.BaseModelCADFile != null)
                    {
                        //Output
                        additionalFileTask = _cacheManager.RequestOutputAsync(AssociatedCADFile, ModifiedDate, false, progressHandler);
                    }
                    else
                    {
                        //Experience
                        additionalFileTask = _cacheManager.RequestExperienceAsync(AssociatedCADFile.Id, Name + ".exp", Id, ModifiedDate, false, progressHandler);
                    }
                }
                else
                {
                    //Experience
                    // The linked model is fetched by its GUID, so that it is checked and cached with this file.
                    AssociatedCADFile = await _cacheManager.GetModelAsync(await this.GetLinkedModelGUIDAsync());
                    // No CAD file is known yet, so it is fetched by the linked GUID before the
                    // experience request can use its Id.
                    additionalFileTask = _cacheManager.RequestExperienceAsync(AssociatedCADFile.Id, Name + ".exp", Id, ModifiedDate, false, progressHandler);
                }

                // If the CAD file is not cached, it is downloaded alongside the additional file.
                // Otherwise only the additional file is awaited, and
                // OverrideDownloadToCacheProgress(true) is then called on the CAD file.
                if (_cacheManager.GetFileCachedStatus(AssociatedCADFile) == false)
                {
                    // this means we need to download the CAD file or if it exists check that it is up to date.
                    CADFile modelFile = AssociatedCADFile.BaseModelCADFile != null ? AssociatedCADFile.BaseModelCADFile : AssociatedCADFile;

                    Task cadFileTask;
                    // DateTime.MinValue stands for a missing modified date, which is filled from
                    // the server before the cache download.
                    if (modelFile.ModifiedDate == DateTime.MinValue)
                    {
                        // We don't have modified date for the CAD File, so request it.
                        var (HydratedCADFile, Error) = await WebClientManager.Instance.GetCADFileAsync(modelFile.Id, false);
                        modelFile.ModifiedDate = HydratedCADFile.ModifiedDate;
                    }

                    cadFileTask = modelFile.DownloadToCacheAsync();

                    // queue them up and wait.
                    await Task.WhenAll(additionalFileTask, cadFileTask);
                }
                else
                {
                    // handles downloading updated additional data when CAD File is already current
                    await additionalFileTask;
                    AssociatedCADFile.OverrideDownloadToCacheProgress(true);
                }

            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is caught here, and it resets progress to -1;
                // other exceptions reach the awaiting caller.
                Debug.LogError(e);
                _downloadToCacheProgress = -1;
            }
        }

        public void RemoveFromCache()
        {
            _cacheManager ??= Managers.Get<FileCacheManager>();
            if (AssociatedCADFile != null)
            {
                if (AssociatedCADFile.BaseModelCADFile != null)
                {
                    // Output
                    _cacheManager.DeleteCachedFileByID(CachedFileType.Output, Id.ToString());
                }
                else
                {
                    // Experience
                    _cacheManager.DeleteCachedFileByID(CachedFileType.Experience, Id.ToString());
                }
            }
            else
            {
                // Experience
                _cacheManager.DeleteCachedFileByID(CachedFileType.Experience, Id.ToString());
            }

            // Only this file's cache entry is deleted; the associated CAD file stays cached.
            _downloadToCacheProgress = -1;
        }
    }
}
