/*
 * Keeps the component selection listing for one of several view modes: Libraries and Scenery
 * browse folder trees from a LibraryManager, while Loaded, Recent and Posed show flat file lists
 * taken from singletons. Setters store new library, model or cached data and raise the base
 * class's _dataChanged or _cachedDataChanged flags. GetCurrentListing or GetCurrentListingAsync
 * later checks the flag for the active view (full or cached-only), reruns PrepareData and rebuilds
 * the view through ChangeViewMode. InitialiseNewViewMode and OpenProject decide what
 * _currentViewingProjectFolders and _currentViewingModelFiles hold, and FilterListing turns those
 * two arrays into the array handed to SetCurrentListing. Sync and async members do the same work,
 * and the sync ones are marked obsolete.
 */
using System;
using System.Collections.Generic;
using XR.External;
using XR.General;
using XR.ManageCache;
using XR.ProductionLayout;

namespace XR.ModelSelect
{
    public class BaseComponentListingManager : SelectableListingManager
    {
        /// <summary>
        /// Starts in Libraries, so a fresh instance browses library folders until ChangeViewMode
        /// picks another mode.
        /// </summary>
        protected EDataViewMode _currentDataViewMode = EDataViewMode.Libraries;
        
        private LibraryManager _libraryManager;
        /// <summary>
        /// Full (non-cached) model list, passed by ref to LibraryManager.Refresh, which may refresh
        /// or replace it.
        /// </summary>
        private CADFile[] _modelFiles;
        /// <summary>
        /// Cached-only counterpart, replaced by SetCachedModelFiles and passed by ref to
        /// RefreshCache.
        /// </summary>
        private CADFile[] _cachedModelFiles;
        /// <summary>
        /// Files of the open folder or flat mode before name filtering; null at a library root or
        /// until a mode fills it.
        /// </summary>
        protected CADFile[] _currentViewingModelFiles;
        /// <summary>
        /// True from SetModelFiles until a clear; SetFilteringState needs it together with
        /// _projectDataSet before it ends the initial refresh.
        /// </summary>
        private bool _modelDataSet;

        [Obsolete("Use the async version")]
        public void SetLibraryManager(LibraryManager libraryManager)
        {
            _libraryManager = libraryManager;
            // Uses the library's own paged setting, so paged libraries fetch folders from the web
            // instead of refreshing _modelFiles.
            PrepareData(_libraryManager.IsPagedMode);
            _dataChanged = true;
        }
        
        public async System.Threading.Tasks.Task SetLibraryManagerAsync(LibraryManager libraryManager)
        {
            _libraryManager = libraryManager;
            await PrepareDataAsync(_libraryManager.IsPagedMode);
            _dataChanged = true;
        }

