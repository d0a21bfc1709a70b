using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using XR.General;

namespace XR.External
{
    /// <summary>
    ///     Handles process of downloading and extracting an experience file.
    /// </summary>
    public class ExperienceFileLoaded
    {
        private readonly FileCacheManager _cacheManager;

        private readonly IExperienceFileLoader _loader;

        private readonly CancellationTokenSource _cancelTokenSource;

        public ExperienceFileLoaded(IExperienceFileLoader loader)
        {
            _loader = loader;
            _cacheManager = Managers.Get<FileCacheManager>();
            _cancelTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        ///     True if download is complete, false otherwise.
        /// </summary>
        public bool IsComplete { get; private set; }

        /// <summary>
        ///     True if there is an error message, false otherwise.
        /// </summary>
        public bool IsError { get; private set; }

        /// <summary>
        ///     True if the download was cancelled.
        /// </summary>
        public bool WasCancelled { get; private set; }

        /// <summary>
        ///     Holds the error message to be displayed to the user if IsError is true.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        ///     The progress in downloading the file. 0.0 - 1.0
        /// </summary>
        public float Progress => _cacheManager.Progress;

        /// <summary>
        ///     The location of the zip file on the client.
        /// </summary>
        public string ZipFileName { get; private set; }

        /// <summary>
        ///     The location of the zip files on the client (for Factory Layout types).
        /// </summary>
        public List<string> ZipFileNames { get; private set; }

        /// <summary>
        ///     Downloads the experience zip file in a background thread.
        ///     Progress is accessible thru the Progress property.
        ///     If expPath is given, download will be bypassed.
        /// </summary>
        /// <param name="forceDownload">Always download model experience again from server, even if it exists in the file cache.</param>
        /// <param name="expPath">Full path to file that is to be loaded. Ignored if string is empty.</param>
        public void LoadInBackground(bool forceDownload = false, string expPath = "")
        {
            // Fire-and-forget: failures are reported only through IsError and Error, and callers
            // poll IsComplete and Progress.
            Task.Run(async () => await LoadExperienceFileAsync(_cancelTokenSource.Token, forceDownload, expPath));
        }

        /// <summary>
        /// Loads from multiple experience Layout files in a background thread.
        /// </summary>
        /// <param name="modelId">Guid of the model the layouts are for.</param>
        /// <param name="experienceFiles">List of Layout experiences to download.</param>
        public void LoadInBackground(Guid modelId, List<Experience> experienceFiles)
        {
            Task.Run(async () => await LoadExperienceFilesAsync(_cancelTokenSource.Token, modelId, experienceFiles));
        }

        /// <summary>
        ///     Cancel downloading experience file process.
        /// </summary>
        public void CancelLoad()
        {
            // Flags are set immediately, so IsComplete can be true while the background task is
            // still running; the task stops at its next token check.
            _cancelTokenSource?.Cancel();
            WasCancelled = true;
            IsComplete = true;
        }

        #region Load Experience File

        /// <summary>
        ///     Loads the experience file, which should be a zip file (NOT Async).
        /// </summary>
        /// <param name="forceDownload">Always download model experience again from server, even if it exists in the file cache.</param>
        /// <param name="expPath">Full path to file that is to be loaded. Ignored if string is empty.</param>
        [Obsolete]
        private void LoadExperienceFile(bool forceDownload, string expPath = "")
        {
            try
            {
                if (string.IsNullOrEmpty(expPath))
                {
                    // An unnamed experience is fetched by id and file only, without the
                    // modified-date check or forceDownload.
                    if (string.IsNullOrEmpty(ExperienceData.Experience.Name))
                    {
                        ZipFileName = _cacheManager.RequestExperience(ExperienceData.ModelId, ExperienceData.Experience.Id, ExperienceData.Experience.File);
                    }
                    else
                    {
                        ZipFileName = _cacheManager.RequestExperience(ExperienceData.ModelId, ExperienceData.Experience.File, ExperienceData.Experience.Id, ExperienceData.Experience.ModifiedDate,
                            forceDownload);
                    }
                }
                else
                {
                    ZipFileName = expPath;
                }

                if (ZipFileName == null)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                }
                else
                {
                    if (!_loader.LoadFromZip(ZipFileName, out var error))
                    {
                        IsError = true;
                        Error = string.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                    }
                }
            }
            catch (Exception e)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + e.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }

