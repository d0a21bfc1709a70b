/*
 * Manage-cache screen. It shows the files of one server cache as rows, each row built from a
 * prefab chosen by file type, with sorting and a case-insensitive name filter. It can switch to or
 * clear other caches through the cache selection panel. SetupManageCachePanel must run first: it
 * fetches FileCacheManager and the list of caches with content, sets a size-descending sort and
 * selects the manager's current cache. Every sort or filter change destroys all rows and rebuilds
 * them from _cachedFiles. The list of caches with content is passed by reference to the selection
 * panel, so removals made there and here affect the same list.
 */
namespace XR.ManageCache
{
    using External;
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UI;
    using UnityEngine;
    using Utility;

    public abstract class BaseManageCachePanel : MonoBehaviour
    {
        [SerializeField]
        protected Transform _rowParent;

        [SerializeField]
        private Sprite _modelNoThumbnailIcon;

        [SerializeField]
        private GameObject _inCacheMessagePanel;

        [SerializeField]
        private TMP_Text _inCacheMessageText;

        [Header("Cached File Rows")]
        [SerializeField]
        private DataCachedFileRow _dataCachedFileRowPrefab;

        [SerializeField]
        private ModelCachedFileRow _modelCachedFileRowPrefab;

        [SerializeField]
        protected ExperienceCachedFileRow _experienceCachedFileRowPrefab;

        [SerializeField]
        private OutputCachedFileRow _outputCachedFileRowPrefab;

        [SerializeField]
        private MiscellaneousCachedFileRow _miscellaneousCachedFileRowPrefab;

        [Header("Sorting & Filtering")]
        [SerializeField]
        private SortButton _sortNameButton;

        [SerializeField]
        private SortButton _sortDateButton;

        [SerializeField]
        private SortButton _sortSizeButton;

        [SerializeField]
        private BaseTSInputField _filterTextInputField;

        [Header("Server Cache Selection")]
        [SerializeField]
        private TMP_Text _currentCacheText;

        [SerializeField]
        protected BaseTSButton _cacheSelectionButtonBehaviour;

        [SerializeField]
        private CacheSelectionPanel _cacheSelectionPanel;


        /// <summary>
        /// Reused when the filter changes or another cache is selected, so those rebuilds keep the
        /// last chosen order.
        /// </summary>
        protected SortType _currentSortType = SortType.NameAsc;

        /// <summary>
        /// Entries of the current cache. With no filter, SortListings sorts this list in place, so
        /// the chosen order persists in it.
        /// </summary>
        private List<CachedFile> _cachedFiles = new List<CachedFile>();

        /// <summary>
        /// False after the rows are cleared and true once a populate finds files. It controls
        /// whether SortListings may show or hide the filter message.
        /// </summary>
        protected bool _viewableFiles = true;

        private FileCacheManager _fileCacheManager;

        protected ServerCacheHandler _currentCache;

        /// <summary>
        /// Caches offered in the selection panel. Entries are removed when a cache turns out empty
        /// or is cleared, which drives the selection button state.
        /// </summary>
        private List<ServerCacheHandler> _allCachesWithContent;

        public Sprite ModelNoThumbnailIcon => _modelNoThumbnailIcon;

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the old rows briefly coexist
        /// with rows instantiated right after.
        /// </summary>
        protected virtual void ClearManageCachePanel()
        {
            foreach (Transform child in _rowParent)
            {
                Destroy(child.gameObject);
            }
            _viewableFiles = false;
        }

        protected virtual void PopulateManageCachePanel(SortType sortType)
        {
            // Each populate rebuilds from scratch; an empty cache shows the empty message and
            // leaves _viewableFiles false.
            ClearManageCachePanel();

            if (_cachedFiles.Count == 0)
            {
                DisplayCacheEmptyMessage();
            }
            else
            {
                _viewableFiles = true;
            }

            foreach (CachedFile cachedFile in SortListings(sortType))
            {
                // Each entry gets the prefab matching its type. The panel passes itself as
                // ManageCachePanel, which rows use for deletes and the placeholder icon.
                CachedFileRow currentPrefab = Instantiate(GetRowPrefabForType(cachedFile.FileType), _rowParent);
                currentPrefab.SetLinkedFile(cachedFile, this as ManageCachePanel);
            }
        }

        protected virtual CachedFileRow GetRowPrefabForType(CachedFileType type)
        {
            // Any type not listed logs an error and yields null.
            switch (type)
            {
                case CachedFileType.Data:
                    return _dataCachedFileRowPrefab;

                case CachedFileType.Miscellaneous:
                    return _miscellaneousCachedFileRowPrefab;

                case CachedFileType.Model:
                    return _modelCachedFileRowPrefab;

                case CachedFileType.Experience:
                    return _experienceCachedFileRowPrefab;

                case CachedFileType.Output:
                    return _outputCachedFileRowPrefab;
            }
            Debug.LogError("Fell through switch statement for GetRowPrefabForType, returning null");
            return null;
        }

