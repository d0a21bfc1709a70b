/*
 * Lists server caches in a pool of reusable rows, lets the user pick one, and lets the user clear
 * one cache or all of them after a yes/cancel question that the subclass shows. It can also show
 * the combined file count and size. ShowCacheListing must run first. It binds the rows and stores
 * the list and the callbacks that the clear handlers and the close button use later. The stored
 * list is the caller's own list object, so entries removed here are also removed from the caller's
 * list.
 */
namespace XR.ManageCache
{
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UI;
    using UnityEngine;

    public abstract class BaseCacheSelectionPanel : MonoBehaviour
    {
        [SerializeField]
        private GameObject _backingGraphic;

        [SerializeField]
        private Transform _contentArea;

        [SerializeField]
        private CacheSelectionRow _cacheSelectionRowPrefab;

        [Header("Cache Totals")]
        [SerializeField]
        private GameObject _serverCacheTotalUI;

        [SerializeField]
        private TMP_Text _serverCacheTotalText;

        [Header("Blocking Panel")]
        [SerializeField]
        private GameObject _noCachesBlockingPanel;

        /// <summary>
        /// Pool of row instances, kept in sibling order. It only grows; rows not needed for the
        /// current listing are hidden, not destroyed.
        /// </summary>
        private readonly List<CacheSelectionRow> _createdCacheRows = new List<CacheSelectionRow>();

        /// <summary>
        /// Holds a reference to the list given to ShowCacheListing, not a copy, so Remove and Clear
        /// here change the caller's list too.
        /// </summary>
        private List<ServerCacheHandler> _serverCacheEntries = new List<ServerCacheHandler>();

        private Action _onExitCallback;

        private Action<ServerCacheHandler> _onCacheClearedCallback;

        /// <summary>
        /// Remembered from ShowCacheListing so that later clears recompute the totals only when
        /// they are on screen.
        /// </summary>
        private bool _showCacheTotals = false;

