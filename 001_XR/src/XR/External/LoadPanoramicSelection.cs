/*
 * Loads the panoramic list on a BackgroundWorker and exposes the outcome through properties that
 * callers poll. Either Load method starts the worker. GetPanoramics then downloads the listing
 * when online, parses it through FileCacheManager, and sets either PanoramicFiles or Error, with
 * IsComplete set last on every path.
 */
using System;
using System.ComponentModel;
using XR.General;

namespace XR.External
{
    internal class LoadPanoramicSelection
    {
        readonly FileCacheManager _cacheManager;
        readonly BackgroundWorker _worker;
        bool _useCache;
        bool _returnHomeError;
        bool _forceRefresh = true;

        public LoadPanoramicSelection()
        {
            if (_worker != null && _worker.IsBusy)
                return;

            _cacheManager = Managers.Get<FileCacheManager>();
            _worker = new BackgroundWorker();
            _worker.DoWork += (s, e) => GetPanoramics();
            _worker.WorkerSupportsCancellation = true;
        }
        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public PanoramicFile[] PanoramicFiles { get; private set; }
        public bool ReturnHomeError => _returnHomeError;

        public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            _forceRefresh = forceRefresh;
            // BackgroundWorker throws InvalidOperationException if RunWorkerAsync is called while
            // the worker is still busy; the same applies to LoadFromCacheInBackground.
            _worker.RunWorkerAsync();
        }

        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            _useCache = _cacheManager.HasCachedPanoramics;
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// CancelAsync only raises the worker's cancellation flag, which GetPanoramics does not
        /// read. IsComplete and WasCancelled are set at once so pollers stop waiting.
        /// </summary>
        public void CancelLoad()
        {
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        void GetPanoramics()
        {
            // _useCache is set here from the offline status, which replaces the value chosen by
            // the Load method that started the worker.
            if (BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _useCache = true;
            }
            else
            {
                _useCache = false;
            }

            try
            {
                if (!_useCache) _cacheManager.DownloadPanoramics(_forceRefresh);

                IsProcessing = true;

                PanoramicFiles = _cacheManager.RequestPanoramics();

                // Null means the listing was missing or failed to parse. The message depends on
                // whether the web client is enabled, and only the disabled case sets
                // ReturnHomeError.
                if (PanoramicFiles == null)
                {
                    IsError = true;
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        Error = "No Panoramics are available.\n\nPlease try again later.";
                    }
                    else
                    {
                        Error = $"No Panoramics are available in the Cache";
                        _returnHomeError = true;
                    }
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = $"The panoramic selection is not available at this time.\n\n{ex.Message}";
            }
            finally
            {
                IsComplete = true;
            }
        }
    }
}
