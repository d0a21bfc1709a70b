/*
 * Loads the project folder list on a thread-pool task in the same way as the model loader. Unless
 * working offline, it downloads projects into the shared FileCacheManager, then requests the
 * folders from that cache. Callers poll IsComplete, IsError, Error and Projects. IsComplete is set
 * on success, on failure and by CancelLoad. ReturnHomeError also marks the case where nothing came
 * back while the web client is disabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.General;
using XR.ModelSelect;
using XR.ManageCache;
using XR.Utility;

namespace XR.External
{
    internal class LoadProjectSelection
    {
        private readonly FileCacheManager _cacheManager;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private bool _forceRefresh = true;
        private bool _returnHomeError;
        private bool _useCache;

        public LoadProjectSelection()
        {
            _cacheManager = Managers.Get<FileCacheManager>();
        }

        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }

        public ProjectFolder[] Projects { get; private set; }

        /// <summary>
        /// True only when the folder request returned null while the web client was disabled;
        /// exceptions leave it false.
        /// </summary>
        public bool ReturnHomeError => _returnHomeError;

        public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            _forceRefresh = forceRefresh;

            // Start new worker task on the thread pool.
            Task.Run(async () => { await GetProjectsAsync(_cancellationTokenSource.Token); });
        }

        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            _useCache = _cacheManager.HasCachedProjects;
            _forceRefresh = forceRefresh;

            // Start new worker task on the thread pool.
            Task.Run(async () => { await GetProjectsAsync(_cancellationTokenSource.Token); });
        }

        /// <summary>
        /// Sets both flags right away so a poller can stop waiting. The token goes to the download
        /// and the folder request, which decide when the work actually stops.
        /// </summary>
        public void CancelLoad()
        {
            _cancellationTokenSource.Cancel();
            WasCancelled = true;
            IsComplete = true;
        }

        private async Task GetProjectsAsync(CancellationToken cancellationToken)
        {
            // Whatever the Load method stored in _useCache, the offline state decides here whether
            // the download step runs.
            if (!BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _useCache = false;
            }
            else
            {
                _useCache = true;
            }

            try
            {
                if (!_useCache)
                {
                    await _cacheManager.DownloadProjectsAsync(_forceRefresh, cancellationToken);
                }

                IsProcessing = true;
                Projects = await _cacheManager.RequestProjectFoldersAsync(cancellationToken);
                if (Projects == null)
                {
                    IsError = true;
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        Error = "No Projects are available.\n\nPlease try again later.";
                    }
                    else
                    {
                        Error = "No Projects are available in the Cache";
                        _returnHomeError = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends as an error whose text carries the exception message; if a
                // cancelled await throws, it lands here too.
                IsError = true;
                Error = "The project selection is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }
    }
}
