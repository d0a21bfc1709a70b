/*
 * Builds the panoramic-file listing for the model-select screen from a full array and a cached
 * array, with CachedOnly choosing the view. Setters and the cache handler's change event store
 * arrays and raise dirty flags. GetCurrentListing then rebuilds folders keyed by each file's
 * FolderId, sorts and filters, clearing only the flag of the rebuilt view. OpenProject selects
 * which folders and files are in view, and FilterListing narrows them by the common-file and name
 * options and hands the result, folders first, to SetCurrentListing.
 */
using System;
using System.Collections.Generic;
using XR.External;
using XR.UI;

namespace XR.ModelSelect
{
	public class PanoramicListingManager : SelectableListingManager
	{
		/// <summary>
		/// Full panoramic set; null until SetPanoramicFiles and again after ClearData.
		/// </summary>
		private PanoramicFile[] _panoramicFiles;
		/// <summary>
		/// Cached files, pulled from the server cache handler on attach and on each
		/// CachedPanoramicListingChanged event.
		/// </summary>
		private PanoramicFile[] _cachedPanoramicFiles;

		/// <summary>
		/// Files in view: the open folder's files, or at root the active array itself, so sorting
		/// at root reorders the stored array in place.
		/// </summary>
		private PanoramicFile[] _currentViewingPanoramicFiles;

		/// <summary>
		/// With _projectDataSet, lets the initial-refresh requirement be cleared once projects and
		/// panoramics are both loaded.
		/// </summary>
		private bool _panoramicDataSet = false;

		/// <summary>
		/// Unsubscribes from the old handler before the base swaps it, then loads the new handler's
		/// cached files straight away and subscribes for later changes.
		/// </summary>
		public override void SetServerCacheHandler(ManageCache.ServerCacheHandler serverCacheHandler)
		{
			if (_serverCacheHandler != null)
			{
				_serverCacheHandler.CachedPanoramicListingChanged -= OnCachedPanoramicsListingChanged;
			}

			base.SetServerCacheHandler(serverCacheHandler);

			if (_serverCacheHandler != null)
			{
				OnCachedPanoramicsListingChanged();
				_serverCacheHandler.CachedPanoramicListingChanged += OnCachedPanoramicsListingChanged;
			}
		}

		/// <summary>
		/// Marks only the full view dirty; the rebuild waits for the next GetCurrentListing with
		/// CachedOnly off.
		/// </summary>
		public void SetPanoramicFiles(PanoramicFile[] panoramicFiles)
		{
			this._panoramicFiles = panoramicFiles;
			this._dataChanged = true;
			this._panoramicDataSet = true;
		}

		/// <summary>
		/// Sets no data-set flag, so the initial-refresh check ignores cached data.
		/// </summary>
		public void SetCachedPanoramicFiles(PanoramicFile[] cachedPanoramicFiles)
		{
			this._cachedPanoramicFiles = cachedPanoramicFiles;
			this._cachedDataChanged = true;
		}

		/// <summary>
		/// Resets the full tree, root folders, common folder and files in view, so the next full
		/// rebuild starts from an empty dictionary; cached fields are left alone.
		/// </summary>
		public override void ClearData()
		{
			base.ClearData();
			_projectFolderDictionary.Clear();
			_rootFolders = null;
			_commonFolder = null;
			_panoramicFiles = null;
			_currentViewingPanoramicFiles = null;
			_panoramicDataSet = false;
		}

		/// <summary>
		/// A needed refresh runs at once only when no full-set data is pending; pending data is
		/// filtered by the next GetCurrentListing instead.
		/// </summary>
		public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
		{
			if (InitialRefreshRequired && _projectDataSet && _panoramicDataSet)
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
		/// Goes back to root on leaving the projects listing, or on hiding common files while a
		/// common folder is open in the projects listing, since that folder would otherwise show
		/// with its files cleared.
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

			// The sort type is compared against _filterOptions before the new options reach the
			// base.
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
		/// A dirty active view is rebuilt, sorted and filtered, with just its own flag cleared; a
		/// switch between cached and full with no new data reopens the current folder in the
		/// now-active tree; otherwise the existing listing is returned. Example: toggling
		/// CachedOnly on with _cachedDataChanged already cleared takes the reopen branch.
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

			// Remembers the view on screen so the next call can spot a switch.
			SetCurrentlyShowingCachedSelectables(isCached);

			return base.GetCurrentListing(usePagedFolderSanitization);
		}


		/// <summary>
		/// True only while a folder is open, which PageBack depends on.
		/// </summary>
		public override bool PageBackAvailable()
		{
			return _currentFolder != null;
		}

