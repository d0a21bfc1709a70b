using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.ManageCache;


namespace XR.ModelSelect
{
    /// <summary>
    /// This is the shared base for selectable listings. It keeps separate folder trees for the full
    /// and cached views, plus the current folder, filters and the result listing.
    /// </summary>
    public abstract class SelectableListingManager
    {
        /// <summary>
        /// Subclasses replace entries and whole folder trees through ref parameters, so these
        /// fields cannot be readonly.
        /// </summary>
        protected Dictionary<Guid, ProjectFolder> _projectFolderDictionary = new Dictionary<Guid, ProjectFolder>();
        protected Dictionary<Guid, ProjectFolder> _cachedProjectFolderDictionary = new Dictionary<Guid, ProjectFolder>();

        protected FileCacheManager _cacheManager;

        protected bool _initialRefreshRequired = true;
        protected ProjectFolder[] _projectFolders;
        protected ProjectFolder[] _cachedProjectFolders;
        protected ProjectFolder[] _currentViewingProjectFolders;
        protected SelectableListingFilterOptions _filterOptions = new SelectableListingFilterOptions();

        protected ProjectFolder _currentFolder;

        protected ProjectFolder[] _rootFolders;
        protected ProjectFolder[] _cachedRootFolders;
        protected ProjectFolder _commonFolder;

        protected bool _projectDataSet;
        protected bool _dataChanged;
        protected bool _cachedDataChanged;

        protected ServerCacheHandler _serverCacheHandler;

        private ModelListingSelectable[] _currentListing;

        protected bool _currentlyShowingCachedSelectables;

        /// <summary>
        /// Whether or not an initial refresh is required to process.
        /// </summary>
        public virtual bool InitialRefreshRequired
        {
            get
            {
                return _initialRefreshRequired;
            }
        }

        /// <summary>
        /// Whether data about project listings has changed.
        /// </summary>
        public bool DataChanged
        {
            get
            {
                return _dataChanged;
            }
        }

        /// <summary>
        /// Whether the data about cached <see cref="ModelListingSelectable"/> has changed.
        /// </summary>
        public bool CachedDataChanged
        {
            get
            {
                return _cachedDataChanged;
            }
        }

        /// <summary>
        /// The specific <see cref="ProjectFolder"/> that is currently in view. Will return null if in the root folder.
        /// </summary>
        public ProjectFolder CurrentFolder
        {
            get
            {
                return _currentFolder;
            }
        }


        /// <summary>
        /// Prepares this instance.
        /// </summary>
        public SelectableListingManager()
        {
            _cacheManager = General.Managers.Get<FileCacheManager>();
        }


        /// <summary>
        /// Set manual state about the pending refresh.
        /// </summary>
        /// <param name="state">
        /// The refresh type.
        /// </param>
        public void SetInitialRefreshState(bool state)
        {
            _initialRefreshRequired = state;
        }

        /// <summary>
        /// Set the <see cref="ServerCacheHandler"/> that will be used to reference which
        /// selectables are which cached/not stored on an external device.
        /// </summary>
        /// <param name="serverCacheHandler">
        /// Reference to the <see cref="ServerCacheHandler"/>.
        /// </param>
        public virtual void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            _serverCacheHandler = serverCacheHandler;
        }

        /// <summary>
        /// Set collection of data about project listings.
        /// </summary>
        /// <param name="projectFolders">
        /// An array of projects to search through.
        /// </param>
        public virtual void SetProjects(ProjectFolder[] projectFolders)
        {
            _commonFolder = null;

            EstablishProjects(projectFolders);
     
            // Both views are marked dirty because both folder trees are rebuilt.
            _dataChanged = true;
            _cachedDataChanged = true;
            _projectDataSet = true;
        }

        /// <summary>
        /// Clear all project folders.
        /// </summary>
        public virtual void ClearProjects()
        {
            SetProjects(null);

            _projectDataSet = false;
        }

        /// <summary>
        /// Clear data about the current data.
        /// </summary>
        public virtual void ClearData()
        {
            _currentFolder = null;
            _initialRefreshRequired = true;
            _dataChanged = true;

            _currentListing = null;

            _projectFolders = null;
            _currentViewingProjectFolders = null;

            _projectDataSet = false;

            // Filters go back to their defaults. ModelListingManager also clears its own arrays
            // after this runs.
            _filterOptions = new SelectableListingFilterOptions();
        }

        /// <summary>
        /// Set the current filtering state (to manage types of listings/file sorting).
        /// </summary>
        /// <param name="selectableListingFilterOptions">
        /// The defined filtering state.
        /// </param>
        public virtual bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            bool dataChanged = false;

