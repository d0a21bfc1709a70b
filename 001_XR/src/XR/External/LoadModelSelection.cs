/*
 * Loads the model list on a thread-pool task and reports through flags that callers poll. Either
 * Load method starts GetModelsAsync. That method downloads models into the shared FileCacheManager
 * unless working offline, then reads them back from that cache. IsProcessing turns on between the
 * two steps. IsComplete is set in every outcome, and CancelLoad sets it at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.General;
using XR.ModelSelect;
using XR.UI;
using XR.Utility;

namespace XR.External
{
    internal class LoadModelSelection
    {
        private readonly FileCacheManager _cacheManager;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private bool _forceRefresh = true;
        private bool _useCache;

        public LoadModelSelection()
        {
            _cacheManager = Managers.Get<FileCacheManager>();
        }

        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Progress is the cache manager's own value, so it reflects whatever that manager is
        /// doing, not only this load.
        /// </summary>
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }

        public CADFile[] Models { get; private set; }

        public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            _forceRefresh = forceRefresh;

            // Start new worker task on the thread pool.
            Task.Run(async () => { await GetModelsAsync(_cancellationTokenSource.Token); });
        }

        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            _useCache = _cacheManager.HasCachedModels;
            _forceRefresh = forceRefresh;

            // Start new worker task on the thread pool.
            Task.Run(async () => { await GetModelsAsync(_cancellationTokenSource.Token); });
        }

        /// <summary>
        /// Completion and cancellation are flagged immediately, before the background task stops,
        /// so the task can still set Models or IsError afterwards.
        /// </summary>
        public void CancelLoad()
        {
            _cancellationTokenSource.Cancel();
            WasCancelled = true;
            IsComplete = true;
        }

        private async Task GetModelsAsync(CancellationToken cancelToken)
        {
            // The offline state alone chooses the path here, replacing the value the Load method
            // stored: online always downloads first, while offline reads only the cache.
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
                    await _cacheManager.DownloadModelsAsync(cancelToken, _forceRefresh);
                }

                IsProcessing = true;

                Models = await _cacheManager.RequestModelsAsync().WithCancellation(cancelToken);
                // A null result is reported as an error, with wording that depends on whether the
                // web client is enabled.
                if (Models == null)
                {
                    IsError = true;
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        Error = "No Models are available.\n\nPlease try again later.";
                    }
                    else
                    {
                        Error = "No Models are available in the Cache";
                    }
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The model selection is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }
    }
}