		/// <summary>
		/// One level up, to root (null) from a top-level folder.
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
		/// Cached data is rebuilt from a reset cached listing each time; full data adds into the
		/// existing dictionary, which ClearData empties. Folders are then sanitized and counted and
		/// the current folder reopened in the rebuilt tree.
		/// </summary>
		protected override void PrepareData(bool usePagedLogicForFolders)
		{
			if (_filterOptions.CachedOnly)
			{
				ResetCachedProjectsListing();
				AssignPanoramicFiles(ref _cachedPanoramicFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
			}
			else
			{
				AssignPanoramicFiles(ref _panoramicFiles, ref _projectFolderDictionary, ref _rootFolders);
			}

			SanitizeProjectFolders(EModelListingSelectableType.Panoramic, usePagedLogicForFolders);
			RefreshProjectFoldersCounts();

			_currentFolder = GetCurrentProjectInCurrentListing();

			OpenProject(_currentFolder);
		}

		/// <summary>
		/// Files are grouped by FolderId; the first file of an unseen id creates a folder named
		/// after its Folder, later ones join it. New folders are prepended to the roots, which may
		/// still be null. Example: files in folders X, Y, X with an empty dictionary and null roots
		/// give X with two files, Y with one, and roots [X, Y]. A null file array changes nothing.
		/// </summary>
		private void AssignPanoramicFiles(ref PanoramicFile[] panoramicFiles, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders)
		{
			if (panoramicFiles != null)
			{
				var foldersCreated = new List<ProjectFolder>();
				for (var i = 0; i < panoramicFiles.Length; i++)
				{
					var folderId = panoramicFiles[i].FolderId;
					if (!targetDictionary.ContainsKey(folderId))
					{
						var name = panoramicFiles[i].Folder;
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

					targetDictionary[folderId].AddProjectSelectable(panoramicFiles[i]);
				}

				if (foldersCreated.Count > 0)
				{
					if (targetRootFolders != null)
					{
						foldersCreated.AddRange(targetRootFolders);
					}
					targetRootFolders = foldersCreated.ToArray();
				}
			}
		}

		/// <summary>
		/// At root shows the active arrays; in a folder shows its subfolders and its selectables
		/// cast to PanoramicFile, where any other type throws InvalidCastException. The listing is
		/// refiltered afterwards.
		/// </summary>
		protected override void OpenProject(ProjectFolder projectFolder)
		{
			if (projectFolder == null)
			{
				bool isCached = _filterOptions.CachedOnly;
				_currentFolder = null;
				_currentViewingProjectFolders = isCached ? _cachedRootFolders : _rootFolders;
				_currentViewingPanoramicFiles = isCached ? _cachedPanoramicFiles : _panoramicFiles;
			}
			else
			{
				_currentFolder = projectFolder;
				_currentViewingProjectFolders = projectFolder.GetSubFolders();
				var modelListingSelectables = projectFolder.GetProjectSelectables();
				_currentViewingPanoramicFiles = Array.ConvertAll<ModelListingSelectable, PanoramicFile>(modelListingSelectables, item => (PanoramicFile)item);
			}

			ForceFilterListing();
		}

		/// <summary>
		/// Collects files, narrows them by the common-file options, then by name, and puts folders
		/// ahead of them.
		/// </summary>
		protected override void FilterListing()
		{
			if (_cacheManager == null)
			{
				_cacheManager = General.Managers.Get<FileCacheManager>();
			}

			var filteredSelectables = new List<ModelListingSelectable>();
			var filteredProjects = GetFilteredProjects();
			var filteredPanoramicFiles = new List<PanoramicFile>();


			// At root of the projects listing only folders appear.
			if (!_filterOptions.ProjectsListing || _currentFolder != null)
			{
				if (_currentViewingPanoramicFiles != null)
				{
					filteredPanoramicFiles.AddRange(_currentViewingPanoramicFiles);
				}
			}

			var folderDictionary = _filterOptions.CachedOnly ? _cachedProjectFolderDictionary : _projectFolderDictionary;

			// ShowOnlyCommonFiles overrides ShowCommonFiles and also drops files whose folder id
			// has no entry; loops run backwards so RemoveAt leaves unvisited indices intact.
			if (_filterOptions.ShowOnlyCommonFiles)
			{
				for (var i = filteredPanoramicFiles.Count - 1; i >= 0; i--)
				{
					if (!folderDictionary.TryGetValue(filteredPanoramicFiles[i].FolderId, out var projectFolder) || !projectFolder.IsCommonFolder)
					{
						filteredPanoramicFiles.RemoveAt(i);
					}
				}
			}
			else if (!_filterOptions.ShowCommonFiles)
			{
				// Inside a folder, a common folder hides all its files and any other folder keeps
				// them.
				if (_currentFolder != null)
				{
					if (_currentFolder.IsCommonFolder)
					{
						filteredPanoramicFiles.Clear();
					}
				}
				else
				{
					for (var i = filteredPanoramicFiles.Count - 1; i >= 0; i--)
					{
						// Files whose FolderId is not in the current view's dictionary are kept.
						if (folderDictionary.TryGetValue(filteredPanoramicFiles[i].FolderId, out var fileFolder) && fileFolder.IsCommonFolder)
						{
							filteredPanoramicFiles.RemoveAt(i);
						}
					}
				}
			}

			// Add the projects to the filtered selectables
			if (_filterOptions.ProjectsListing && filteredProjects.Count > 0)
			{
				filteredSelectables.AddRange(filteredProjects);
			}

			// Filter and add the panoramics after the folders
			if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
			{
				for (var i = filteredPanoramicFiles.Count - 1; i >= 0; i--)
				{
					if (filteredPanoramicFiles[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.OrdinalIgnoreCase) < 0)
					{
						filteredPanoramicFiles.RemoveAt(i);
					}
				}
			}

			filteredSelectables.AddRange(filteredPanoramicFiles);

			SetCurrentListing(filteredSelectables.ToArray());
		}

		/// <summary>
		/// Sorts folders, then the files in view with a PanoramicFileSorter for the current sort
		/// type.
		/// </summary>
		protected override void SortListing()
		{
			SortProjects();

			if (_currentViewingPanoramicFiles != null && _currentViewingPanoramicFiles.Length > 0)
			{
				Array.Sort(_currentViewingPanoramicFiles, new PanoramicFileSorter(_filterOptions.SortType));
			}
		}

		/// <summary>
		/// Swaps in the handler's full cached list and marks the cached view dirty.
		/// </summary>
		private void OnCachedPanoramicsListingChanged()
		{
			var cachedPanoramics = _serverCacheHandler.GetCachedPanoramicFiles();
			SetCachedPanoramicFiles(cachedPanoramics);
		}
	}
}