        /// <summary>
        ///     Loads the experience file, which should be a zip file (Async).
        /// </summary>
        /// <param name="forceDownload">Always download model experience again from server, even if it exists in the file cache.</param>
        private async Task LoadExperienceFileAsync(CancellationToken cancelToken, bool forceDownload, string expPath = "")
        {
            try
            {
                if (string.IsNullOrEmpty(expPath))
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        // Early returns on cancellation still run the finally block, so IsComplete
                        // becomes true without setting IsError.
                        return;
                    }

                    if (string.IsNullOrEmpty(ExperienceData.Experience.Name))
                    {
                        ZipFileName = await _cacheManager.RequestExperienceAsync(ExperienceData.ModelId, ExperienceData.Experience.Id, ExperienceData.Experience.File);
                    }
                    else
                    {
                        ZipFileName = await _cacheManager.RequestExperienceAsync(ExperienceData.ModelId, ExperienceData.Experience.File, ExperienceData.Experience.Id, ExperienceData.Experience.ModifiedDate,
                            forceDownload);
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }
                }
                else
                {
                    ZipFileName = expPath;
                }

                // A null file name means the cache could neither find nor download the file.
                if (ZipFileName == null)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                    return;
                }

                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                if (!_loader.LoadFromZip(ZipFileName, out var error))
                {
                    IsError = true;
                    Error = string.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                }
            }
            catch (Exception e)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + e.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }

        /// <summary>
        ///     Loads the experience file, which should be a zip file.
        /// </summary>
        /// <param name="modelId">Guid of the model.</param>
        /// <param name="experienceFiles">The Layout experience files to download and read.</param>
        [Obsolete]
        private void LoadExperienceFiles(Guid modelId, List<Experience> experienceFiles)
        {
            try
            {
                ZipFileNames = new List<string>();
                for (var i = 0; i < experienceFiles.Count; i++)
                {
                    var zipFile = _cacheManager.RequestExperience(modelId, experienceFiles[i].Id, experienceFiles[i].File);
                    // Files that fail to resolve are skipped, so the load goes ahead with whatever
                    // subset was found.
                    if (!string.IsNullOrEmpty(zipFile))
                    {
                        ZipFileNames.Add(zipFile);
                    }
                }

                if (ZipFileNames.Count == 0)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                }
                else
                {
                    if (!_loader.LoadFromZips(ZipFileNames, out var error))
                    {
                        IsError = true;
                        Error = string.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                    }
                }
            }
            catch (Exception e)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + e.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }

        /// <summary>
        ///     Loads the experience file, which should be a zip file (Async).
        /// </summary>
        /// <param name="modelId">Guid of the model.</param>
        /// <param name="experienceFiles">The Layout experience files to download and read.</param>
        private async Task LoadExperienceFilesAsync(CancellationToken cancelToken, Guid modelId, List<Experience> experienceFiles)
        {
            try
            {
                ZipFileNames = new List<string>();
                for (var i = 0; i < experienceFiles.Count; i++)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var zipFile = await _cacheManager.RequestExperienceAsync(modelId, experienceFiles[i].Id, experienceFiles[i].File);
                    if (!string.IsNullOrEmpty(zipFile))
                    {
                        ZipFileNames.Add(zipFile);
                    }
                }

                // Reported as an error only when none of the requested layouts could be obtained,
                // including when the list is empty.
                if (ZipFileNames.Count == 0)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                    return;
                }

                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                if (!_loader.LoadFromZips(ZipFileNames, out var error))
                {
                    IsError = true;
                    Error = string.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                }
            }
            catch (Exception e)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + e.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }

        #endregion Load Experience File
    }
}