        protected virtual List<CachedFile> SortListings(SortType sortType)
        {
            // Stored before sorting so that later rebuilds reuse this order.
            _currentSortType = sortType;
            List<CachedFile> sortedListings;

            // A non-empty filter produces a new filtered list. Otherwise the list sorted below is
            // _cachedFiles itself.
            if (!string.IsNullOrEmpty(_filterTextInputField.text))
            {
                sortedListings = FilterListings();
            }
            else
            {
                sortedListings = _cachedFiles;
            }

            if (sortedListings.Count > 0)
            {
                // The message is touched only when the cache has files, so an empty-cache message
                // set by DisplayCacheEmptyMessage is left alone.
                if (_viewableFiles)
                {
                    _inCacheMessagePanel.SetActive(false);
                }

                switch (sortType)
                {
                    case SortType.NameAsc:
                        sortedListings.Sort((CachedFile x, CachedFile y) =>
                        {
                            // string.CompareTo uses culture-sensitive comparison of the display
                            // names.
                            return x.FileName.CompareTo(y.FileName);
                        });
                        break;

                    case SortType.NameDes:
                        sortedListings.Sort((CachedFile x, CachedFile y) =>
                        {
                            // Descending orders negate the ascending comparison.
                            return -x.FileName.CompareTo(y.FileName);
                        });
                        break;

                    case SortType.DateAsc:
                        sortedListings.Sort((CachedFile x, CachedFile y) =>
                        {
                            return x.DateCreated.CompareTo(y.DateCreated);
                        });
                        break;

                    case SortType.DateDes:
                        sortedListings.Sort((CachedFile x, CachedFile y) =>
                        {
                            return -x.DateCreated.CompareTo(y.DateCreated);
                        });
                        break;

                    case SortType.SizeAsc:
                        sortedListings.Sort((CachedFile x, CachedFile y) =>
                        {
                            return x.FileSize.CompareTo(y.FileSize);
                        });
                        break;

                    case SortType.SizeDes:
                        sortedListings.Sort((CachedFile x, CachedFile y) =>
                        {
                            return -x.FileSize.CompareTo(y.FileSize);
                        });
                        break;
                }
            }
            else
            {
                // Reached when the filter matches nothing in a non-empty cache.
                if (_viewableFiles)
                {
                    _inCacheMessagePanel.SetActive(true);
                    _inCacheMessageText.SetText("No files in the cache containing this filter text.");
                }
            }

            return sortedListings;
        }

        private List<CachedFile> FilterListings()
        {
            List<CachedFile> filteredListings = new List<CachedFile>();
            foreach (var listing in _cachedFiles)
            {
                // Both sides are lowercased, so the filter "mod" matches "Models Listing File".
                if (listing.FileName.ToLower().Contains(_filterTextInputField.text.ToLower()))
                {
                    filteredListings.Add(listing);
                }
            }
            return filteredListings;
        }

        private void InitialiseSortButtons()
        {
            // The size button starts as the selected sort, matching the size-descending order that
            // setup applies.
            _sortSizeButton.SetInitialSelectedSortButton(true);
            _sortDateButton.SetButtonUnselected();
            _sortNameButton.SetButtonUnselected();
        }

        protected virtual void OnServerCacheSelected(ServerCacheHandler serverCacheHandler)
        {
            // The cache is stored first because populate, the empty message and the button state
            // all read _currentCache.
            _currentCache = serverCacheHandler;
            _cachedFiles = _currentCache.GetListOfAllCachedFiles();
            PopulateManageCachePanel(_currentSortType);
            _cacheSelectionPanel.CloseSelectionPanel();
            _currentCacheText.text = _currentCache.ServerName;
            // A cache found empty is dropped from the selectable list, so the selection panel
            // stops offering it.
            if (_cachedFiles.Count == 0 && _allCachesWithContent.Contains(serverCacheHandler))
            {
                _allCachesWithContent.Remove(serverCacheHandler);
            }
            SetCacheSelectButtonState();
        }

        private void OnServerCacheCleared(ServerCacheHandler serverCacheHandler)
        {
            // The selection panel may already have removed this cache from the shared list, hence
            // the Contains check.
            _fileCacheManager.ClearServerCache(serverCacheHandler);
            if (_allCachesWithContent.Contains(serverCacheHandler))
            {
                _allCachesWithContent.Remove(serverCacheHandler);
            }

            // The rows are cleared only when the cleared cache is the one on screen, matched by
            // ServerID.
            if (_currentCache.ServerID == serverCacheHandler.ServerID)
            {
                ClearManageCachePanel();
                DisplayCacheEmptyMessage();
            }
            SetCacheSelectButtonState();
        }


        protected virtual void SetCacheSelectButtonState()
        {
            // The button is enabled only if there is another cache to switch to. [A, B] gives
            // true; [A] with A current gives false; [B] with A current gives true; a null list
            // gives false.
            bool active = _allCachesWithContent != null && (_allCachesWithContent.Count > 1 || (_allCachesWithContent.Count == 1 && _allCachesWithContent[0].ServerID != _currentCache.ServerID));
            _cacheSelectionButtonBehaviour.interactable = active;
        }

