/*
 * One row in the cache selection list, bound to a single server cache handler. SetServerCache
 * stores the handler and its callbacks, shows or hides the clear button, fills in the name, the
 * alternative names and the totals, then makes the row visible. That last step matters because the
 * panel reuses hidden rows. The select and clear buttons only forward to the stored callbacks.
 * Subclasses decide how the alternative-name text is displayed through SetDescription.
 */
namespace XR.ManageCache
{
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;

    public abstract class BaseCacheSelectionRow : MonoBehaviour
    {
        [SerializeField]
        private GameObject _cacheSelectionRow;

        [SerializeField]
        private TMP_Text _serverCacheName;

        [SerializeField]
        private GameObject _alternativeNamesElement;

        [SerializeField]
        private TMP_Text _serverCacheInfo;

        [SerializeField]
        private GameObject _clearCacheButton;

        private string _cacheName = string.Empty;

        /// <summary>
        /// Replaced by a fresh copy of the handler's names each time the row is bound.
        /// </summary>
        private List<string> _alternativeCacheNames = new List<string>();

        private ServerCacheHandler _serverCacheHandler;

        private Action<ServerCacheHandler> _onSelectedCallback;

        /// <summary>
        /// Null means the row has no clear button.
        /// </summary>
        private Action<CacheSelectionRow, ServerCacheHandler> _onClearCacheCallback;

        public void SetServerCache(ServerCacheHandler serverCacheHandler, Action<ServerCacheHandler> onSelectedCallback, Action<CacheSelectionRow, ServerCacheHandler> onClearCacheCallback)
        {
            _serverCacheHandler = serverCacheHandler; 
            _onSelectedCallback = onSelectedCallback;
            _onClearCacheCallback = onClearCacheCallback;
            // The button is hidden when there is no clear callback and shown otherwise, so a pooled
            // row reused for a cache with a clear callback shows its button again.
            if (_onClearCacheCallback == null)
            {
                _clearCacheButton.SetActive(false);
            }
            else
            {
                _clearCacheButton.SetActive(true);
            }
            SetServerCacheDetails();
            // Needed because the panel hides pooled rows it does not use, and a reused row must
            // reappear.
            SetRowVisibility(true);
        }

        public void SetRowVisibility(bool enabled)
        {
            _cacheSelectionRow.SetActive(enabled);
        }

        /// <summary>
        /// Called when the select server cache button is pressed on this row
        /// </summary>
        public void OnSelectServerCacheButtonPressed()
        {
            _onSelectedCallback?.Invoke(_serverCacheHandler);
        }

        /// <summary>
        /// Called when the clear cache button is pressed on this row
        /// </summary>
        public void OnClearCacheButtonPressed()
        {
            // The row passes itself as a CacheSelectionRow; the `as` cast yields null if this
            // instance is not one.
            _onClearCacheCallback?.Invoke(this as CacheSelectionRow, _serverCacheHandler);
        }

        protected abstract void SetDescription(string description);

        private void SetServerCacheDetails()
        {
            _cacheName = string.Empty;
            _alternativeCacheNames.Clear();

            _cacheName = _serverCacheHandler.ServerName;
            // Copies the handler's names, so later changes to the handler's collection do not
            // alter this row's list.
            _alternativeCacheNames = new List<string>(_serverCacheHandler.AlternativeServerNames);

            _serverCacheName.text = _cacheName;
            // The alternative-names element is shown only when at least one name exists.
            _alternativeNamesElement.SetActive(_alternativeCacheNames.Count != 0);
            string desc = "";
            // Joins the names with newlines and adds none after the last one, so ["a", "b"]
            // becomes "a\nb".
            for (int i = 0; i < _alternativeCacheNames.Count; i++)
            {
                desc += _alternativeCacheNames[i];
                if (i + 1 < _alternativeCacheNames.Count)
                {
                    desc += "\n";
                }
            }
            SetDescription(desc);

            _serverCacheHandler.GetTotals(out int fileTotal, out int sizeTotal);
            // Same formatting as the panel's totals. For example, 20,480 shows as "20 MB"
            // (20480/1024), 500 as "500 KB", and 0 as "0 KB".
            string sizeString = sizeTotal > 9_999 ? (sizeTotal / 1024).ToString() + " MB" : sizeTotal > 0 ? sizeTotal.ToString() + " KB" : "0 KB";
            string fileCountType = fileTotal == 1 ? "file" : "files";

            _serverCacheInfo.text = $"{fileTotal} cached {fileCountType} ({sizeString})";
        }
    }
}