            if (!_filterOptions.Equals(selectableListingFilterOptions))
            {
                dataChanged = true;
            }

            // A copy is stored so that later changes to the caller's object cannot silently change
            // the filters.
            _filterOptions = new SelectableListingFilterOptions(selectableListingFilterOptions);

            return dataChanged;
        }

        /// <summary>
        /// Define refreshing/filtering state.
        /// </summary>
        /// <param name="selectableListingFilterOptions">
        /// The defined filtering state.
        /// </param>
        /// <param name="refreshFilter">
        /// Whether the filter should be refreshed.
        /// </param>
        public virtual void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            _filterOptions = new SelectableListingFilterOptions(selectableListingFilterOptions);
        }

        public void SetCurrentlyShowingCachedSelectables(bool showingCachedSelectables)
        {
            _currentlyShowingCachedSelectables = showingCachedSelectables;
        }

        /// <summary>
        /// Force a new filtering listing to commence.
        /// </summary>
        public virtual void ForceRefreshCurrentListing()
        {

        }

        /// <summary>
        /// Force a new filtering listing to commence.
        /// </summary>
        public virtual void ForceFilterListing()
        {
            SortListing();
            FilterListing();
        }


        /// <summary>
        /// Retrieve the current listing with the set projects and filters.
        /// </summary>
        /// <param name="usePagedFolderSanitization">
        /// Whether to adjust the page count logic for folders to match the current
        /// page folder count limits.
        /// </param>
        /// <returns>
        /// The current collection of <see cref="ModelListingSelectable"/>.
        /// </returns>
        [Obsolete]
        public virtual ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            _initialRefreshRequired = false;

            return _currentListing;
        }
        /// <summary>
        /// Retrieve the current listing with the set projects and filters.
        /// </summary>
        /// <param name="usePagedFolderSanitization">
        /// Whether to adjust the page count logic for folders to match the current
        /// page folder count limits.
        /// </param>
        /// <returns>
        /// The current collection of <see cref="ModelListingSelectable"/>.
        /// </returns>
        public virtual Task<ModelListingSelectable[]> GetCurrentListingAsync(bool usePagedFolderSanitization)
        {
            _initialRefreshRequired = false;

            return Task.FromResult(_currentListing);
        }


        /// <summary>
        /// Retrieve a page of the listing based on the query provided. This may kick off a new listing 
        /// push from the server if required.
        /// </summary>
        /// <param name="query">
        /// The page query, indicating the current context of the database.
        /// </param>
        public virtual async Task<ListingPageResult> RequestCurrentListingPageAsync(BaseListingPageQuery query)
        {
            // A duplicate query returns null straight away. Callers must treat null as "ignored"
            // as well as "failed".
            if (BasePagedListingManager.Instance.IsQueryCurrentlyBeingProcessed(query))
            {
                Debug.Log("This Page Query is already being processed, so this new request will be ignored");
                return null; // Avoid re-preparing the async listing request
            }

            // Folders must be rebuilt and sorted before the query collects the folders already on
            // the page.
            await PrepareListingForPagedRequestAsync();

            // This is now a necessary evil. As this method is dealing with an 'Already updated' dataset,
            // it is difficult to rely entirely on the database to prevent manual duplication, as subfolders
            // can sort of overlap the direct folders a query is requesting/checking for.
            query.UpdateQueryWithFoldersAlreadyOnPage(GetFilteredProjects());


            // Acquire the page with a callback approach for async handling
            ListingPageResult result = null;
            // The callback sets these captured locals. The loop below polls every 100 ms until the
            // callback has run or the deadline passes.
            bool isProcessing = true;
            
            BasePagedListingManager.Instance.AcquireListingPage(query, (r) => 
            { 
                result = r; 
                isProcessing = false; 
            });
            
            // Wait for the async operation to complete
            float timeout = Time.time + 30f; // 30 second timeout
            // Time.time is scaled game time. It stops while the game is paused or timeScale is 0,
            // so the 30 second limit stretches with it.
            while (isProcessing && Time.time < timeout)
            {
                await Task.Delay(100);
            }
            
            // On timeout the result is still null even if the callback fires later, and
            // _currentListing keeps its previous contents.
            if (isProcessing)
            {
                Debug.LogWarning("[Listing] Timeout acquiring page");
            }
            else if (result != null && result.Selectables != null)
            {
                // This is just a nasty backwards compatibility measure during the implementation of the paging system.
                // While paging is being implemented, any other interfaces into different listings will not have been
                // updated, or apply the same level of importance. In order to make sure no references are broken while 
                // creating such a massive feature, this is just a (temporary) backwards compatible hack. 
                _currentListing = result.Selectables;
            }
            else if (result == null || result.Error != "Cancelled")
            {
                // A cancelled result is expected and is not logged.
                Debug.LogWarning("[Listing] Failed to acquire page - result not set");
            }

            return result;
        }

        /// <summary>
        /// Prepare this listing to support paged server requests.
        /// </summary>
        [Obsolete]
        protected virtual void PrepareListingForPagedRequest()
        {
            // Any time a paged request is made, the listing should be prepared to work with such requests.
            if (_dataChanged)
            {
                PrepareData(true);
                SortListing();
            }
        }

        /// <summary>
        /// Prepare this listing to support paged server requests.
        /// </summary>
        protected virtual async Task PrepareListingForPagedRequestAsync()
        {
            // Any time a paged request is made, the listing should be prepared to work with such requests.
            if (_dataChanged)
            {
                await PrepareDataAsync(true);
                SortListing();
            }
        }

        /// <summary>
        /// Check if the user can navigate to a listing page above the current one.
        /// Only applicable to paged listings. Default returns have it unavailable.
        /// </summary>
        /// <returns>
        /// Whether the user can page up a level.
        /// </returns>
        public virtual bool PageBackAvailable()
        {
            return false;
        }

        /// <summary>
        /// If in the current context of the listing, the user is able to 'go back' to a previous page,
        /// then trigger that action.
        /// </summary>
        public virtual void PageBack()
        {
        }

        /// <summary>
        /// Request that the manager transitions to viewing the contents of a @<see cref="ProjectFolder"/>.
        /// </summary>
        /// <param name="projectFolder">
        /// The project folder to view.
        /// </param>
        public virtual void OpenProjectFolder(ProjectFolder projectFolder)
        {
            
        }


        /// <summary>
        /// Updates the <see cref="ModelListingSelectable"/> in the current listing if it is due
        /// to some form of caching on the device.
        /// </summary>
        /// <param name="updatedData">
        /// The model data with updated information from the cache listing.
        /// </param>
        public void UpdateSelectable(CADFile updatedData)
        {
            // Overwrite the file in place, and use the updated cached information
            // from the referenced CADFile.
            for (int i = 0; i < _currentListing.Length; i++)
            {
                // Every entry with the matching Id is replaced. This throws if _currentListing is
                // null.
                if (_currentListing[i].SelectableType == EModelListingSelectableType.CADFile &&
                    ((CADFile)_currentListing[i]).Id == updatedData.Id)
                {
                    _currentListing[i] = updatedData;
                }
            }
        }


        /// <summary>
        /// Prepare listing to be processed.
        /// </summary>
        [Obsolete]
        protected abstract void PrepareData(bool usePagedLogicForFolders);

        /// <summary>
        /// Show the contents of the given project folder, or the root listing when null.
        /// </summary>
        protected abstract void OpenProject(ProjectFolder projectFolder);

        /// <summary>
        /// Apply the current filters to the listing in view.
        /// </summary>
        protected abstract void FilterListing();

        /// <summary>
        /// Sort the listing in view.
        /// </summary>
        protected abstract void SortListing();
        
        /// <summary>
        /// Prepare listing to be processed.
        /// </summary>
        protected virtual Task PrepareDataAsync(bool usePagedLogicForFolders)
        {
            return Task.CompletedTask;
        }


        /// <summary>
        /// Establish required information about each model project listing/project folder.
        /// Copies projects to provide a filtered version if required.
        /// </summary>
        /// <param name="projectFolders">
        /// An array of projects.
        /// </param>
        protected void EstablishProjects(ProjectFolder[] projectFolders)
        {
            // Clear before copying, because CopyProjects skips Ids that are already present.
            // Otherwise stale folders from the last load would survive.
            _cachedProjectFolderDictionary.Clear();

            // Each view gets its own clones, so trimming empty folders in one view does not change
            // the other or the source folders.
            CopyProjects(projectFolders, ref _cachedProjectFolders, ref _cachedProjectFolderDictionary);
            LinkProjectFolders(ref _cachedProjectFolders, ref _cachedProjectFolderDictionary,
                ref _cachedRootFolders);

            AssignCommonFolders();

            _projectFolderDictionary.Clear();

            CopyProjects(projectFolders, ref _projectFolders, ref _projectFolderDictionary);
            LinkProjectFolders(ref _projectFolders, ref _projectFolderDictionary, ref _rootFolders);

            AssignCommonFolders();
        }

        /// <summary>
        /// Rebuild the projects listing from the folders last set, so files from an earlier pass
        /// are not added to its folders twice.
        /// </summary>
        protected void ResetProjectsListing()
        {
            _projectFolderDictionary.Clear();

            CopyProjects(_projectFolders, ref _projectFolders, ref _projectFolderDictionary);
            LinkProjectFolders(ref _projectFolders, ref _projectFolderDictionary, ref _rootFolders);

            AssignCommonFolders();
        }

        /// <summary>
        /// Reset the cached projects listing to the normal project listing.
        /// This is required when using a normal listing within this model,
        /// but requesting cached files.
        /// </summary>
        protected void ResetCachedProjectsListing()
        {
            // This uses the global list, not the folders last passed to SetProjects.
            ProjectFolder[] projectFolders = ListingManager.Instance.ProjectFolders;
            _cachedProjectFolderDictionary.Clear();

            CopyProjects(projectFolders, ref _cachedProjectFolders, ref _cachedProjectFolderDictionary);
            LinkProjectFolders(ref _cachedProjectFolders, ref _cachedProjectFolderDictionary,
                ref _cachedRootFolders);

            AssignCommonFolders();
        }


        /// <summary>
        /// Copy all project folders so the original copy is not interacted with.
        /// This simplifies any sanitisation state on projects for this manager.
        /// </summary>
        protected void CopyProjects(ProjectFolder[] projectFolders, ref ProjectFolder[] targetCollection,
            ref Dictionary<Guid, ProjectFolder> targetDictionary)
        {
            if (projectFolders == null)
            {
                targetCollection = null;

                return;
            }

            int length = projectFolders.Length;
            targetCollection = new ProjectFolder[length];

            for (int i = 0; i < length; i++)
            {
                targetCollection[i] = projectFolders[i].Clone();

                // For a duplicate Id, only the first clone goes into the dictionary, but every
                // clone stays in the array.
                if (!targetDictionary.ContainsKey(targetCollection[i].Id))
                {
                    targetDictionary.Add(targetCollection[i].Id, targetCollection[i]);

                    // The last folder named or typed "Common" wins. AssignCommonFolders then marks
                    // only that one.
                    if (targetCollection[i].Name == "Common" || targetCollection[i].Type == "Common")
                    {
                        _commonFolder = targetCollection[i];
                    }
                }
            }
        }

        /// <summary>
        /// Link project folders that contain parents.
        /// Any folder without a parent ID will be considered a 'root'.
        /// </summary>
        /// <param name="projectFolders">
        /// The collection of <see cref="ProjectFolder"/>.
        /// </param>
        /// <param name="targetDictionary">
        /// The listing of folders based on their ID.
        /// </param>
        /// <param name="rootFoldersCollection">
        /// Will be provided with a collection of root folders, without the folders 
        /// themselves having any parent folders.
        /// </param>
        protected void LinkProjectFolders(ref ProjectFolder[] projectFolders,
            ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] rootFoldersCollection)
        {
            List<ProjectFolder> rootFoldersList = new List<ProjectFolder>();

            if (projectFolders != null)
            {
                for (int i = 0; i < projectFolders.Length; i++)
                {
                    Guid parentFolderID = projectFolders[i].ParentId;

                    // This throws KeyNotFoundException if the parent Id is not in the list that
                    // was given.
                    if (parentFolderID != Guid.Empty)
                    {
                        projectFolders[i].SetParentFolder(targetDictionary[parentFolderID]);

                        targetDictionary[parentFolderID].AddSubFolder(projectFolders[i]);
                    }
                    else
                    {
                        rootFoldersList.Add(projectFolders[i]);
                    }
                }
            }

            rootFoldersCollection = rootFoldersList.ToArray();
        }


        /// <summary>
        /// Assign the given listing.
        /// </summary>
        /// <param name="currentListing">The collection.</param>
        protected void SetCurrentListing(ModelListingSelectable[] currentListing)
        {
            _currentListing = currentListing;
        }


        /// <summary>
        /// Sanitises the current model listing for any subfolders, removing any with no available
        /// listings.
        /// </summary>
        protected virtual void SanitizeProjectFolders(EModelListingSelectableType type, bool usePagedLogic)
        {
            if (_filterOptions.CachedOnly)
            {
                SanitizeProjectFolders(type, ref _cachedRootFolders, false);
            }
            else
            {
                SanitizeProjectFolders(type, ref _rootFolders, usePagedLogic);
            }
        }
        private void SanitizeProjectFolders(EModelListingSelectableType type, ref ProjectFolder[] rootFoldersCollection,
            bool usePagedLogic)
        {
            if (rootFoldersCollection == null)
            {
                // An empty array replaces null so later reads see no root folders instead of
                // crashing.
                rootFoldersCollection = new ProjectFolder[0];

                return;
            }

            List<ProjectFolder> sanitisedRootFoldersCollection = new List<ProjectFolder>(rootFoldersCollection);

            // The loop walks backwards so that RemoveAt does not shift items that have not been
            // checked yet. SanitizeProjectFolder returns true when the folder should be removed.
            for (int i = sanitisedRootFoldersCollection.Count - 1; i >= 0; i--)
            {
                if (sanitisedRootFoldersCollection[i].SanitizeProjectFolder(type, usePagedLogic))
                {
                    sanitisedRootFoldersCollection.RemoveAt(i);
                }
            }

            rootFoldersCollection = sanitisedRootFoldersCollection.ToArray();
        }


        /// <summary>
        /// Refreshes counts of project folders after sanitising stale state on child items.
        /// </summary>
        protected void RefreshProjectFoldersCounts()
        {
            if (_filterOptions.CachedOnly)
            {
                RefreshProjectFoldersCounts(ref _cachedRootFolders);
            }
            else
            {
                RefreshProjectFoldersCounts(ref _rootFolders);

            }
        }
        private void RefreshProjectFoldersCounts(ref ProjectFolder[] rootFoldersCollection)
        {
            if (rootFoldersCollection == null)
            {
                return;
            }

            for (int i = 0; i < rootFoldersCollection.Length; i++)
            {
                rootFoldersCollection[i].RefreshChildCounts();
            }
        }


        /// <summary>
        /// Attempts to retrieve the current project in view, ensuring if the project has gone, then
        /// back to root.
        /// </summary>
        /// <returns>
        /// Project in view, or null if none available.
        /// </returns>
        protected ProjectFolder GetCurrentProjectInCurrentListing()
        {
            if (_filterOptions.CachedOnly)
            {
                return GetCurrentProjectInListing(ref _cachedProjectFolderDictionary);
            }
            else
            {
                return GetCurrentProjectInListing(ref _projectFolderDictionary);
            }
        }
        private ProjectFolder GetCurrentProjectInListing(ref Dictionary<Guid, ProjectFolder> targetDictionary)
        {
            if (_currentFolder == null)
            {
                return null;
            }

            // An empty folder counts as gone. The view drops back to the root instead of showing
            // an empty page.
            if (targetDictionary.ContainsKey(_currentFolder.Id) && targetDictionary[_currentFolder.Id].SelectableCount > 0)
            {
                return targetDictionary[_currentFolder.Id];
            }

            return null;
        }


        /// <summary>
        /// Filters the project folders based on the configuration of the model user interface.
        /// </summary>
        /// <returns>
        /// List of <see cref="ProjectFolder"/>.
        /// </returns>
        protected virtual List<ProjectFolder> GetFilteredProjects()
        {
            List<ProjectFolder> filteredProjects = new List<ProjectFolder>();

            if (_filterOptions.ProjectsListing && _currentViewingProjectFolders != null)
            {
                filteredProjects.AddRange(_currentViewingProjectFolders);
            }

            if (_filterOptions.ShowOnlyCommonFiles)
            {
                if (_currentFolder == null)
                {
                    for (int i = filteredProjects.Count - 1; i >= 0; i--)
                    {
                        if (!filteredProjects[i].IsCommonFolder)
                        {
                            filteredProjects.RemoveAt(i);
                        }
                    }
                }
            }
            else if (!_filterOptions.ShowCommonFiles)
            {
                if (_currentFolder == null)
                {
                    // This loop walks forwards while removing. After a removal, the item that
                    // moves into that slot is skipped, so two common folders next to each other
                    // leave the second one in the list.
                    for (int i = 0; i < filteredProjects.Count; i++)
                    {
                        if (filteredProjects[i].IsCommonFolder)
                        {
                            filteredProjects.RemoveAt(i);
                        }
                    }
                }
            }

            return filteredProjects;
        }

        /// <summary>
        /// Sorts the current project listings.
        /// </summary>
        protected void SortProjects()
        {
            if (_currentViewingProjectFolders != null && _currentViewingProjectFolders.Length > 0)
            {
                Array.Sort(_currentViewingProjectFolders, new ProjectFolderSorter(_filterOptions.SortType));
            }
        }

        /// <summary>
        /// Assign common folder, if available.
        /// </summary>
        private void AssignCommonFolders()
        {
            if (_commonFolder == null)
            {
                return;
            }

            _commonFolder.SetIsCommonFolder(true);
        }
    }
}
