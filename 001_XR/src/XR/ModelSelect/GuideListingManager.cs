/*
 * Builds the guide listing for the model-select screen from two guide arrays: the full set and the
 * cached set, with the CachedOnly filter option picking between them. New arrays arrive through
 * SetGuideFiles or the server cache handler's change event, which only raise dirty flags.
 * GetCurrentListing then rebuilds folders from each guide's FolderId, sorts and filters, and
 * clears just the flag of the view it rebuilt. OpenProject decides which folders and guides are in
 * view, and FilterListing turns that view into the array given to SetCurrentListing, with folders
 * placed ahead of guides.
 */
using System;
using System.Collections.Generic;
using XR.External;
using XR.UI;

namespace XR.ModelSelect
{
	public class GuideListingManager : SelectableListingManager
	{
		/// <summary>
		/// Full guide set from SetGuideFiles; null until first set and again after ClearData.
		/// </summary>
		private Guide[] _guideFiles;
		/// <summary>
		/// Cached guides, reloaded from the server cache handler when it is attached and on each
		/// CachedGuideListingChanged event.
		/// </summary>
		private Guide[] _cachedGuideFiles;

		/// <summary>
		/// Guides of the open folder, or the whole active array at root, where it is the same array
		/// object, so SortListing reorders _guideFiles or _cachedGuideFiles in place.
		/// </summary>
		private Guide[] _currentViewingGuideFiles;

		/// <summary>
		/// Together with _projectDataSet, lets SetFilteringState drop the initial-refresh
		/// requirement once both projects and guides have arrived.
		/// </summary>
		private bool _guideDataSet = false;

		/// <summary>
		/// Moves the event subscription from the old handler to the new one; the direct call loads
		/// the handler's current cached guides before any change event fires.
		/// </summary>
		public override void SetServerCacheHandler(ManageCache.ServerCacheHandler serverCacheHandler)
		{
			if (_serverCacheHandler != null)
			{
				_serverCacheHandler.CachedGuideListingChanged -= OnCachedGuidesListingChanged;
			}

			base.SetServerCacheHandler(serverCacheHandler);

			if (_serverCacheHandler != null)
			{
				OnCachedGuidesListingChanged();
				_serverCacheHandler.CachedGuideListingChanged += OnCachedGuidesListingChanged;
			}
		}

		/// <summary>
		/// Only marks the full view dirty; folders are rebuilt lazily by the next GetCurrentListing
		/// made with CachedOnly off.
		/// </summary>
		public void SetGuideFiles(Guide[] guideFiles)
		{
			this._guideFiles = guideFiles;
			this._dataChanged = true;
			this._guideDataSet = true;
		}

		/// <summary>
		/// Sets no data-set flag, so cached data has no part in the initial-refresh check.
		/// </summary>
		public void SetCachedGuideFiles(Guide[] cachedGuideFiles)
		{
			this._cachedGuideFiles = cachedGuideFiles;
			this._cachedDataChanged = true;
		}

		/// <summary>
		/// This override drops only the full guide set; _cachedGuideFiles is left as it was.
		/// </summary>
		public override void ClearData()
		{
			base.ClearData();
			this._guideFiles = null;
			this._guideDataSet = false;
		}

		/// <summary>
		/// When the base reports a refresh is needed and no full-set data is pending, filtering
		/// runs at once; pending data is filtered by the next GetCurrentListing rebuild instead.
		/// </summary>
		public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
		{
			if (InitialRefreshRequired && _projectDataSet && _guideDataSet)
			{
				_initialRefreshRequired = false;
			}
			var refreshFilter = base.SetFilteringState(selectableListingFilterOptions);
			if (refreshFilter && !_dataChanged)
			{
				ForceFilterListing();
			}
			return refreshFilter;
		}

		/// <summary>
		/// Returns to root when leaving the projects listing, or when hiding common files while
		/// inside a common folder of the projects listing (&amp;&amp; binds tighter than ||), since
		/// FilterListing would otherwise show that folder emptied.
		/// </summary>
		public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
			// reset current folder when switching between projects and project folders
			if (_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing && !selectableListingFilterOptions.ProjectsListing ||
				_filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles && !selectableListingFilterOptions.ShowCommonFiles && selectableListingFilterOptions.ProjectsListing &&
				_currentFolder != null && _currentFolder.IsCommonFolder)
			{
				OpenProject(null);
			}

