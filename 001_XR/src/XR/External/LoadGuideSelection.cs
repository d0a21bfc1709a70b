/*
 * Fetches the guide list on a BackgroundWorker and exposes it through Guides plus status flags
 * that the caller polls. The two Load methods only set _useCache and _forceRefresh before starting
 * the worker, and GetGuides reads them on the worker thread. Online, GetGuides downloads through
 * FileCacheManager before reading and returns early when licensing or preferences do not allow
 * guides; offline, it reads only the cache.
 */
using System;
using System.ComponentModel;
using UnityEngine;
using XR;
using XR.General;
using XR.Utility;

namespace XR.External
{
    class LoadGuideSelection
    {
        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public Guide[] Guides { get; private set; }

        private readonly FileCacheManager _cacheManager;
        private readonly BackgroundWorker _worker;
        private bool _useCache;
        private bool _forceRefresh = true;

        public LoadGuideSelection()
        {
            if (_worker != null && _worker.IsBusy)
            {
                return;
            }

            _cacheManager = General.Managers.Get<FileCacheManager>();
            _worker = new BackgroundWorker();
            _worker.DoWork += (s, e) =>
            {
                GetGuides();
            };

            _worker.WorkerSupportsCancellation = true;
        }

        public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            // The refresh flag is passed to DownloadGuides only when GetGuides decides to
            // download.
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }

        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            // Asks for the cache only when guides are already cached; GetGuides still replaces
            // this choice based on the connection state.
            _useCache = _cacheManager.HasCachedGuides;
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }

        public void CancelLoad()
        {
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        private void GetGuides()
        {
            // Overwrites _useCache from the connection state: online always downloads first, and
            // offline always reads the cache.
            if (!BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _useCache = false;

                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    if (!BaseLicensingManager.Instance.IsGuidesAuthorAvailable && !BaseLicensingManager.Instance.IsGuidesOperatorAvailable)
                    {
                        // Both early returns happen before the try block, so IsComplete, IsError
                        // and Guides stay as they were.
                        return;
                    }
                }
                else if (!PreferenceManager.Instance.GuidesSupport)
                {
                    return;
                }
            }
            else
            {
                _useCache = true;
            }

            try
            {
                if (!_useCache)
                {
                    // The download has to finish before RequestGuides so that the read sees the
                    // freshly fetched list.
                    _cacheManager.DownloadGuides(_forceRefresh);
                }

                IsProcessing = true;

                Guides = _cacheManager.RequestGuides();

                // A null list means something different in each mode: reading the cache, it counts
                // as a cancellation, and after a download it is an error with a retry message.
                if (Guides == null)
                {
                    if (_useCache)
                    {
                        WasCancelled = true;
                    }
                    else
                    {
                        IsError = true;
                        Error = "The guide selection is not available at this time.\n\nPlease try again later.";
                    }
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The guide selection is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                // Set in finally so that it follows whatever Guides, IsError or WasCancelled state
                // the try block produced.
                IsComplete = true;
            }
        }
    }
}