        protected virtual void DisplayCacheEmptyMessage()
        {
            _inCacheMessagePanel.SetActive(true);
            // Reads _currentCache, so a cache must have been selected first.
            _inCacheMessageText.SetText("No cached data associated with " + _currentCache.ServerName);
        }

        protected abstract void ShowQuestion(string question, EDialogButtons buttons, Action yesCallback);

        /// <summary>
        /// Initialisation of the manage cache panel
        /// </summary>
        public virtual void SetupManageCachePanel()
        {
            _fileCacheManager = General.Managers.Get<FileCacheManager>();
            // The question is only asked here. The rest of setup continues straight away, and the
            // old files are cleared only if the user later answers yes.
            if (_fileCacheManager.IsOldCacheSystemDetected)
            {
                ShowQuestion("Old cache system detected. This is no longer usable in this version of the application. Do you wish to clear the old cache files?", EDialogButtons.YesNo, () => {

                    _fileCacheManager.ClearOldCacheSystem();
                });
            }

            _allCachesWithContent = _fileCacheManager.AllCachesWithContent;
            // Must be set before OnServerCacheSelected, because that call populates using
            // _currentSortType.
            _currentSortType = SortType.SizeDes;
            OnServerCacheSelected(_fileCacheManager.CurrentServerCache);
            InitialiseSortButtons();
        }

        public virtual void SetEnabled(bool enabled)
        {
            gameObject.SetActive(enabled);
        }

        /// <summary>
        /// Called when the size sort button is pressed
        /// </summary>
        public void OnSortSizeButtonPressed()
        {
            // The pressed button updates first and the others are reset; its SortDescending value
            // then picks the descending or ascending size order.
            _sortSizeButton.OnSortButtonPressed();
            _sortDateButton.SetButtonUnselected();
            _sortNameButton.SetButtonUnselected();
            PopulateManageCachePanel(_sortSizeButton.SortDescending ? SortType.SizeDes : SortType.SizeAsc);
        }

        /// <summary>
        /// Called when the date sort button is pressed
        /// </summary>
        public void OnSortDateButtonPressed()
        {
            // Same pattern as the size button, using date order.
            _sortDateButton.OnSortButtonPressed();
            _sortSizeButton.SetButtonUnselected();
            _sortNameButton.SetButtonUnselected();
            PopulateManageCachePanel(_sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc);
        }

        /// <summary>
        /// Called when the name sort button is pressed
        /// </summary>
        public void OnSortNameButtonPressed()
        {
            // Same pattern as the size button, using name order.
            _sortNameButton.OnSortButtonPressed();
            _sortSizeButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();
            PopulateManageCachePanel(_sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc);
        }


        /// <summary>
        /// Called when the clear cache button is pressed
        /// </summary>
        public void ClearCacheButtonClicked()
        {
            // The current cache is removed from the selectable list before the button state is
            // recomputed, so the button reflects the cleared cache.
            _fileCacheManager.ClearServerCache(_currentCache);
            ClearManageCachePanel();
            _allCachesWithContent.Remove(_currentCache);
            SetCacheSelectButtonState();
            DisplayCacheEmptyMessage();
        }

        public void OnFilterTextChanged()
        {
            // Rebuilds with the stored sort order; SortListings applies the new filter text.
            PopulateManageCachePanel(_currentSortType);
        }

        public void ClearFilterText()
        {
            // The filter is emptied before the rebuild so all entries return, and the message
            // panel is hidden afterwards.
            _filterTextInputField.text = string.Empty;
            PopulateManageCachePanel(_currentSortType);
            _inCacheMessagePanel.SetActive(false);
        }

        /// <summary>
        /// Called when the server cache selection button is pressed, displays the cache selection panel populated with every server cache that has content
        /// </summary>
        public void ShowServerCacheSelection()
        {
            // Passes the shared list, this panel's select and clear handlers, no exit callback and
            // no backing graphic, with totals shown.
            _cacheSelectionPanel.ShowCacheListing(_allCachesWithContent, OnServerCacheSelected, OnServerCacheCleared, null, false, true);
        }

        public void DeleteCachedFile(string filePath)
        {
            // Removes the first entry with a matching path. The break is required because changing
            // a List while enumerating it with foreach throws on the next step.
            foreach (var cachedFile in _cachedFiles)
            {
                if (cachedFile.FilePath.Equals(filePath))
                {
                    _cachedFiles.Remove(cachedFile);
                    break;
                }
            }
        }

        public void DeleteCachedEntry(CachedFile cachedFile)
        {
            // Updates only the list and the messages; the row itself is destroyed through
            // DeleteRowEntry.
            if (_cachedFiles.Contains(cachedFile))
            {
                _cachedFiles.Remove(cachedFile);
            }

            if (_cachedFiles.Count == 0)
            {
                // A cache that becomes empty is dropped from the selectable list.
                if (_allCachesWithContent.Contains(_currentCache))
                {
                    _allCachesWithContent.Remove(_currentCache);
                }
                DisplayCacheEmptyMessage();
            }
        }

        public virtual void DeleteRowEntry(CachedFileRow rowEntry)
        {
            Destroy(rowEntry.gameObject);
        }
    }
}