        public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            if (_serverCacheHandler != null)
            {
                // Unsubscribe from the outgoing handler before the base class replaces
                // _serverCacheHandler, because after that the reference is gone and its events
                // would keep writing into this listing.
                _serverCacheHandler.CachedModelListingChanged -= OnCachedModelsListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);

            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedModelListingChanged += OnCachedModelsListingChanged;
                // Pull the handler's current cache at once, so cached-only views don't wait for
                // the next change event.
                OnCachedModelsListingChanged();
            }
        }

        private void OnCachedModelsListingChanged()
        {
            CADFile[] cachedModels = _serverCacheHandler.GetCachedModels();
            // Only stores and flags; the cached view is rebuilt on the next GetCurrentListing.
            SetCachedModelFiles(cachedModels);
        }

        [Obsolete("Use the async version")]
        public void SetModelFiles(CADFile[] modelFiles)
        {
            _modelFiles = modelFiles;

            // A null list is stored without preparing; PrepareData(false) refreshes _modelFiles
            // through the library manager.
            if (modelFiles != null)
            {
                PrepareData(false);
            }

            _dataChanged = true;
            _modelDataSet = true;
        }
        
        public async System.Threading.Tasks.Task SetModelFilesAsync(CADFile[] modelFiles)
        {
            _modelFiles = modelFiles;

            if (modelFiles != null)
            {
                await PrepareDataAsync(false);
            }

            _dataChanged = true;
            _modelDataSet = true;
        }

        public void SetCachedModelFiles(CADFile[] cachedModelFiles)
        {
            _cachedModelFiles = cachedModelFiles;
            _cachedDataChanged = true;
        }

        [Obsolete("Use the async version")]
        public void ClearModelFiles()
        {
            SetModelFiles(null);
            // Must follow SetModelFiles, which sets _modelDataSet to true.
            _modelDataSet = false;
        }

        public async System.Threading.Tasks.Task ClearModelFilesAsync()
        {
            await SetModelFilesAsync(null);
            // Must follow SetModelFilesAsync, which sets _modelDataSet to true.
            _modelDataSet = false;
        }

        public void ChangeViewMode(EDataViewMode newViewMode, bool retainCurrentFolder = false)
        {
            // The folder is kept only when staying in the same mode and asked to; for example,
            // going from Libraries to Scenery with retainCurrentFolder true still starts at the
            // root.
            if (_currentDataViewMode != newViewMode || !retainCurrentFolder)
            {
                _currentFolder = null;
            }
            
            // Viewing arrays are cleared so that modes which don't fill them, such as Libraries
            // with no open folder, show nothing stale.
            _currentViewingProjectFolders = null;
            _currentViewingModelFiles = null;
            _currentDataViewMode = newViewMode;

            // Loads the new mode's data, possibly reopening the kept folder, before the forced
            // filter below.
            InitialiseNewViewMode(_filterOptions.CachedOnly);

            ForceFilterListing();
        }

        public override void ClearData()
        {
            base.ClearData();
            _modelFiles = null;
            _currentViewingModelFiles = null;
            _modelDataSet = false;
        }

        public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            // The initial refresh flag stays set until both project and model data have been
            // supplied.
            if (InitialRefreshRequired && _projectDataSet && _modelDataSet)
            {
                _initialRefreshRequired = false;
            }

            bool changed = base.SetFilteringState(selectableListingFilterOptions);

            // A pending _dataChanged makes the next GetCurrentListing rerun PrepareData and
            // rebuild the view, so filtering is forced here only when no rebuild is pending.
            if (changed && !_dataChanged)
            {
                ForceFilterListing();
            }

            return changed;
        }

        public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            // Turning the projects listing off returns to the root, so the user isn't left inside
            // a folder.
            if (_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing && !selectableListingFilterOptions.ProjectsListing)
            {
                OpenProject(null);
            }

            bool needsSorting = false;
            // Compared before the base call, which receives the new options.
            if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
            {
                needsSorting = true;
            }
            
            base.ChangeFilterState(selectableListingFilterOptions);

            // Sorting runs first, so FilterListing builds the listing from the reordered arrays.
            if (needsSorting)
            {
                SortListing();
            }

            if (refreshFilter)
            {
                FilterListing();
            }
        }

        public override void ForceRefreshCurrentListing()
        {
            // Scenery refilters its files against _projectFolders and reopens the folder that
            // returns; Loaded re-reads the loaded files; other modes are left as they are.
            if (_currentDataViewMode == EDataViewMode.Scenery)
            {
                bool isCached = _filterOptions.CachedOnly;
                _currentFolder = _libraryManager.FilterSceneryFiles(_projectFolders, isCached, _currentFolder);
                OpenProject(_currentFolder);
            }
            else if (_currentDataViewMode == EDataViewMode.Loaded)
            {
                _currentViewingModelFiles = BaseComponentManagerBase.Instance.LoadedFiles;
                ForceFilterListing();
            }
        }

        [Obsolete("Use the async version")]
        public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            if (_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery)
            {
                bool usingCachedOnlyView = _filterOptions.CachedOnly;

                // Only the dirty flag of the view being shown counts: in a cached-only view a
                // pending full-data change waits, and the reverse.
                if (usingCachedOnlyView && _cachedDataChanged || !usingCachedOnlyView && _dataChanged)
                {
                    PrepareData(usePagedFolderSanitization);
                    // retainCurrentFolder true lets InitialiseNewViewMode try to reopen the
                    // current folder in the refreshed data.
                    ChangeViewMode(_currentDataViewMode, true);

                    if (usingCachedOnlyView)
                    {
                        _cachedDataChanged = false;
                    }
                    else
                    {
                        _dataChanged = false;
                    }
                }
                else if (usingCachedOnlyView && !_currentlyShowingCachedSelectables || !usingCachedOnlyView && _currentlyShowingCachedSelectables)
                {
                    // No new data, but the cached-only toggle differs from what is on screen, so
                    // the matching folder is reopened in the other listing.
                    _currentFolder = GetCurrentProjectInCurrentListing();
                    OpenProject(_currentFolder);
                }

                // Records which listing is now shown, for the toggle check above on the next call.
                SetCurrentlyShowingCachedSelectables(usingCachedOnlyView);
            }
            else
            {
                // Flat modes carry no folder, so they are reloaded from their source on every call
                // with the folder cleared.
                ChangeViewMode(_currentDataViewMode);
            }

            return base.GetCurrentListing(usePagedFolderSanitization);
        }

        /// <summary>
        /// Same steps as GetCurrentListing, awaiting the data preparation.
        /// </summary>
        public override async System.Threading.Tasks.Task<ModelListingSelectable[]> GetCurrentListingAsync(bool usePagedFolderSanitization)
        {
            if (_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery)
            {
                bool usingCachedOnlyView = _filterOptions.CachedOnly;

                if (usingCachedOnlyView && _cachedDataChanged || !usingCachedOnlyView && _dataChanged)
                {
                    await PrepareDataAsync(usePagedFolderSanitization);
                    ChangeViewMode(_currentDataViewMode, true);

                    if (usingCachedOnlyView)
                    {
                        _cachedDataChanged = false;
                    }
                    else
                    {
                        _dataChanged = false;
                    }
                }
                else if (usingCachedOnlyView && !_currentlyShowingCachedSelectables || !usingCachedOnlyView && _currentlyShowingCachedSelectables)
                {
                    _currentFolder = GetCurrentProjectInCurrentListing();
                    OpenProject(_currentFolder);
                }

                SetCurrentlyShowingCachedSelectables(usingCachedOnlyView);
            }
            else
            {
                ChangeViewMode(_currentDataViewMode);
            }

            return await base.GetCurrentListingAsync(usePagedFolderSanitization);
        }
        
        [Obsolete]
        protected override void PrepareListingForPagedRequest()
        {
            // Paged requests rebuild only on full-data changes, and always with paged folder
            // logic.
            if (_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery)
            {
                if (_dataChanged)
                {
                    PrepareData(true);
                    ChangeViewMode(_currentDataViewMode, true);
                }
            }
        }
        
        protected override async System.Threading.Tasks.Task PrepareListingForPagedRequestAsync()
        {
            if (_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery)
            {
                if (_dataChanged)
                {
                    await PrepareDataAsync(true);
                    ChangeViewMode(_currentDataViewMode, true);
                }
            }
        }

        public override bool PageBackAvailable()
        {
            // Flat modes have no folder hierarchy, so paging back is not offered there.
            return _currentDataViewMode switch
            {
                EDataViewMode.Libraries => _currentFolder != null,
                EDataViewMode.Scenery => _currentFolder != null,
                _ => false
            };
        }

        public override void PageBack()
        {
            // Needs an open folder, as PageBackAvailable reports; a top-level folder goes back to
            // the mode's root.
            if (_currentFolder.ParentFolder != null)
            {
                OpenProject(_currentFolder.ParentFolder);
            }
            else
            {
                OpenProject(null);
            }
        }

        public override void OpenProjectFolder(ProjectFolder projectFolder)
        {
            OpenProject(projectFolder);
        }

        [Obsolete("Use the async version")]
        protected override void PrepareData(bool usePagedLogicForFolders)
        {
            if (_libraryManager != null)
            {
                // A cached-only view refreshes the cached list by reference; otherwise paged
                // libraries are fetched from the web and non-paged ones refresh _modelFiles.
                // Nothing happens without a library manager.
                if (_filterOptions.CachedOnly)
                {
                    _libraryManager.RefreshCache(ref _cachedModelFiles);
                }
                else
                {
                    if (usePagedLogicForFolders)
                    {
                        _libraryManager.ObtainComponentLibrariesFromWeb();
                    }
                    else
                    {
                        _libraryManager.Refresh(ref _modelFiles);
                    }
                }
            }
        }
        
        protected override async System.Threading.Tasks.Task PrepareDataAsync(bool usePagedLogicForFolders)
        {
            if (_libraryManager != null)
            {
                if (_filterOptions.CachedOnly)
                {
                    _libraryManager.RefreshCache(ref _cachedModelFiles);
                }
                else
                {
                    if (usePagedLogicForFolders)
                    {
                        await _libraryManager.ObtainComponentLibrariesFromWebAsync();
                    }
                    else
                    {
                        _libraryManager.Refresh(ref _modelFiles);
                    }
                }
            }
        }

        protected override void OpenProject(ProjectFolder projectFolder)
        {
            if (projectFolder == null)
            {
                bool usingCachedOnlyView = _filterOptions.CachedOnly;
                _currentFolder = null;

                // Modes without a case here keep their viewing arrays, and only _currentFolder is
                // cleared.
                switch (_currentDataViewMode)
                {
                    case EDataViewMode.Libraries:
                        _currentViewingProjectFolders = null;
                        if (_libraryManager != null)
                        {
                            _currentViewingProjectFolders = _libraryManager.GetLibraryProjectFolders(usingCachedOnlyView);
                        }
                        _currentViewingModelFiles = null;
                        break;
                    case EDataViewMode.Scenery:
                        // Must filter assigned scenery files down first
                        _libraryManager.FilterSceneryFiles(_projectFolders, usingCachedOnlyView, null);
                        _currentViewingModelFiles = _libraryManager.GetFilteredSceneryFiles(usingCachedOnlyView);
                        _currentViewingProjectFolders = _libraryManager.GetRootSceneryFolders(usingCachedOnlyView);
                        break;
                }
            }
            else
            {
                _currentFolder = projectFolder;
                _currentViewingProjectFolders = projectFolder.GetSubFolders();
                ModelListingSelectable[] selectables = projectFolder.GetProjectSelectables();
                // Folder contents are expected to be CADFile instances; the cast throws
                // InvalidCastException otherwise.
                _currentViewingModelFiles =
                    Array.ConvertAll(selectables, item => (CADFile)item);
            }

            // Refilters so the new folder's contents reach SetCurrentListing.
            ForceFilterListing();
        }

        protected override List<ProjectFolder> GetFilteredProjects()
        {
            List<ProjectFolder> projectFoldersList = new List<ProjectFolder>();
            // && binds tighter than ||, so Libraries lists folders whatever ProjectsListing says,
            // while Scenery lists them only when ProjectsListing is on.
            if (_filterOptions.ProjectsListing && _currentDataViewMode == EDataViewMode.Scenery ||
                _currentDataViewMode == EDataViewMode.Libraries)
            {
                if (_currentViewingProjectFolders != null)
                {
                    projectFoldersList.AddRange(_currentViewingProjectFolders);
                }
            }

            return projectFoldersList;
        }

        protected override void FilterListing()
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            List<ModelListingSelectable> workingModelListing = new List<ModelListingSelectable>();
            List<ProjectFolder> projectFoldersList = GetFilteredProjects();
            List<CADFile> modelFilesList = new List<CADFile>();
            
            // Files are left out only at the Scenery root with projects listing on, where just
            // folders show.
            if (!_filterOptions.ProjectsListing || _currentDataViewMode != EDataViewMode.Scenery || _currentFolder != null)
            {
                if (_currentViewingModelFiles != null)
                {
                    modelFilesList.AddRange(_currentViewingModelFiles);
                }
            }

            if (_filterOptions.ProjectsListing && _currentDataViewMode == EDataViewMode.Scenery ||
                _currentDataViewMode == EDataViewMode.Libraries)
            {
                // Folders go into the listing first, then files.
                if (projectFoldersList.Count > 0)
                {
                    workingModelListing.AddRange(projectFoldersList);
                }
            }

            if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
            {
                // Iterates backwards so RemoveAt doesn't shift unvisited items; the test is a
                // case-insensitive substring of the file name, so "bolt" keeps "M6_Bolt" and drops
                // "Nut". Folders are not name-filtered.
                for (int i = modelFilesList.Count - 1; i >= 0; i--)
                {
                    if (modelFilesList[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        modelFilesList.RemoveAt(i);
                    }
                }
            }

            workingModelListing.AddRange(modelFilesList);
            SetCurrentListing(workingModelListing.ToArray());
        }

        protected override void SortListing()
        {
            SortProjects();

            // Sorts the viewing array in place; FilterListing copies from it, so the order carries
            // into the listing.
            if (_currentViewingModelFiles != null && _currentViewingModelFiles.Length != 0)
            {
                Array.Sort(_currentViewingModelFiles, new CADFileSorter(_filterOptions.SortType));
            }
        }

        protected virtual void InitialiseNewViewMode(bool usingCachedOnlyView)
        {
            switch (_currentDataViewMode)
            {
                case EDataViewMode.Libraries:
                    // Without a library manager the Libraries mode stays empty.
                    if (_libraryManager == null)
                    {
                        return;
                    }
                    _currentViewingProjectFolders = _libraryManager.GetLibraryProjectFolders(usingCachedOnlyView);
                    // A kept folder is matched by name among the freshly fetched folders, and the
                    // first match wins; with no match the root listing is shown.
                    if (_currentFolder != null)
                    {
                        for (int i = 0; i < _currentViewingProjectFolders.Length; i++)
                        {
                            if (_currentViewingProjectFolders[i].Name == _currentFolder.Name)
                            {
                                OpenProject(_currentViewingProjectFolders[i]);
                                return;
                            }
                        }

                        _currentFolder = null;
                    }

                    break;
                case EDataViewMode.Loaded:
                    _currentViewingModelFiles =
                        BaseComponentManagerBase.Instance.LoadedFiles;
                    break;
                case EDataViewMode.Recent:
                    _currentViewingModelFiles = BaseComponentManagerBase.Instance.RecentFiles;
                    break;
                case EDataViewMode.Scenery:
                    // FilterSceneryFiles returns the folder to show, which OpenProject loads, or
                    // the root when it is null.
                    _currentFolder = _libraryManager.FilterSceneryFiles(_projectFolders, usingCachedOnlyView, _currentFolder);
                    OpenProject(_currentFolder);
                    break;
                case EDataViewMode.Posed:
                    _currentViewingModelFiles = PoseableModelManager.Instance.GetPoseableModels();
                    break;
            }
        }
    }
}
