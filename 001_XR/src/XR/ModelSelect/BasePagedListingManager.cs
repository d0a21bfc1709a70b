/*
 * Tracks at most one pending listing-page request per requesting view model and keeps a list of
 * every CADFile seen in paged mode. AcquireListingPage skips a repeat of the requester's current
 * query, cancels a different one, and records the new LoadListingPage and its query under the
 * requester. On completion those entries are removed and each returned CADFile is pushed into
 * ListingManager's cache. Single files are looked up in the local list first, fetched from
 * WebClientManager otherwise, and then upserted through EnsureCADFileCapturedInPagedCache. One
 * PagedListingManager is exposed as Instance, and subclasses supply ShowError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;

namespace XR.ModelSelect
{
    public abstract class BasePagedListingManager
    {
        #region Protected

        protected BasePagedListingManager()
        {
        }

        #endregion

        /// <summary>
        /// Used only by OnAcquireCADFileAsyncComplete to show a non-empty error.
        /// </summary>
        protected abstract void ShowError(string title, string message);
        #region Public

        /// <summary>
        /// Created once by a static field initializer; its type is the subclass
        /// PagedListingManager.
        /// </summary>
        public static PagedListingManager Instance => _instance;

        public void AcquireListingPage(BaseListingPageQuery query, Action<ListingPageResult> onCompleteCallback)
        {
            if (_currentPageRequests.ContainsKey(query.Requester))
            {
                // If this requester already has the same query pending, nothing is restarted and
                // the caller's callback receives null at once, so callbacks must handle a null
                // result.
                if (query.Equals(_currentPageQueries[query.Requester]))
                {
                    onCompleteCallback?.Invoke(null);
                    return;
                }
            }

            // Any other pending request for this requester is cancelled and removed first, so the
            // Add below never meets a duplicate key.
            CancelRequestForRequester(query.Requester);

            // The bookkeeping callback runs before the caller's. By the time the caller sees the
            // result, the requester's entries are gone and its CADFiles are cached.
            Action<ListingPageResult> onComplete =
                onCompleteCallback == null
                    ? PageLoadCompleteCallback
                    : result =>
                    {
                        PageLoadCompleteCallback(result);
                        onCompleteCallback(result);
                    };

            var request = new LoadListingPage(query, onComplete);

            _currentPageRequests.Add(query.Requester, request);
            _currentPageQueries[query.Requester] = query;
        }

        private void PageLoadCompleteCallback(ListingPageResult result)
        {
            if (result == null || result.Query == null)
            {
                return;
            }

            if (_currentPageRequests.ContainsKey(result.Query.Requester))
            {
                _currentPageRequests.Remove(result.Query.Requester);
                _currentPageQueries.Remove(result.Query.Requester);
            }

            // Only CADFile selectables are cached; other selectable types are skipped.
            foreach (var selectable in result.Selectables)
            {
                // Save every thing we can for future use
                if (selectable is CADFile)
                {
                    ListingManager.Instance.UpdateCacheData((CADFile) selectable);
                }
            }
        }

        /// <summary>
        /// True only when the requester has a pending request and its stored query equals the given
        /// one. A different query from the same requester gives false.
        /// </summary>
        public bool IsQueryCurrentlyBeingProcessed(BaseListingPageQuery queryToEvaluate)
        {
            return _currentPageRequests.ContainsKey(queryToEvaluate.Requester) &&
                   _currentPageQueries.ContainsKey(queryToEvaluate.Requester) &&
                   _currentPageQueries[queryToEvaluate.Requester].Equals(queryToEvaluate);
        }

        public bool HasActiveQueryForRequester(BaseSelectModelViewModel requester)
        {
            return _currentPageRequests.ContainsKey(requester);
        }

        public void CancelRequestForRequester(BaseSelectModelViewModel requester)
        {
            if (HasActiveQueryForRequester(requester))
            {
                _currentPageRequests[requester].CancelLoad();
                _currentPageRequests.Remove(requester);
                _currentPageQueries.Remove(requester);
            }
        }

        [Obsolete]
        public AcquireCADFileResult AcquireIndividualCADFile(Guid id, bool includeThumbnail,
            bool forceAcquisition = false)
        {
            if (!forceAcquisition)
            {
                var existingModel = GetCADFileFromPagedCache(id);
                if (existingModel != null)
                {
                    return new AcquireCADFileResult(existingModel, null);
                }
            }

            var result = Task.Run(() =>
            {
                return WebClientManager.Instance.GetCADFileAsync(id, includeThumbnail);
            }).Result;

            var file = result.Item1;
            var error = result.Item2;

            if (file != null)
            {
                EnsureCADFileCapturedInPagedCache(file);
            }

            return new AcquireCADFileResult(file, error);
        }

        /// <summary>
        /// Unless forced, the paged cache is checked first. A fetched file is added to that cache
        /// and to ListingManager. A failed fetch is returned with a null file and the error string.
        /// </summary>
        public async Task<AcquireCADFileResult> AcquireIndividualCADFileAsync(Guid id, bool includeThumbnail,
            bool forceAcquisition = false)
        {
            if (!forceAcquisition)
            {
                var existingModel = GetCADFileFromPagedCache(id);
                if (existingModel != null)
                {
                    return new AcquireCADFileResult(existingModel, null);
                }
            }

            var result = await WebClientManager.Instance.GetCADFileAsync(id, includeThumbnail);
            var file = result.Item1;
            var error = result.Item2;

            var cadFileResult = new AcquireCADFileResult(file, error);
            if (cadFileResult == null)
            {
                Debug.LogWarning("AcquireCADFileResult was null");
            }

            if (cadFileResult != null && cadFileResult.CADFile != null)
            {
                EnsureCADFileCapturedInPagedCache(cadFileResult.CADFile);
            }

            return cadFileResult;
        }

        /// <summary>
        /// Linear scan by Id; returns the first match, or null.
        /// </summary>
        private CADFile GetCADFileFromPagedCache(Guid id)
        {
            foreach (var file in _pagedModeCADFileCache)
            {
                if (file.Id == id)
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>
        /// An error is shown if the result has one, but any file is still cached and the callback
        /// still runs, so callers get both the file and the error.
        /// </summary>
        public void OnAcquireCADFileAsyncComplete(AcquireCADFileResult result,
            Action<AcquireCADFileResult> externalCallback)
        {
            var file = result.CADFile;
            var error = result.Error;

            if (!string.IsNullOrEmpty(error))
            {
                ShowError("Error obtaining File", error);
            }

            if (file != null)
            {
                EnsureCADFileCapturedInPagedCache(file);
            }

            externalCallback?.Invoke(result);
        }

        /// <summary>
        /// Certainly not elegant, this routine addresses all instances of upserting
        /// any CADFile to local variable cache
        /// </summary>
        /// <param name="file"></param>
        public void EnsureCADFileCapturedInPagedCache(CADFile file)
        {
            if (file == null)
            {
                Debug.LogWarning("In EnsureCADFileCapturedInPagedCache, CADFile was null");
                return;
            }

            // Membership is checked by Guid. A second object with an existing Id is not added, so
            // the older object stays in the list, while ListingManager still receives the new one.
            var comparer = new CADFileGuidComparer();
            if (!_pagedModeCADFileCache.Contains(file, comparer))
            {
                _pagedModeCADFileCache.Add(file);
            }

            ListingManager.Instance.UpdateCacheData(file);
        }

        #endregion

        #region Private

        /// <summary>
        /// Kept in step with _currentPageQueries under the same keys: entries are added together in
        /// AcquireListingPage and removed together on completion or cancellation.
        /// </summary>
        private readonly Dictionary<BaseSelectModelViewModel, LoadListingPage> _currentPageRequests =
            new Dictionary<BaseSelectModelViewModel, LoadListingPage>();

        private readonly Dictionary<BaseSelectModelViewModel, BaseListingPageQuery> _currentPageQueries =
            new Dictionary<BaseSelectModelViewModel, BaseListingPageQuery>();

        private readonly List<CADFile> _pagedModeCADFileCache = new List<CADFile>();

        private static readonly PagedListingManager _instance = new PagedListingManager();

        #endregion
    }
}
