using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using UnityEngine;
using XR.General;
using XR.ManageCache;
using XR.ModelSelect;

namespace XR.External
{
    /// <summary>
    /// Model entry that can also wrap a guide or stand for a panoramic package, with a download
    /// state in _downloadToCacheProgress: below 0 means not cached or failed, 0 up to below 1 means
    /// in progress, 1 means cached.
    /// </summary>
    public class CADFile : BaseCADFile, ICacheableData
    {
        private const string ARR_UPLOAD_TYPE = "ARR_Upload_Type";

        private string _arrUploadType = "";
        private bool _hasARRUploadType;
        private FileCacheManager _cacheManager;

        [XmlIgnore]
        public new bool IsPanoramic;

        [XmlIgnore]
        public Guide Guide { get; private set; }

        [XmlIgnore]
        public CADFile[] AlternativeCADFiles;

        /// <summary>
        /// Copies only the listed fields; Guide, IsPanoramic and AlternativeCADFiles keep their
        /// defaults in the copy.
        /// </summary>
        public CADFile(CADFile cadFile)
        {
            Id = cadFile.Id;
            Name = cadFile.Name;
            Image = cadFile.Image;
            FileSize = cadFile.FileSize;
            ModifiedDate = cadFile.ModifiedDate;
            Experiences = cadFile.Experiences;
            RendererRecommendations = cadFile.RendererRecommendations;
            Folder = cadFile.Folder;
        }

        public CADFile(Guide guide)
        {
            Id = guide.ProductionLayoutModelId;
            GuideId = guide.Id;
            Name = guide.Name;
            FileSize = guide.FileSize;
            ModifiedDate = guide.ModifiedDate;
            // A guide is shown as two experiences, its production layout first and the guide
            // itself second, both stamped with the guide's modified date.
            Experiences = new[] { new Experience(guide.ProductionLayoutId, guide.ProductionLayoutName + ".exp", "ProductionLayout", guide.ModifiedDate, ""), new Experience(guide.Id, guide.Name, "Guide", guide.ModifiedDate, "") };
            Folder = guide.Folder;
            FolderId = guide.FolderId;
            Guide = guide;

            // The guide's Id is its production layout model Id, so the renderer recommendations
            // come from that model's cached entry; if none is found they stay unset and only an
            // error is logged.
            CADFile returnedModel = Managers.Get<FileCacheManager>().GetModel(Id, false);
            if (returnedModel != null)
            {
                RendererRecommendations = returnedModel.RendererRecommendations;
            }
            else
            {
                Debug.LogError($"Unable to locate match Model File with ID = {Id}");
            }
        }

        public CADFile(Guid id, string name, DateTime modifiedDate, long size, RendererRecommendation[] rendererRecommendations, CADFile baseModelCADFile = null) : base(id, name, modifiedDate, size, rendererRecommendations, baseModelCADFile)
        {
        }

        public CADFile()
        {
        }

        /// <summary>
        /// This method downloads (if necessary) the Model-File attached to this CADFile object.
        /// It will be stored on the device memory card/SD and can be then accessed within the app.
        /// Using the FileCacheManager attached to this building object.
        /// </summary>
        /// <param name="progressCallback">Optional - reports the current progress of the file download</param>
        public async Task DownloadToCacheAsync(Action<float> progressCallback = null)
        {
            //Already queued up or currently downloading? No need for 2 threads to request this same frame :)
            if (_downloadToCacheProgress >= 0 && _downloadToCacheProgress < 1) return;
            // Only InvalidOperationException is logged and swallowed here; any other exception
            // resets the progress to -1 and is passed on to the caller.
            try
            {
                if (_cacheManager == null)
                {
                    _cacheManager = Managers.Get<FileCacheManager>();
                }

                Debug.Log($"[CADFile] {Name}: Downloading...");

                // Setting 0 before the await is what makes the guard above reject a second
                // concurrent call for this model.
                _downloadToCacheProgress = 0;
                // The wrapper keeps _downloadToCacheProgress current even when the caller passes
                // no callback. Reports come through the main thread and can land after the download
                // has ended: such a report leaves the end (1 or -1) as it is.
                Action<float> setProgress = p => { if (_downloadToCacheProgress >= 0 && _downloadToCacheProgress < 1) _downloadToCacheProgress = p; };
                Action<float> cacheProgressCallback = progressCallback == null ? setProgress : p => { setProgress(p); progressCallback(p); };
                // A fresh token that is never cancelled, so this download cannot be stopped from
                // here.
                string downloadedFile = await _cacheManager.RequestCADModelAsync(Id, ModifiedDate, new CancellationTokenSource().Token, cacheProgressCallback);
                if (!string.IsNullOrEmpty(downloadedFile) && File.Exists(downloadedFile))
                {
                    //Update the last modified date so that we can correctly determine if the model
                    //has a new version available online that the user can update to
                    ModifiedDate = new FileInfo(downloadedFile).LastWriteTimeUtc;
                    _downloadToCacheProgress = 1f;
                }
                else
                {
                    Debug.Log($"[CADFile] {Name}: Failed");
                    _downloadToCacheProgress = -1f;
                }
            }
            catch (InvalidOperationException ex)
            {
                Debug.LogError(ex);
                _downloadToCacheProgress = -1f;
            }
            catch (Exception)
            {
                _downloadToCacheProgress = -1f;
                throw;
            }
        }

