/*
 * Builds a selection listing of experiences rather than CAD files: each CAD file's user-selectable
 * experiences are tagged with that file and its folder id, then grouped into project folders keyed
 * by folder Guid. Full and cached-only data are kept apart, each with its own experience array,
 * folder dictionary and root folders, and _filterOptions.CachedOnly picks which set PrepareData,
 * OpenProject and FilterListing use. Setters only store data and raise dirty flags;
 * GetCurrentListing then reruns PrepareData, which rebuilds folders, prunes empty ones, refreshes
 * counts and reopens the current folder before sorting and filtering. UpdateIndividualCADFile
 * patches one CAD file into an already built tree, using the per-folder CAD file lists instead of
 * a full rebuild.
 */
using System;
using System.Collections.Generic;
using XR.External;
using XR.General;
using XR.ManageCache;
using UnityEngine;

namespace XR.ModelSelect
{
    public class ExperienceListingManager : SelectableListingManager
    {
        /// <summary>
        /// CAD files whose experiences were placed in each folder, keyed by folder Guid;
        /// AssignExperienceFiles fills it and UpdateIndividualCADFile rebuilds one folder's
        /// experiences from it. It is emptied whenever the folder set is rebuilt or replaced.
        /// </summary>
        private readonly Dictionary<Guid, List<CADFile>> _projectFolderCADFiles =
            new Dictionary<Guid, List<CADFile>>();

        private CADFile[] _modelFiles;

        /// <summary>
        /// Experiences generated from _modelFiles by GetAllExperiences; null when there are no
        /// model files.
        /// </summary>
        private Experience[] _experienceFiles;
        /// <summary>
        /// Cached-only experiences as delivered by the server cache handler; they are not
        /// regenerated from CAD files.
        /// </summary>
        private Experience[] _cachedExperienceFiles;

        /// <summary>
        /// Experiences of the open folder, or of the whole set at the root, before common-folder
        /// and name filtering.
        /// </summary>
        private Experience[] _currentViewingExperienceFiles;
        private bool _modelDataSet = false;

        public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedExperienceListingChanged -= OnCachedExperienceListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);