        /// <summary>
        /// Shows this cache selection panel with the specified <paramref name="serverCacheHandlers"/>
        /// </summary>
        public void ShowCacheListing(List<ServerCacheHandler> serverCacheHandlers, Action<ServerCacheHandler> onSelectedCallback, Action<ServerCacheHandler> onCacheClearedCallback = null, Action onExitCallback = null, bool showBackingGraphic = true, bool showCacheTotals = false)
        {
            // The index is declared outside the loop so that afterwards it equals the number of
            // caches shown, which is where the hiding loop starts.
            int index = 0;
            for (index = 0; index < serverCacheHandlers.Count; index++)
            {
                CacheSelectionRow currentRow = null;
                // A new row is created only when the pool is too short. For example, with 2 pooled
                // rows and 3 caches, index 2 instantiates a third row and indices 0 and 1 reuse
                // the existing ones.
                if (_createdCacheRows.Count - 1 < index)
                {
                    currentRow = Instantiate(_cacheSelectionRowPrefab, _contentArea);
                    _createdCacheRows.Add(currentRow);
                }
                else
                {
                    currentRow = _createdCacheRows[index];
                }
                // Rows get this panel's ClearServerCache rather than the caller's callback, so the
                // confirmation question and the list bookkeeping run first. With no clear callback
                // they get null, which hides their clear button.
                currentRow.SetServerCache(serverCacheHandlers[index], onSelectedCallback, onCacheClearedCallback != null ? new Action<CacheSelectionRow, ServerCacheHandler>(ClearServerCache) : null);
                // Keeps each row's position in the hierarchy matching its position in the list,
                // since reused rows may have been moved earlier.
                SetSiblingIndex(_createdCacheRows[index], index);
            }
            if (_createdCacheRows.Count > index)
            {
                // Rows left over from a longer earlier listing are hidden and moved after the
                // visible rows.
                for (int removalIndex = index; removalIndex < _createdCacheRows.Count; removalIndex++)
                {
                    _createdCacheRows[removalIndex].SetRowVisibility(false);
                    SetSiblingIndex(_createdCacheRows[removalIndex], 999);
                }
            }
            _serverCacheEntries = serverCacheHandlers;
            // Hides any blocking panel left from an earlier listing that ended with no caches.
            _noCachesBlockingPanel.SetActive(false);
            _onExitCallback = onExitCallback;
            _onCacheClearedCallback = onCacheClearedCallback;
            if (_backingGraphic != null)
            {
                _backingGraphic.SetActive(showBackingGraphic);
            }
            _showCacheTotals = showCacheTotals;
            if (_showCacheTotals)
            {
                CalculateCacheTotals();
            }
            _serverCacheTotalUI.SetActive(_showCacheTotals);
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Closes this cache selection panel
        /// </summary>
        public void CloseSelectionPanel()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Removes a cache from the panel, calls the <see cref="_onCacheClearedCallback"/> and shows the blocking panel if there are no remaining caches to display
        /// </summary>
        public void ClearServerCache(CacheSelectionRow cacheSelectionRow, ServerCacheHandler serverCacheHandler)
        {
            // Nothing changes unless the user answers yes; the whole update runs in the callback
            // passed to the question.
            ShowQuestion($"Clear {serverCacheHandler.ServerName} cache?", EDialogButtons.YesCancel, () =>
            {
                cacheSelectionRow.SetRowVisibility(false);
                // The entry may already be gone, so it is checked before removal.
                if (_serverCacheEntries.Contains(serverCacheHandler))
                {
                    _serverCacheEntries.Remove(serverCacheHandler);
                }
                if (_showCacheTotals)
                {
                    CalculateCacheTotals();
                }
                // The blocking panel appears only once the last entry is cleared, and the totals
                // UI hides at the same point.
                _noCachesBlockingPanel.SetActive(_serverCacheEntries.Count == 0);
                _serverCacheTotalUI.SetActive(_showCacheTotals && _serverCacheEntries.Count != 0);
                // The caller is told after the panel's own state is updated.
                _onCacheClearedCallback?.Invoke(serverCacheHandler);
            });
        }

        public void OnClearAllServerCachesButtonPressed()
        {
            ShowQuestion("Clear all caches?", EDialogButtons.YesCancel, () =>
            {
                // Every pooled row is hidden, including ones that were already hidden.
                foreach (CacheSelectionRow row in _createdCacheRows)
                {
                    row.SetRowVisibility(false);
                }
                // Walks backwards so that a callback removing the entry from this same list, as
                // the manage panel's clear handler does with the shared list, does not shift the
                // entries still to be visited.
                for (int i = _serverCacheEntries.Count - 1; i >= 0; i--)
                {
                    _onCacheClearedCallback?.Invoke(_serverCacheEntries[i]);
                }
                // Emptied after the callbacks so that each one still receives a valid entry.
                _serverCacheEntries.Clear();
                _noCachesBlockingPanel.SetActive(true);
                _serverCacheTotalUI.SetActive(false);
            });
        }

        /// <summary>
        /// Closes the panel and calls <see cref="_onExitCallback"/>
        /// </summary>
        public void OnClosePanelButtonPressed()
        {
            // The exit callback runs before the panel deactivates.
            _onExitCallback?.Invoke();
            CloseSelectionPanel();
        }

        /// <summary>
        /// Subclasses decide how the question is shown; yesCallback must run only on a yes answer
        /// for the clear handlers to work as confirmations.
        /// </summary>
        protected abstract void ShowQuestion(string question, EDialogButtons buttons, Action yesCallback);

        private void SetSiblingIndex(CacheSelectionRow cacheSelectionRow, int index)
        {
            cacheSelectionRow.transform.SetSiblingIndex(index);
        }

        /// <summary>
        /// Sums the file count and size of every entry currently in the stored list. Size values
        /// are labelled as KB.
        /// </summary>
        private void CalculateCacheTotals()
        {
            int fileCount = 0;
            int fileSize = 0;
            foreach (ServerCacheHandler serverCacheEntry in _serverCacheEntries)
            {
                serverCacheEntry.GetTotals(out int fileTotal, out int sizeTotal);
                fileCount += fileTotal;
                fileSize += sizeTotal;
            }
            // Above 9,999 the sum is shown in MB using integer division. For example, 12,000 gives
            // 12000/1024 = 11, shown as "11 MB". 5,000 gives "5000 KB", and 0 or less gives "0
            // KB".
            string sizeString = fileSize > 9_999 ? (fileSize / 1024).ToString() + " MB" : fileSize > 0 ? fileSize.ToString() + " KB" : "0 KB";
            string fileCountType = fileCount == 1 ? "file" : "files";

            _serverCacheTotalText.text = $"Total: {fileCount} cached {fileCountType} ({sizeString})";
        }
    }
}