			// _filterOptions is compared before the new options are handed to the base.
			var changeSort = false;

			// sort if sort type changed
			if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
			{
				changeSort = true;
			}

			base.ChangeFilterState(selectableListingFilterOptions, true);

			if (changeSort)
			{
				SortListing();
			}

			if (refreshFilter)
			{
				FilterListing();
			}
		}

		/// <summary>
		/// Three cases: the active view's data is dirty, so it is rebuilt, sorted and filtered and
		/// only its own flag cleared; the view switched between cached and full with nothing new,
		/// so the current folder is looked up in the now-active tree and reopened; otherwise the
		/// existing listing is returned. Example: CachedOnly on with only _dataChanged set never
		/// rebuilds the full set until CachedOnly turns off.
		/// </summary>
		public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
		{
			var isCached = _filterOptions.CachedOnly;

			if (isCached && _cachedDataChanged || !isCached && _dataChanged)
			{
				PrepareData(usePagedFolderSanitization);
				SortListing();
				FilterListing();
				if (isCached)
				{
					_cachedDataChanged = false;
				}
				else
				{
					_dataChanged = false;
				}
			}
			else if (isCached && !_currentlyShowingCachedSelectables || !isCached && _currentlyShowingCachedSelectables)
			{
				_currentFolder = GetCurrentProjectInCurrentListing();
				OpenProject(_currentFolder);
			}

			// Records which view is on screen so the next call can detect a switch.
			SetCurrentlyShowingCachedSelectables(isCached);

			return base.GetCurrentListing(usePagedFolderSanitization);
		}


		/// <summary>
		/// True exactly when a folder is open, which is also what PageBack reads without a null
		/// check.
		/// </summary>
		public override bool PageBackAvailable()
        {
			return _currentFolder != null;
        }

