/*
 * Keeps the model listing as two arrays of CAD files, one for all files and one for cached files,
 * grouped into project folders, with ID lookup covering both top-level files and their outputs.
 * Setters only raise the dirty flag for their view; GetCurrentListing or GetCurrentListingAsync
 * then rebuilds the folder tree for the view in use, sorts and filters it, and clears just that
 * view's flag. OpenProject picks which folders and files are in view, either the root arrays or
 * one folder's contents, and always ends by re-sorting and re-filtering, which stores the result
 * as the current listing. The cached array follows the server cache handler through its change
 * event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.ManageCache;


namespace XR.ModelSelect
{
    public class ModelListingManager : SelectableListingManager
    {
        /// <summary>
        /// Top-level files by ID, filled only by SetModelFiles; GetModelByID checks it before the
        /// output dictionary.
        /// </summary>
        private readonly Dictionary<Guid, CADFile> _modelFileDictionary = new Dictionary<Guid, CADFile>();
        /// <summary>
        /// References built from each file's Outputs: each takes the output's ID and name but the
        /// parent's date, size and renderer recommendations, with the parent file passed as the
        /// last argument.
        /// </summary>
        private readonly Dictionary<Guid, CADFile> _outputModelFileDictionary = new Dictionary<Guid, CADFile>();

        private CADFile[] _modelFiles;
        private CADFile[] _cachedModelFiles;
        /// <summary>
        /// Files in the current view, set by OpenProject; at the root this is the same array object
        /// as _modelFiles or _cachedModelFiles, so sorting it reorders the stored array too.
        /// </summary>
        private CADFile[] _currentViewingModelFiles;
        /// <summary>
        /// Together with _projectDataSet, lets SetFilteringState clear the initial refresh flag.
        /// </summary>
        private bool _modelDataSet;


        /// <inheritdoc/>
        public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            // Unsubscribe before the base replaces the reference, so the old handler stops
            // rewriting this manager's cached list.
            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedModelListingChanged -= OnCachedModelsListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);

            if (_serverCacheHandler != null)
            {
                // Pull the handler's cached models at once, so the cached list is current before
                // any change event fires.
                OnCachedModelsListingChanged();
                _serverCacheHandler.CachedModelListingChanged += OnCachedModelsListingChanged;
            }
        }


        /// <summary>
        /// Set collection of data about model files.
        /// </summary>
        /// <param name="modelFiles">
        /// An array of files about project listings.
        /// </param>
        public void SetModelFiles(CADFile[] modelFiles)
        {
            // Both lookups are rebuilt from scratch on every call; two files with the same ID in
            // one array make Dictionary.Add throw.
            _modelFileDictionary.Clear();
            _outputModelFileDictionary.Clear();

            if (modelFiles != null)
            {
                _modelFiles = modelFiles;

                for (int i = 0; i < _modelFiles.Length; i++)
                {
                    _modelFileDictionary.Add(_modelFiles[i].Id, _modelFiles[i]);
                    CreateOutputFileReferences(_modelFiles[i]);
                }
            }
            else
            {
                // A null array leaves both lookups empty and the full view with no files.
                _modelFiles = null;
            }

            // Only the full view is marked dirty; the next GetCurrentListing in that view rebuilds
            // folders from these files.
            _dataChanged = true;
            _modelDataSet = true;
        }

        /// <summary>
        /// Set collection of data about the model files that are currently cached.
        /// </summary>
        /// <param name="cachedModelFiles">
        /// An array of files that are currently cached.
        /// </param>
        public void SetCachedModelFiles(CADFile[] cachedModelFiles)
        {
            // The array is kept as given and only the cached view is marked dirty.
            _cachedModelFiles = cachedModelFiles;

            _cachedDataChanged = true;
        }

        /// <summary>
        /// Replaces the first file equal to updatedModel in the array, in its folder and in the
        /// lookup, then reopens a folder. Without a match, or while DataChanged is true,
        /// folderToRefresh stays null and OpenProject returns the view to the root.
        /// </summary>
        public void UpdateIndividualCADFile(CADFile updatedModel)
        {
            if (_modelFiles == null)
            {
                return;
            }

            ProjectFolder folderToRefresh = null;

            for (int i = 0; i < _modelFiles.Length; i++)
            {
                if (_modelFiles[i].Equals(updatedModel))
                {
                    // The folder is touched only when folders were built from current data; when
                    // DataChanged is true the next rebuild picks up the new entry from the array.
                    if (!DataChanged && _projectFolderDictionary.ContainsKey(_modelFiles[i].FolderId))
                    {
                        _projectFolderDictionary[_modelFiles[i].FolderId].UpdateProjectSelectable(_modelFiles[i],
                            updatedModel);

                        if (_currentFolder != null)
                        {
                            // Reopen the file's own folder if it is the one in view, else reopen
                            // the folder in view; with no folder in view the root is shown.
                            if (_modelFiles[i].FolderId == _currentFolder.Id)
                            {
                                folderToRefresh = _projectFolderDictionary[_modelFiles[i].FolderId];
                            }
                            else
                            {
                                folderToRefresh = _projectFolderDictionary[_currentFolder.Id];
                            }
                        }
                    }

                    // Done after UpdateProjectSelectable, because that call is given the old entry
                    // to find the one it replaces.
                    _modelFiles[i] = updatedModel;

                    if (_modelFileDictionary.ContainsKey(updatedModel.Id))
                    {
                        _modelFileDictionary[updatedModel.Id] = updatedModel;
                    }

                    Debug.LogWarning("Found matching CADFile to overwrite with new information");

                    break;
                }
            }

            OpenProject(folderToRefresh);
        }

        /// <summary>
        /// Matches on Id, replaces every match rather than only the first, and raises no dirty
        /// flag, so the cached view is not rebuilt by this call.
        /// </summary>
        public void UpdateCacheData(CADFile updatedData)
        {
            if (_cachedModelFiles == null)
            {
                return;
            }

            for (int i = 0; i < _cachedModelFiles.Length; i++)
            {
                if (_cachedModelFiles[i].Id.Equals(updatedData.Id))
                {
                    Debug.Log("[Cache] updating " + updatedData.Name);
                    _cachedModelFiles[i] = updatedData;
                }
            }
        }

        private void CreateOutputFileReferences(CADFile file)
        {
            if (file.Outputs != null)
            {
                foreach (Output fileOutput in file.Outputs)
                {
                    // The output reference shares the parent file's metadata; only ID and name
                    // come from the output.
                    CADFile outputReference = new CADFile(fileOutput.Id, fileOutput.Name, file.ModifiedDate,
                        file.FileSize, file.RendererRecommendations, file);

                    if (!_outputModelFileDictionary.ContainsKey(outputReference.Id))
                    {
                        _outputModelFileDictionary.Add(outputReference.Id, outputReference);
                    }
                    else
                    {
                        // On a duplicate output ID the first reference is kept and the later one
                        // is only logged.
                        Debug.LogWarningFormat("Duplicate output file ID found (ID={0}, A={1}, B={2}).",
                            outputReference.Id, _outputModelFileDictionary[outputReference.Id].Name,
                            outputReference.Name);
                    }
                }
            }
        }

        /// <summary>
        /// A top-level file wins over an output with the same ID; an ID in neither lookup gives
        /// null.
        /// </summary>
        public CADFile GetModelByID(Guid ID)
        {
            // Prioritise CAD models to those that are provided as outputs
            if (_modelFileDictionary.ContainsKey(ID))
            {
                return _modelFileDictionary[ID];
            }
            else if (_outputModelFileDictionary.ContainsKey(ID))
            {
                return _outputModelFileDictionary[ID];
            }
            else
            {
                return null;
            }
        }

        public void ClearModelFiles()
        {
            // SetModelFiles sets _modelDataSet to true, so it must be reset after the call.
            SetModelFiles(null);

            _modelDataSet = false;
        }

        /// <summary>
        /// Clears state for the full view only; _cachedModelFiles and the cached folder lookup stay
        /// as they were. The base resets filter options and marks the full view dirty.
        /// </summary>
        public override void ClearData()
        {
            base.ClearData();

            _projectFolderDictionary.Clear();
            _modelFileDictionary.Clear();
            _outputModelFileDictionary.Clear();

            _modelFiles = null;
            _rootFolders = null;
            _commonFolder = null;
            _currentViewingModelFiles = null;

            _modelDataSet = false;
        }

        public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            // The initial refresh is dropped only once both projects and models have been set.
            if (InitialRefreshRequired && _projectDataSet && _modelDataSet)
            {
                _initialRefreshRequired = false;
            }

            bool dataChanged = base.SetFilteringState(selectableListingFilterOptions);

            // When data is already dirty the next listing request rebuilds anyway, so an immediate
            // re-filter is only needed otherwise.
            if (dataChanged && !_dataChanged)
            {
                ForceFilterListing();
            }

            return dataChanged;
        }


        public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            // Return to the root when the projects listing is turned off, or when common files
            // become hidden while the projects listing is on and the common folder is open.
            if ((_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing &&
                 !selectableListingFilterOptions.ProjectsListing)
                || (_filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles &&
                    !selectableListingFilterOptions.ShowCommonFiles && selectableListingFilterOptions.ProjectsListing &&
                    _currentFolder != null && _currentFolder.IsCommonFolder))
            {
                OpenProject(null);
            }

            bool forceSort = false;

            // The old sort type has to be compared before the base overwrites _filterOptions.
            if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
            {
                forceSort = true;
            }

            base.ChangeFilterState(selectableListingFilterOptions);

            if (forceSort)
            {
                SortListing();
            }

            if (refreshFilter)
            {
                FilterListing();
            }
        }


        /// <inheritdoc/>
        [Obsolete]
        public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            // Each view has its own dirty flag. For example, with CachedOnly on,
            // _cachedDataChanged false and the full view shown last, nothing is rebuilt: the open
            // folder is looked up in the cached folder lookup and reopened.
            bool usingCachedOnlyView = _filterOptions.CachedOnly;

            if ((usingCachedOnlyView && _cachedDataChanged) || (!usingCachedOnlyView && _dataChanged))
            {
                PrepareData(usePagedFolderSanitization);
                SortListing();
                FilterListing();

                if (usingCachedOnlyView)
                {
                    _cachedDataChanged = false;
                }
                else
                {
                    _dataChanged = false;
                }
            }
            else if ((usingCachedOnlyView && !_currentlyShowingCachedSelectables) ||
                     (!usingCachedOnlyView && _currentlyShowingCachedSelectables))
            {
                // Gives the folder with the same Id from the view's lookup only if it has
                // selectables; otherwise null, which opens the root.
                _currentFolder = GetCurrentProjectInCurrentListing();

                OpenProject(_currentFolder);
            }

            // Recorded after the work above so the next call can tell whether the view switched.
            SetCurrentlyShowingCachedSelectables(usingCachedOnlyView);

            return base.GetCurrentListing(usePagedFolderSanitization);
        }

        /// <inheritdoc/>
        public override async Task<ModelListingSelectable[]> GetCurrentListingAsync(bool usePagedFolderSanitization)
        {
            bool usingCachedOnlyView = _filterOptions.CachedOnly;

            if ((usingCachedOnlyView && _cachedDataChanged) || (!usingCachedOnlyView && _dataChanged))
            {
                // Same flow as GetCurrentListing, with the folder rebuild awaited.
                await PrepareDataAsync(usePagedFolderSanitization);
                SortListing();
                FilterListing();

                if (usingCachedOnlyView)
                {
                    _cachedDataChanged = false;
                }
                else
                {
                    _dataChanged = false;
                }
            }
            else if ((usingCachedOnlyView && !_currentlyShowingCachedSelectables) ||
                     (!usingCachedOnlyView && _currentlyShowingCachedSelectables))
            {
                _currentFolder = GetCurrentProjectInCurrentListing();

                OpenProject(_currentFolder);
            }

            SetCurrentlyShowingCachedSelectables(usingCachedOnlyView);

            // Use an await here to keep the async in the method being overriden.
            return await base.GetCurrentListingAsync(usePagedFolderSanitization);
        }

        /// <inheritdoc/>
        public override bool PageBackAvailable()
        {
            // Paging back is possible from any folder, never from the root.
            return _currentFolder != null;
        }

        /// <inheritdoc/>
        public override void PageBack()
        {
            // Call only when PageBackAvailable is true, since _currentFolder is dereferenced; a
            // top-level folder goes back to the root.
            if (_currentFolder.ParentFolder != null)
            {
                OpenProject(_currentFolder.ParentFolder);
            }
            else
            {
                OpenProject(null);
            }
        }

        /// <inheritdoc/>
        public override void OpenProjectFolder(ProjectFolder projectFolder)
        {
            OpenProject(projectFolder);
        }


        [Obsolete]
        protected override void PrepareData(bool usePagedLogicForFolders)
        {
            // Folders are recloned from project data first, so files from an earlier pass are not
            // added twice. Then files are placed, empty folders are removed, counts are refreshed,
            // and the open folder is looked up again because the old folder objects were replaced.
            if (_filterOptions.CachedOnly)
            {
                // The cached view is rebuilt from ListingManager.Instance.ProjectFolders, not from
                // this manager's stored folders.
                ResetCachedProjectsListing();
                AssignCADFiles(ref _cachedModelFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
            }
            else
            {
                ResetProjectsListing();
                AssignCADFiles(ref _modelFiles, ref _projectFolderDictionary, ref _rootFolders);
            }

            SanitizeProjectFolders(EModelListingSelectableType.CADFile, usePagedLogicForFolders);
            RefreshProjectFoldersCounts();

            _currentFolder = GetCurrentProjectInCurrentListing();

            OpenProject(_currentFolder);
        }

        /// <inheritdoc/>
        protected override Task PrepareDataAsync(bool usePagedLogicForFolders)
        {
            if (_filterOptions.CachedOnly)
            {
                ResetCachedProjectsListing();
                AssignCADFiles(ref _cachedModelFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
            }
            else
            {
                ResetProjectsListing();
                AssignCADFiles(ref _modelFiles, ref _projectFolderDictionary, ref _rootFolders);
            }

            SanitizeProjectFolders(EModelListingSelectableType.CADFile, usePagedLogicForFolders);
            RefreshProjectFoldersCounts();

            _currentFolder = GetCurrentProjectInCurrentListing();

            OpenProject(_currentFolder);

            // All the work here runs synchronously before the base task is returned.
            return base.PrepareDataAsync(usePagedLogicForFolders);
        }

        /// <summary>
        /// Puts each file into the folder with its FolderId. An unknown ID gets a new folder that
        /// uses the file's Folder string as name, type and description. New folders go ahead of
        /// existing roots: with roots [A] and files in A and unknown X, roots become [X, A].
        /// </summary>
        private void AssignCADFiles(ref CADFile[] modelFiles,
            ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders)
        {
            if (modelFiles != null)
            {
                List<ProjectFolder> rootProjectFolders = new List<ProjectFolder>();

                for (int i = 0; i < modelFiles.Length; i++)
                {
                    Guid folderID = modelFiles[i].FolderId;

                    if (!targetDictionary.ContainsKey(folderID))
                    {
                        string folderName = modelFiles[i].Folder;

                        ProjectFolder newFolder = new ProjectFolder()
                        {
                            Name = folderName,
                            Id = folderID,
                            Type = folderName,
                            Description = folderName
                        };

                        targetDictionary.Add(folderID, newFolder);
                        rootProjectFolders.Add(newFolder);
                    }

                    targetDictionary[folderID].AddProjectSelectable(modelFiles[i]);
                }

                // The root array is replaced only when new folders were created.
                if (rootProjectFolders.Count > 0)
                {
                    if (targetRootFolders != null)
                    {
                        rootProjectFolders.AddRange(targetRootFolders);
                    }

                    targetRootFolders = rootProjectFolders.ToArray();
                }
            }
        }


        /// <summary>
        /// Null shows the root folders and every file of the view; otherwise the folder's
        /// subfolders and its selectables, cast to CADFile, so any selectable of another type makes
        /// the cast throw.
        /// </summary>
        protected override void OpenProject(ProjectFolder projectFolder)
        {
            if (projectFolder == null)
            {
                bool cachedVersion = _filterOptions.CachedOnly;

                _currentFolder = null;
                _currentViewingProjectFolders = (cachedVersion ? _cachedRootFolders : _rootFolders);
                _currentViewingModelFiles = (cachedVersion ? _cachedModelFiles : _modelFiles);
            }
            else
            {
                _currentFolder = projectFolder;
                _currentViewingProjectFolders = projectFolder.GetSubFolders();
                
                ModelListingSelectable[] currentSelectables = projectFolder.GetProjectSelectables();
                _currentViewingModelFiles = Array.ConvertAll(currentSelectables,
                    item => (CADFile) item);
            }

            // Each call re-sorts and re-filters, so the listing always matches the view just
            // chosen.
            ForceFilterListing();
        }


        protected override void FilterListing()
        {
            if (_cacheManager == null)
            {
                _cacheManager = General.Managers.Get<FileCacheManager>();
            }

            List<ModelListingSelectable> filteredListings = new List<ModelListingSelectable>();
            List<CADFile> filteredModels = new List<CADFile>();

            // In the projects listing, files show only inside a folder; at the root they are
            // reached through their folders.
            if (!_filterOptions.ProjectsListing || _currentFolder != null)
            {
                if (_currentViewingModelFiles != null)
                {
                    filteredModels.AddRange(_currentViewingModelFiles);
                }
            }

            List<ProjectFolder> filteredProjects = GetFilteredProjects();


            // Folder common state is read from the lookup of the view shown, cached or full.
            var folderDictionary = _filterOptions.CachedOnly ? _cachedProjectFolderDictionary : _projectFolderDictionary;

            // Only common files: files whose folder is missing or not common are dropped.
            if (_filterOptions.ShowOnlyCommonFiles)
            {
                for (int i = filteredModels.Count - 1; i >= 0; i--)
                {
                    // A file whose folder is not in the dictionary of the view shown is dropped.
                    if (!folderDictionary.TryGetValue(filteredModels[i].FolderId, out ProjectFolder projectFolder) || !projectFolder.IsCommonFolder)
                    {
                        filteredModels.RemoveAt(i);
                    }
                }
            }
            else if (!_filterOptions.ShowCommonFiles)
            {
                if (_currentFolder != null)
                {
                    // Common files hidden: inside the common folder nothing is shown; inside any
                    // other folder files are left as they are.
                    if (_currentFolder.IsCommonFolder)
                    {
                        filteredModels.Clear();
                    }
                }
                else
                {
                    // At the root, files in a common folder or in a folder missing from the lookup
                    // are dropped.
                    for (int i = filteredModels.Count - 1; i >= 0; i--)
                    {
                        if (!folderDictionary.TryGetValue(filteredModels[i].FolderId, out ProjectFolder projectFolder) || projectFolder.IsCommonFolder)
                        {
                            filteredModels.RemoveAt(i);
                        }
                    }
                }
            }


            // Folders come before files in the final listing.
            if (_filterOptions.ProjectsListing && filteredProjects.Count > 0)
            {
                filteredListings.AddRange(filteredProjects);
            }

            // The text filter applies to files only and needs both the enabled flag and a
            // non-empty string: filter "gear" keeps "Gearbox" and drops "Shaft", ignoring case in
            // the current culture.
            if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
            {
                for (int i = filteredModels.Count - 1; i >= 0; i--)
                {
                    if (filteredModels[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        filteredModels.RemoveAt(i);
                    }
                }
            }


            filteredListings.AddRange(filteredModels);

            SetCurrentListing(filteredListings.ToArray());
        }


        /// <summary>
        /// Sorts the arrays in view in place, using the current sort type for folders and files.
        /// </summary>
        protected override void SortListing()
        {
            SortProjects();

            if (_currentViewingModelFiles != null && _currentViewingModelFiles.Length > 0)
            {
                Array.Sort(_currentViewingModelFiles, new CADFileSorter(_filterOptions.SortType));
            }
        }

        /// <summary>
        /// Handler for the cache change event; refreshes the cached array and marks the cached view
        /// dirty.
        /// </summary>
        private void OnCachedModelsListingChanged()
        {
            CADFile[] cachedFiles = _serverCacheHandler.GetCachedModels();

            SetCachedModelFiles(cachedFiles);
        }
    }
}