            if (_serverCacheHandler != null)
            {
                // The current cache is pulled before subscribing to later changes.
                OnCachedExperienceListingChanged();
                _serverCacheHandler.CachedExperienceListingChanged += OnCachedExperienceListingChanged;
            }
        }
        public override void SetProjects(ProjectFolder[] projectFolders)
        {
            // Per-folder CAD lists refer to the old folders, so they are dropped with them.
            _projectFolderCADFiles.Clear();
            base.SetProjects(projectFolders);
        }

        public void SetModelFiles(CADFile[] modelFiles)
        {
            if (modelFiles != null)
            {
                _modelFiles = modelFiles;
            }
            else
            {
                _modelFiles = null;
            }

            // Only stores and flags; experiences are built from these files later by PrepareData.
            _dataChanged = true;
            _modelDataSet = true;
        }

        public void SetCachedExperienceFiles(Experience[] cachedExperienceFiles)
        {
            _cachedExperienceFiles = cachedExperienceFiles;
            _cachedDataChanged = true;
        }

        public void UpdateIndividualCADFile(CADFile updatedModel)
        {
            if (_modelFiles == null)
            {
                return;
            }
            
            ProjectFolder newCurrentlyOpenProject = null;
            for (int i = 0; i < _modelFiles.Length; i++)
            {
                // Equals picks the entry; the first match is updated and the loop stops.
                if (_modelFiles[i].Equals(updatedModel))
                {
                    // The folder is patched in place only when no full rebuild is pending and the
                    // file's folder is known; otherwise just the array entry is replaced, and the
                    // next rebuild picks up the change.
                    if (!DataChanged && _projectFolderDictionary.ContainsKey(_modelFiles[i].FolderId))
                    {
                        // A folder in _projectFolderDictionary without an entry here starts
                        // with an empty list.
                        if (!_projectFolderCADFiles.TryGetValue(_modelFiles[i].FolderId, out List<CADFile> cadFilesInProject))
                        {
                            cadFilesInProject = new List<CADFile>();
                        }
                        bool foundInProject = false;
                        // Replace the entry with the same Id, or append it when the folder didn't
                        // hold this file before.
                        for (int j = 0; j < cadFilesInProject.Count; j++)
                        {
                            if (cadFilesInProject[j].Id == updatedModel.Id)
                            {
                                cadFilesInProject[j] = updatedModel;
                                foundInProject = true;
                                break;
                            }
                        }
                        if (!foundInProject)
                        {
                            cadFilesInProject.Add(updatedModel);
                        }
                        _projectFolderCADFiles[_modelFiles[i].FolderId] = cadFilesInProject;
                        
                        // The folder's experiences are regenerated from its CAD files, then counts
                        // are refreshed starting at its top-level ancestor.
                        Experience[] newExperiences = ReadExperiencesFromModelFiles(cadFilesInProject.ToArray());
                        
                        _projectFolderDictionary[_modelFiles[i].FolderId].SetProjectSelectables(newExperiences);
                        GetRootProject(_projectFolderDictionary[_modelFiles[i].FolderId]).RefreshChildCounts();

                        _projectFolderDictionary[_modelFiles[i].FolderId].UpdateProjectSelectable(_modelFiles[i], updatedModel);

                        // Picks the folder to reopen: the patched one if it is open, otherwise the
                        // open folder looked up again by id. With no open folder it stays null.
                        if (_currentFolder != null)
                        {
                            if (_modelFiles[i].FolderId == _currentFolder.Id)
                            {
                                newCurrentlyOpenProject = _projectFolderDictionary[_modelFiles[i].FolderId];
                            }
                            else
                            {
                                newCurrentlyOpenProject = _projectFolderDictionary[_currentFolder.Id];
                            }
                        }
                    }
                    // The array entry is replaced whether or not the folder was patched.
                    _modelFiles[i] = updatedModel;
                    Debug.LogWarning("Found matching CADFile to overwrite with new information");
                    break;
                }
            }
            
            // The root experience list is regenerated from all model files so it shows the update.
            // OpenProject then refilters, going to the root when newCurrentlyOpenProject is null,
            // which includes a pending rebuild or no matching file.
            GetAllExperiences();
            OpenProject(newCurrentlyOpenProject);
        }
        
        public void ClearModelFiles()
        {
            SetModelFiles(null);
            // Must follow SetModelFiles, which sets _modelDataSet to true.
            _modelDataSet = false;
        }

        public override void ClearData()
        {
            base.ClearData();
            // The full-data folder dictionary and the per-folder CAD lists are emptied along with
            // the base data.
            _projectFolderDictionary.Clear();
            _projectFolderCADFiles.Clear();
            _modelFiles = null;
            _experienceFiles = null;
            _currentViewingExperienceFiles = null;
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

            // A pending data change is rebuilt and filtered by the next GetCurrentListing, so
            // filtering is forced only when none is pending.
            if (changed && !_dataChanged)
            {
                ForceFilterListing();
            }

            return changed;
        }

        public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            // Returns to the root when projects listing is switched off, or when common files are
            // being hidden while projects listing stays on and a common folder is open, because
            // FilterListing would clear that folder's contents.
            if (_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing && !selectableListingFilterOptions.ProjectsListing
                || _filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles && !selectableListingFilterOptions.ShowCommonFiles && selectableListingFilterOptions.ProjectsListing
                && _currentFolder != null && _currentFolder.IsCommonFolder)
            {
                OpenProject(null);
            }

            bool needsSorting = false;
            // Checked before the base call, which receives the new options; sorting then runs
            // before any refilter, so the listing shows the new order.
            if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
            {
                needsSorting = true;
            }

            base.ChangeFilterState(selectableListingFilterOptions);

            if (needsSorting)
            {
                SortListing();
            }

            if (refreshFilter)
            {
                FilterListing();
            }
        }

        [Obsolete("Use the async version")]
        public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            bool usingCachedOnlyView = _filterOptions.CachedOnly;
            // Only the dirty flag of the view being shown triggers a rebuild; the other flag stays
            // set until that view is shown.
            if (usingCachedOnlyView && _cachedDataChanged || !usingCachedOnlyView && _dataChanged)
            {
                // PrepareData already opens the current folder, but sorting afterwards reorders
                // the viewing arrays, so filtering runs again to show that order.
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
            else if (usingCachedOnlyView && !_currentlyShowingCachedSelectables ||
                     !usingCachedOnlyView && _currentlyShowingCachedSelectables)
            {
                // No new data, but the cached-only toggle differs from what is shown, so the
                // matching folder is reopened in the other set.
                _currentFolder = GetCurrentProjectInCurrentListing();
                OpenProject(_currentFolder);
            }

            // Records which set is shown, for the next call's toggle check.
            SetCurrentlyShowingCachedSelectables(usingCachedOnlyView);

            return base.GetCurrentListing(usePagedFolderSanitization);
        }
        
        /// <summary>
        /// Same steps as GetCurrentListing, awaiting the data preparation.
        /// </summary>
        public override async System.Threading.Tasks.Task<ModelListingSelectable[]> GetCurrentListingAsync(bool usePagedFolderSanitization)
        {
            bool usingCachedOnlyView = _filterOptions.CachedOnly;
            if (usingCachedOnlyView && _cachedDataChanged || !usingCachedOnlyView && _dataChanged)
            {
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
            else if (usingCachedOnlyView && !_currentlyShowingCachedSelectables ||
                     !usingCachedOnlyView && _currentlyShowingCachedSelectables)
            {
                _currentFolder = GetCurrentProjectInCurrentListing();
                OpenProject(_currentFolder);
            }

            SetCurrentlyShowingCachedSelectables(usingCachedOnlyView);

            return await base.GetCurrentListingAsync(usePagedFolderSanitization);
        }

        public override bool PageBackAvailable()
        {
            // Experiences have a single folder hierarchy, so back is offered whenever a folder is
            // open.
            return _currentFolder != null;
        }

        public override void PageBack()
        {
            // Needs an open folder; a top-level folder goes back to the root.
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
            // AssignExperienceFiles refills this map from scratch, so lists from an earlier build
            // are dropped first.
            _projectFolderCADFiles.Clear();

            // Generate the experiences from the CAD files and assign them to the folders
            if (_filterOptions.CachedOnly)
            {
                // Cached experiences come ready-made from the cache handler, so only the full
                // branch regenerates experiences from CAD files.
                ResetCachedProjectsListing();
                AssignExperienceFiles(ref _cachedExperienceFiles, ref _cachedProjectFolderDictionary,
                    ref _cachedRootFolders);
            }
            else
            {
                ResetProjectsListing();
                GetAllExperiences();
                AssignExperienceFiles(ref _experienceFiles, ref _projectFolderDictionary, ref _rootFolders);
            }

            // Remove empty project folders
            SanitizeProjectFolders(EModelListingSelectableType.Experience, usePagedLogicForFolders);
            
            // Refresh project folder counts
            RefreshProjectFoldersCounts();

            // Initialise begin viewing data
            _currentFolder = GetCurrentProjectInCurrentListing();
            OpenProject(_currentFolder);
        }

        protected override async System.Threading.Tasks.Task PrepareDataAsync(bool usePagedLogicForFolders)
        {
            _projectFolderCADFiles.Clear();

            // Generate the experiences from the CAD files and assign them to the folders
            if (_filterOptions.CachedOnly)
            {
                ResetCachedProjectsListing();
                AssignExperienceFiles(ref _cachedExperienceFiles, ref _cachedProjectFolderDictionary,
                    ref _cachedRootFolders);
            }
            else
            {
                ResetProjectsListing();
                GetAllExperiences();
                AssignExperienceFiles(ref _experienceFiles, ref _projectFolderDictionary, ref _rootFolders);
            }

            // Remove empty project folders
            SanitizeProjectFolders(EModelListingSelectableType.Experience, usePagedLogicForFolders);
            
            // Refresh project folder counts
            RefreshProjectFoldersCounts();

            // Initialise begin viewing data
            _currentFolder = GetCurrentProjectInCurrentListing();
            OpenProject(_currentFolder);

            // Unlike the sync version, this one ends by awaiting the base preparation.
            await base.PrepareDataAsync(usePagedLogicForFolders);
        }

        private void AssignExperienceFiles(ref Experience[] experienceFiles,
            ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders)
        {
            // A null array leaves the dictionary and roots as they are.
            if (experienceFiles != null)
            {
                List<ProjectFolder> newProjectFolders = new List<ProjectFolder>();

                for (int i = 0; i < experienceFiles.Length; i++)
                {
                    Guid guid = experienceFiles[i].FolderId;

                    // Experiences without their own folder id fall back to their CAD file's
                    // folder.
                    if (guid == Guid.Empty)
                    {
                        guid = experienceFiles[i].AssociatedCADFile.FolderId;
                    }
                    
                    // Unknown ids get a new folder named after the CAD file's Folder string; for
                    // example, id G with Folder "Site A" gives a folder whose Name, Type and
                    // Description are all "Site A".
                    if (!targetDictionary.ContainsKey(guid))
                    {
                        string folder = experienceFiles[i].AssociatedCADFile.Folder;
                        ProjectFolder newProjectFolder = new ProjectFolder()
                            { Name = folder, Id = guid, Type = folder, Description = folder };
                        targetDictionary.Add(guid, newProjectFolder);
                        newProjectFolders.Add(newProjectFolder);
                    }

                    if (!_projectFolderCADFiles.ContainsKey(guid))
                    {
                        _projectFolderCADFiles.Add(guid, new List<CADFile>());
                    }

                    _projectFolderCADFiles[guid].Add(experienceFiles[i].AssociatedCADFile);
                    // Each experience joins its folder, and its CAD file is recorded for that
                    // folder.
                    targetDictionary[guid].AddProjectSelectable(experienceFiles[i]);
                }

                // New folders go before the existing roots, so roots [A] plus new [X, Y] give [X,
                // Y, A]; the ref parameter lets this replace the caller's field.
                if (newProjectFolders.Count > 0)
                {
                    newProjectFolders.AddRange(targetRootFolders);
                    targetRootFolders = newProjectFolders.ToArray();
                }
            }
        }

        protected override void OpenProject(ProjectFolder projectFolder)
        {
            if (projectFolder == null)
            {
                bool usingCachedOnlyView = _filterOptions.CachedOnly;
                _currentFolder = null;
                // At the root the folder and experience arrays come straight from the cached or
                // full set that CachedOnly chooses.
                _currentViewingProjectFolders = usingCachedOnlyView ? _cachedRootFolders : _rootFolders;
                _currentViewingExperienceFiles =
                    usingCachedOnlyView ? _cachedExperienceFiles : _experienceFiles;
            }
            else
            {
                _currentFolder = projectFolder;
                _currentViewingProjectFolders = projectFolder.GetSubFolders();
                ModelListingSelectable[] selectables = projectFolder.GetProjectSelectables();
                // Folder contents are expected to be Experience instances; the cast throws
                // InvalidCastException otherwise.
                _currentViewingExperienceFiles =
                    Array.ConvertAll(selectables, item => (Experience)item);
            }

            ForceFilterListing();
        }

        protected override void FilterListing()
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            List<ModelListingSelectable> workingModelListing = new List<ModelListingSelectable>();
            List<ProjectFolder> projectFoldersList = GetFilteredProjects();
            List<Experience> experienceFilesList = new List<Experience>();
            // At the root with projects listing on, only folders are shown; experiences appear
            // once a folder is opened or when projects listing is off.
            if (!_filterOptions.ProjectsListing || _currentFolder != null)
            {
                if (_currentViewingExperienceFiles != null)
                {
                    experienceFilesList.AddRange(_currentViewingExperienceFiles);
                }
            }

            // ShowOnlyCommonFiles takes priority over ShowCommonFiles; experiences whose folder id
            // is not in the dictionary of the view shown are dropped.
            var folderDictionary = _filterOptions.CachedOnly ? _cachedProjectFolderDictionary : _projectFolderDictionary;
            if (_filterOptions.ShowOnlyCommonFiles)
            {
                for (int i = experienceFilesList.Count - 1; i >= 0; i--)
                {
                    if (!folderDictionary.TryGetValue(experienceFilesList[i].AssociatedCADFile.FolderId,
                        out ProjectFolder projectFolder) || !projectFolder.IsCommonFolder)
                    {
                        experienceFilesList.RemoveAt(i);
                    }
                }
            }
            
            else if (!_filterOptions.ShowCommonFiles)
            {
                // Inside a common folder everything is cleared and inside any other folder nothing
                // is removed; only at the root are experiences checked one by one against their
                // folder.
                if (_currentFolder != null)
                {
                    if (_currentFolder.IsCommonFolder)
                    {
                        experienceFilesList.Clear();
                    }
                }
                else
                {
                    for (int i = experienceFilesList.Count - 1; i >= 0; i--)
                    {
                        if (!folderDictionary.TryGetValue(experienceFilesList[i].AssociatedCADFile.FolderId,
                            out ProjectFolder projectFolder) || projectFolder.IsCommonFolder)
                        {
                            experienceFilesList.RemoveAt(i);
                        }
                    }
                }
            }

            // Folders are listed only when ProjectsListing is on, in every case.
            if (_filterOptions.ProjectsListing && projectFoldersList.Count > 0)
            {
                workingModelListing.AddRange(projectFoldersList);
            }

            if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
            {
                // Iterates backwards so RemoveAt doesn't skip items; the test is a
                // case-insensitive substring of the experience name, so "walk" keeps "Walkthrough"
                // and drops "Assembly".
                for (int i = experienceFilesList.Count - 1; i >= 0; i--)
                {
                    if (experienceFilesList[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        experienceFilesList.RemoveAt(i);
                    }
                }
            }

            workingModelListing.AddRange(experienceFilesList);
            SetCurrentListing(workingModelListing.ToArray());
        }

        private void GetAllExperiences()
        {
            // With no model files the experience array becomes null, which OpenProject passes on
            // and FilterListing skips.
            if (_modelFiles != null)
            {
                _experienceFiles = ReadExperiencesFromModelFiles(_modelFiles);
            }
            else
            {
                _experienceFiles = null;
            }
        }

        private Experience[] ReadExperiencesFromModelFiles(CADFile[] modelFiles)
        {
            List<Experience> experiencesList = new List<Experience>();
            // Expects a non-null array; files whose Experiences is null are skipped.
            for (int i = 0; i < modelFiles.Length; i++)
            {
                if (modelFiles[i].Experiences != null)
                {
                    // Only the user-selectable subset of each file's experiences is kept.
                    Experience[] experiences = AdditionalFileHelper.GetUserSelectableExperiences(modelFiles[i].Experiences);
                    if (experiences != null)
                    {
                        for (int j = 0; j < experiences.Length; j++)
                        {
                            // Each experience is tagged with its CAD file and folder id, which
                            // AssignExperienceFiles and FilterListing use to place and filter it.
                            experiences[j].AssociatedCADFile = modelFiles[i];
                            experiences[j].FolderId = modelFiles[i].FolderId;
                        }
                    }
                    experiencesList.AddRange(experiences);
                }
            }

            return experiencesList.ToArray();
        }

        private ProjectFolder GetRootProject(ProjectFolder projectFolder)
        {
            ProjectFolder rootFolder = projectFolder;
            // Follows ParentFolder links until a folder has no parent.
            while (rootFolder.ParentFolder != null)
            {
                rootFolder = rootFolder.ParentFolder;
            }

            return rootFolder;
        }

        protected override void SortListing()
        {
            SortProjects();

            // Sorted in place; the next FilterListing copies this order into the listing.
            if (_currentViewingExperienceFiles != null && _currentViewingExperienceFiles.Length != 0)
            {
                Array.Sort(_currentViewingExperienceFiles, new ExperienceSorter(_filterOptions.SortType));
            }
        }

        private void OnCachedExperienceListingChanged()
        {
            // Stores the cache's experiences and flags them; the cached view rebuilds on its next
            // GetCurrentListing.
            Experience[] cachedExperiences = _serverCacheHandler.GetCachedExperiences();
            SetCachedExperienceFiles(cachedExperiences);
        }
    }
}