		/// <summary>
		/// Steps one level up; a top-level folder has no parent, so its parent step is root (null).
		/// </summary>
		public override void PageBack()
		{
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

		/// <summary>
		/// The cached path clears the cached project listing first, so cached folders are rebuilt
		/// from scratch, while the full path adds into the existing dictionary. After building,
		/// folders are sanitized and counted, and the current folder is reopened in the rebuilt
		/// tree.
		/// </summary>
		protected override void PrepareData(bool usePagedLogicForFolders)
        {
			if (_filterOptions.CachedOnly)
			{
				ResetCachedProjectsListing();
				AssignGuideFiles(ref _cachedGuideFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
			}
			else
            {
				AssignGuideFiles(ref _guideFiles, ref _projectFolderDictionary, ref _rootFolders);
			}

			SanitizeProjectFolders(EModelListingSelectableType.Guide, usePagedLogicForFolders);
			RefreshProjectFoldersCounts();

			_currentFolder = GetCurrentProjectInCurrentListing();

			OpenProject(_currentFolder);
		}

		/// <summary>
		/// Groups guides by FolderId, creating a ProjectFolder named after the guide's Folder the
		/// first time an id is seen; later guides with that id join it. New folders go ahead of the
		/// existing roots, written back through ref. Example: guides in folders A, A, B with an
		/// empty dictionary give folder A with two guides, B with one, and roots [A, B, previous
		/// roots]. A null guide array changes nothing.
		/// </summary>
		private void AssignGuideFiles(ref Guide[] guideFiles, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders)
        {
			if (guideFiles != null)
			{
				var foldersCreated = new List<ProjectFolder>();
				for (var i = 0; i < guideFiles.Length; i++)
				{
					var _ = guideFiles[i].FolderId;
					var folderId = guideFiles[i].FolderId;
					if (!targetDictionary.ContainsKey(folderId))
					{
						var name = guideFiles[i].Folder;
						var folder = new ProjectFolder
						{
							Name = name,
							Id = folderId,
							Type = name,
							Description = name
						};
						targetDictionary.Add(folderId, folder);
						foldersCreated.Add(folder);
					}

					targetDictionary[folderId].AddProjectSelectable(guideFiles[i]);
				}

				if (foldersCreated.Count > 0)
				{
					foldersCreated.AddRange(targetRootFolders);
					targetRootFolders = foldersCreated.ToArray();
				}
			}
		}
	
		/// <summary>
		/// At root the active arrays are shown; inside a folder its subfolders and selectables are
		/// shown, each selectable cast to Guide, which throws InvalidCastException for any other
		/// type. Either way the listing is refiltered.
		/// </summary>
		protected override void OpenProject(ProjectFolder projectFolder)
		{
			if (projectFolder == null)
			{
				bool isCached = _filterOptions.CachedOnly;
				_currentFolder = null;
				_currentViewingProjectFolders = isCached ? _cachedRootFolders : _rootFolders;
				_currentViewingGuideFiles = isCached ? _cachedGuideFiles : _guideFiles;
			}
			else
			{
				_currentFolder = projectFolder;
				_currentViewingProjectFolders = projectFolder.GetSubFolders();
				var modelListingSelectables = projectFolder.GetProjectSelectables();
				_currentViewingGuideFiles = Array.ConvertAll<ModelListingSelectable, Guide>(modelListingSelectables, item => (Guide)item);
			}

			ForceFilterListing();
		}

		/// <summary>
		/// Guides are gathered, narrowed by the common-file options, then by the name filter;
		/// folders from GetFilteredProjects go first.
		/// </summary>
		protected override void FilterListing()
		{
			if (_cacheManager == null)
			{
				_cacheManager = General.Managers.Get<FileCacheManager>();
			}

			var filteredSelectables = new List<ModelListingSelectable>();
			var filteredProjects = GetFilteredProjects();
			var filteredGuides = new List<Guide>();


			// In the projects listing at root only folders are shown; guides appear once a folder
			// is open.
			if (!_filterOptions.ProjectsListing || _currentFolder != null)
			{
				if (_currentViewingGuideFiles != null)
				{
					filteredGuides.AddRange(_currentViewingGuideFiles);
				}
			}

			var folderDictionary = _filterOptions.CachedOnly ? _cachedProjectFolderDictionary : _projectFolderDictionary;

			// ShowOnlyCommonFiles takes precedence over ShowCommonFiles; backward loops keep
			// indices valid while removing, and here guides with no folder entry are dropped.
			if (_filterOptions.ShowOnlyCommonFiles)
			{
				for (var i = filteredGuides.Count - 1; i >= 0; i--)
				{
					// Common-folder checks use the folder dictionary of the view shown.
					if (!folderDictionary.TryGetValue(filteredGuides[i].FolderId, out ProjectFolder projectFolder) || !projectFolder.IsCommonFolder)
					{
						filteredGuides.RemoveAt(i);
					}
				}
			}
			else if (!_filterOptions.ShowCommonFiles)
			{
				// Inside a folder the folder decides: a common folder shows no guides, any other
				// keeps them all.
				if (_currentFolder != null)
				{
					if (_currentFolder.IsCommonFolder)
					{
						filteredGuides.Clear();
					}
				}
				else
				{
					for (var i = filteredGuides.Count - 1; i >= 0; i--)
					{
						// Guides whose FolderId is missing from the view's dictionary are kept, as
						// they cannot be identified as common.
						if (folderDictionary.TryGetValue(filteredGuides[i].FolderId, out ProjectFolder projectFolder) && projectFolder.IsCommonFolder)
						{
							filteredGuides.RemoveAt(i);
						}
					}
				}
			}

			// Add the projects to the filtered selectables
			if (_filterOptions.ProjectsListing && filteredProjects.Count > 0)
			{
				filteredSelectables.AddRange(filteredProjects);
			}

			// Filter and add the guides after the folders
			if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
			{
				for (var i = filteredGuides.Count - 1; i >= 0; i--)
				{
					if (filteredGuides[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.OrdinalIgnoreCase) < 0)
					{
						filteredGuides.RemoveAt(i);
					}
				}
			}

			filteredSelectables.AddRange(filteredGuides);

			SetCurrentListing(filteredSelectables.ToArray());
		}

		/// <summary>
		/// Folders are sorted, then the guides in view, ordered by a GuideSorter for the current
		/// sort type.
		/// </summary>
		protected override void SortListing()
		{
			SortProjects();

			if (_currentViewingGuideFiles != null && _currentViewingGuideFiles.Length > 0)
			{
				Array.Sort(_currentViewingGuideFiles, new GuideSorter(_filterOptions.SortType));
			}
		}

		/// <summary>
		/// Replaces the whole cached list and marks the cached view dirty for the next
		/// GetCurrentListing.
		/// </summary>
		private void OnCachedGuidesListingChanged()
		{
			var cachedGuides = _serverCacheHandler.GetCachedGuides();
			SetCachedGuideFiles(cachedGuides);
		}
	}
}
