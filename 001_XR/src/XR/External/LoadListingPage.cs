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
    internal class LoadListingPage
    {
        private readonly CancellationTokenSource _loadCancelToken;
        private readonly BaseListingPageQuery _query;

        private bool _isTaskRunning = true;

        /// <summary>
        /// The download starts right away on the thread pool. The callback runs on Unity's main
        /// thread, so it can touch scene objects.
        /// </summary>
        public LoadListingPage(BaseListingPageQuery pageQuery, Action<ListingPageResult> onCompleteCallback)
        {
            _query = pageQuery;
            _loadCancelToken = new CancellationTokenSource();

            // Start new worker task on the thread pool, start until the main thread async (to prevent overwriting all the selectables), and then run the original thread code in the main thread.
            Task
                .Run(async () =>
                    await GetModelsPaginatedAsync())
                .ContinueWith(async (t) => 
                {
                    if (onCompleteCallback != null)
                    {
                        await Awaitable.MainThreadAsync();

                        // t.Result is safe to read here because GetModelsPaginatedAsync catches
                        // every exception and always returns a result.
                        onCompleteCallback(t.Result);
                    }
                });
        }

        /// <summary>
        /// Assuming the task has not already been run and completed, sets the internal cancellation token to try and stop queries when the user has freaked out, panned somewhere else, or otherwise doesn't need it.
        /// </summary>
        public void CancelLoad()
        {
            // Once the task has finished, cancelling has no effect, so it is skipped.
            if (_isTaskRunning)
            {
                _loadCancelToken.Cancel();
            }
        }

        /// <summary>
        /// Two loaders are equal when their queries are equal, so a duplicate page request can be
        /// detected.
        /// </summary>
        public override bool Equals(object listingPage)
        {
            // Casting necessary to ensure it is the correct object type.
            LoadListingPage otherListingPage = listingPage as LoadListingPage;

            if (otherListingPage != null)
            {
                return otherListingPage._query.Equals(_query);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return _query.GetHashCode();
        }

        private async Task<ListingPageResult> GetModelsPaginatedAsync()
        {
            BaseLicensingManager.Instance.IsWorkingOffline.ToString();

            var cancellationToken = _loadCancelToken.Token;

            ListingPageResult result = null;
            try
            {

                // Cancellation is checked after the await, so a result that arrives late is
                // replaced with "Cancelled".
                result = await WebClientManager.Instance.DownloadSelectableDataPageAsync(_query, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    result = new ListingPageResult("Cancelled");
                }
                else if (result == null || !string.IsNullOrEmpty(result.Error))
                {
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        result = new ListingPageResult("No Models are available.\n\nPlease try again later.");
                    }
                    else
                    {
                        result = new ListingPageResult("No Models are available in the Cache");
                    }
                }
            }
            catch (Exception ex)
            {
                result = new ListingPageResult("The model selection is not available at this time.\n\n" + ex.Message);
            }
            finally
            {
                _isTaskRunning = false;
            }

            return result;
        }
    }
}