        /// <summary>
        /// This method wipes out all the related local copies of the attached Model-Files.
        /// It is accessing the FileCacheManager also, which is attached to this building object.
        /// </summary>
        public void RemoveFromCache()
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            // Progress goes to -1 so the next DownloadToCacheAsync is not rejected by the
            // in-progress guard.
            _cacheManager.DeleteCachedFileByID(CachedFileType.Model, Id.ToString());
            _downloadToCacheProgress = -1f;
        }

        public Experience GetFirstLayout()
        {
            if (Experiences != null)
            {
                for (int i = 0; i < Experiences.Length; i++)
                {
                    if (Experiences[i].ExperienceType == EExperienceType.Layout)
                    {
                        return Experiences[i];
                    }
                }
            }

            Debug.LogError("No layout associated with model: " + Name);

            return null;
        }

        /// <summary>
        /// Links are matched by Id, so adding a file with an Id already present does nothing. With
        /// asOriginalCADFile true the reverse link is added on the other file with false, which
        /// stops the two calls recursing forever.
        /// </summary>
        public void AddAlternateCADFile(CADFile cadFile, bool asOriginalCADFile)
        {
            if (GetAlternativeCADFileIndex(cadFile) != -1)
            {
                return;
            }

            // The array grows by one each time; on a null array the result holds just the new
            // file.
            int len = 1;
            CADFile[] newAlternativeCADFiles = null;

            if (AlternativeCADFiles != null)
            {
                len = AlternativeCADFiles.Length + 1;
                newAlternativeCADFiles = new CADFile[len];

                Array.Copy(AlternativeCADFiles, newAlternativeCADFiles, AlternativeCADFiles.Length);
            }
            else
            {
                newAlternativeCADFiles = new CADFile[len];
            }

            newAlternativeCADFiles[len - 1] = cadFile;

            AlternativeCADFiles = newAlternativeCADFiles;

            if (asOriginalCADFile)
            {
                cadFile.AddAlternateCADFile(this, false);
            }
        }

        /// <summary>
        /// Mirror of AddAlternateCADFile: removes by Id here and, when asOriginalCADFile is true,
        /// removes the reverse link once on the other file.
        /// </summary>
        public void RemoveAlternateCADFile(CADFile cadFile, bool asOriginalCADFile)
        {
            int index = GetAlternativeCADFileIndex(cadFile);

            if (index == -1)
            {
                return;
            }

            // Safe to size as Length - 1 because index was found, so the array is non-null and
            // holds at least one entry.
            CADFile[] newAlternativeCADFiles = new CADFile[AlternativeCADFiles.Length - 1];
            int len = 0;

            for (int i = 0; i < AlternativeCADFiles.Length; i++)
            {
                if (i != index)
                {
                    newAlternativeCADFiles[len++] = AlternativeCADFiles[i];
                }
            }

            AlternativeCADFiles = newAlternativeCADFiles;

            if (asOriginalCADFile)
            {
                cadFile.RemoveAlternateCADFile(this, false);
            }
        }

        public bool AlternateCADFile(CADFile cadFile)
        {
            return GetAlternativeCADFileIndex(cadFile) != -1;
        }

        private int GetAlternativeCADFileIndex(CADFile cadFile)
        {
            int altFileIndex = -1;

            if (AlternativeCADFiles == null)
            {
                return altFileIndex;
            }

            for (int i = 0; i < AlternativeCADFiles.Length; i++)
            {
                // Compares by Id, not by reference, so two distinct CADFile objects for the same
                // model count as the same alternative.
                if (AlternativeCADFiles[i].Id == cadFile.Id)
                {
                    altFileIndex = i;
                    break;
                }
            }

            return altFileIndex;
        }
    }
}
