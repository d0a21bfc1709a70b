namespace XR.ProductionLayout
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using XR.External;
    using XR.ModelSelect;
    using XR.Utility;

    public class BaseLibraryManager : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A file with a non-empty value for this property is a library component; a file without
        /// one is scenery.
        /// </summary>
        public const string PROPERTY_LIB = ":Lib_Component";
        public const string FOLDER_LIBRARY_TYPE = "Library";

        /// <summary>
        /// Each dataset has a live copy and a cached copy; the cached ones are used when the web
        /// client is disabled or a cached-only view is asked for.
        /// </summary>
        Dictionary<Guid, CADFile> _components = new Dictionary<Guid, CADFile>();
        Dictionary<Guid, CADFile> _cachedComponents = new Dictionary<Guid, CADFile>();
        List<CADFile> _sceneryFiles = new List<CADFile>();
        List<CADFile> _cachedSceneryFiles = new List<CADFile>();
        Dictionary<string, ProjectFolder> _libraryProjectFolderDictionary = new Dictionary<string, ProjectFolder>();
        Dictionary<string, ProjectFolder> _cachedLibraryProjectFolderDictionary = new Dictionary<string, ProjectFolder>();
        Dictionary<Guid, ProjectFolder> _sceneryProjectFolderDictionary = new Dictionary<Guid, ProjectFolder>();
        Dictionary<Guid, ProjectFolder> _cachedSceneryProjectFolderDictionary = new Dictionary<Guid, ProjectFolder>();

        ProjectFolder[] _rootSceneryFolders;
        ProjectFolder[] _cachedRootSceneryFolders;
        CADFile[] _filteredSceneryFiles;
        CADFile[] _filteredCachedSceneryFiles;

        bool _libraryDataSet = false;
        bool _cachedLibraryDataSet = false;

        bool _isPagedMode = false;
        ProjectFolder[] _pagedModeLibraryFolders = null;

        /// <summary>
        /// Singleton instance of Library Manager
        /// </summary>
        public static LibraryManager Instance { get; private set; }

        /// <summary>
        /// Get all library project folders.
        /// </summary>
        public ProjectFolder[] GetLibraryProjectFolders(bool usingCachedOnlyView)
        {
            // A cached-only view takes precedence over paged mode.
            if (usingCachedOnlyView)
                return _cachedLibraryProjectFolderDictionary.Values.ToArray();

            // In paged mode this returns null until ObtainComponentLibrariesFromWeb has found at
            // least one category.
            if (_isPagedMode)
                return _pagedModeLibraryFolders;

            return _libraryProjectFolderDictionary.Values.ToArray();
        }

        /// <summary>
        /// Get all scenery files from the root scenery folders.
        /// </summary>
        public CADFile[] GetFilteredSceneryFiles(bool usingCachedOnlyView)
        {
            // Both arrays stay null until FilterSceneryFiles has run for the matching view.
            if (usingCachedOnlyView)
                return _filteredCachedSceneryFiles;
            else
                return _filteredSceneryFiles;
        }

        /// <summary>
        /// Get root scenery folders.
        /// </summary>
        public ProjectFolder[] GetRootSceneryFolders(bool usingCachedOnlyView)
        {
            if (usingCachedOnlyView)
                return _cachedRootSceneryFolders;
            else
                return _rootSceneryFolders;
        }

        /// <summary>
        /// Checks if the library has been properly set.
        /// </summary>
        public bool LibraryDataSet
        {
            get
            {
                // Reports the set that matches the current connection state, not just whether
                // either set has been loaded.
                if (WebClientManager.Instance.IsEnabled)
                    return _libraryDataSet;
                else
                    return _cachedLibraryDataSet;
            }
        }

        /// <summary>
        /// Determines whether version " Paged V1 (2021R2) " of library management
        /// is being used (TVP 1.21 or later). This implementation depends on
        /// loading items as-needed, rather than the entire scenery list. It features
        /// a dramatically improved perofmrance when dealing with large numbers of
        /// scenery items, whilst simultaneously being able to page fetch additional
        /// scenery items as the user hits the 'next page' button.
        ///
        /// This property ' IS_PAGED_MODE ' is set by reading of the app config.
        /// </summary>
        public bool IsPagedMode
        {
            // Read once in Awake from preferences and never changed after that.
            get { return _isPagedMode; }
        }

        /// <summary>
        /// Retrieve the CAD File instance from the database based on a supplied ID.
        /// DEPRECATED: Use async version instead, which does not cause Unity to hang when waiting
        /// for a response from the TVP WEB API. If TVP is not responding or there are connectivity issues
        /// with the whatever host TVP is hosted on, this synchronous version will hang indefinitely, making 
        /// the applicaiton unresponsive to even to a kill signal.
        ///
        /// Currently only refactored in _circuit breaker_ manager, which can continue to
        /// use this method as it works _fine_ in that context to get a CAD file for a known id.
        /// </summary>
        [Obsolete]
        public CADFile GetCADFileFromGUID(Guid modelId)
        {
            // Lookup order is the loaded components, then the paged cache, then the server. An
            // empty id returns null only after the dictionary has been checked.
            if (WebClientManager.Instance.IsEnabled)
            {
                if (_components.ContainsKey(modelId))
                    return _components[modelId];
                else if (modelId == Guid.Empty)
                    return null;

                // If in paged mode, its possible we may not yet have this GUID, so lets try get an acquisition from
                // the cache
                if (_isPagedMode)
                {
                    AcquireCADFileResult acuisitionResult = BasePagedListingManager.Instance.AcquireIndividualCADFile(modelId, true);

                    if (acuisitionResult.CADFile != null)
                        return acuisitionResult.CADFile;
                }

                // If still not found, attempt GET
                (CADFile serverCADFile, string message) = Task.Run(() =>
                {
                    return WebClientManager.Instance.GetCADFileAsync(modelId, true);
                }).Result;
                // Any non-empty message counts as failure, even if a file was returned.
                if (string.IsNullOrEmpty(message))
                    return serverCADFile;
                else
                {
                    UnityEngine.Debug.LogError($"Failed to obtain CADFile with GUID = {modelId} from TVP");
                    UnityEngine.Debug.LogWarning("Missing component: " + modelId);
                }
            }
            else
            {
                // Offline, only the cached set is searched, with no server fallback.
                if (_cachedComponents.ContainsKey(modelId))
                    return _cachedComponents[modelId];
                else
                    UnityEngine.Debug.LogWarning("Missing component in cache: " + modelId);
            }

            return null;
        }

        /// <summary>
        /// Retrieve the CAD File instance from the database based on a supplied ID.
        /// </summary>
        public async Task<CADFile> GetCADFileFromGUIDAsync(Guid modelId)
        {
            // Same lookup order as the synchronous version, but awaits instead of blocking.
            if (WebClientManager.Instance.IsEnabled)
            {
                if (_components.ContainsKey(modelId))
                    return _components[modelId];
                else if (modelId == Guid.Empty)
                    return null;

                // If in paged mode, its possible we may not yet have this GUID, so lets try get an acquisition from
                // the cache
                if (_isPagedMode)
                {
                    AcquireCADFileResult acuisitionResult = await BasePagedListingManager.Instance.AcquireIndividualCADFileAsync(modelId, true);

                    if (acuisitionResult.CADFile != null)
                        return acuisitionResult.CADFile;
                }

                // If still not found, attempt GET
                (CADFile serverCADFile, string message) = await WebClientManager.Instance.GetCADFileAsync(modelId, true);
                if (string.IsNullOrEmpty(message))
                    return serverCADFile;
                else
                {
                    UnityEngine.Debug.LogError($"Failed to obtain CADFile with GUID = {modelId} from TVP");
                    UnityEngine.Debug.LogWarning("Missing component: " + modelId);
                }
            }
            else
            {
                if (_cachedComponents.ContainsKey(modelId))
                    return _cachedComponents[modelId];
                else
                    UnityEngine.Debug.LogWarning("Missing component in cache: " + modelId);
            }

            return null;
        }

        public bool IsSceneryFile(CADFile file)
        {
            if (WebClientManager.Instance.IsEnabled)
            {
                if (_isPagedMode)
                {
                    BasePagedListingManager.Instance.EnsureCADFileCapturedInPagedCache(file);
                    // In paged mode, a file is scenery if it has no library property, so the file
                    // does not need to be in a scenery list.
                    return string.IsNullOrEmpty(file.GetProperty(PROPERTY_LIB));
                }
                else
                    return _sceneryFiles.Contains(file);
            }
            else
                return _cachedSceneryFiles.Contains(file);
        }

        /// <summary>
        /// A virtual method that can be overridden by scenario specific code to apply a filter
        /// to a library manager instance when an in-scene model listing has been set
        /// </summary>
        protected virtual CADFile[] FilteredSceneryFiles(ref List<CADFile> sceneryFiles)
        {
            return sceneryFiles.ToArray();
        }

        public ProjectFolder FilterSceneryFiles(ProjectFolder[] projectFolders, bool usingCachedOnly, ProjectFolder currentProject = null)
        {
            if (usingCachedOnly)
                return FilterSceneryFiles(projectFolders, usingCachedOnly, ref _cachedSceneryProjectFolderDictionary, ref _cachedRootSceneryFolders, currentProject);
            else
                return FilterSceneryFiles(projectFolders, usingCachedOnly, ref _sceneryProjectFolderDictionary, ref _rootSceneryFolders, currentProject);
        }

        /// <summary>
        /// Rebuilds the folder tree for one view. The order matters: index the folders, link them,
        /// attach the files (which may add implicit folders), drop empty folders, then recount.
        /// </summary>
        public ProjectFolder FilterSceneryFiles(ProjectFolder[] projectFolders, bool usingCachedOnly, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders, ProjectFolder currentProject = null)
        {
            // For final, targetFolders to have selected element and drive updates to the project folder view,
            // must send a deep copy (clone) of the project folder, if it has existing listings of data
            ProjectFolder[] finalFolders = null;
            if (projectFolders != null)
            {
                int projectFolderLength = projectFolders.Length;
                finalFolders = new ProjectFolder[projectFolderLength];

                // Cant use LinQ "projectFolders.Select(x => ((ProjectFolder)x.Clone())).ToArray();",
                // it breaks on Hololens in a totally different interpretation.
                for (int i = 0; i < projectFolderLength; i++)
                    finalFolders[i] = (ProjectFolder)projectFolders[i].Clone();
            }

            // Clearing here means a null projectFolders still leaves an empty tree that contains
            // only implicit folders.
            targetDictionary.Clear();
            targetRootFolders = null;

            if (usingCachedOnly)
                _filteredCachedSceneryFiles = FilteredSceneryFiles(ref _cachedSceneryFiles);
            else
                _filteredSceneryFiles = FilteredSceneryFiles(ref _sceneryFiles);

            if (finalFolders != null)
            {
                foreach (ProjectFolder projectFolder in finalFolders)
                {
                    // For duplicate folder ids the first one is kept, but every copy in
                    // finalFolders is still linked below.
                    if (!targetDictionary.ContainsKey(projectFolder.Id))
                        targetDictionary.Add(projectFolder.Id, projectFolder);
                }
            }

            LinkProjectFolders(finalFolders, ref targetDictionary, ref targetRootFolders);

            if (usingCachedOnly)
                AssignCADFiles(ref _filteredCachedSceneryFiles, ref targetDictionary, ref targetRootFolders);
            else
                AssignCADFiles(ref _filteredSceneryFiles, ref targetDictionary, ref targetRootFolders);

            SanitizeSceneryProjectFolders(usingCachedOnly, ref targetRootFolders);

            RefreshProjectFoldersCounts(targetRootFolders);

            // The current project is returned only if it survived the rebuild and still has
            // selectable items; otherwise the result is null.
            if (currentProject != null && targetDictionary.ContainsKey(currentProject.Id) && targetDictionary[currentProject.Id].SelectableCount != 0)
                return targetDictionary[currentProject.Id];

            return null;
        }

        /// <summary>
        /// _components is not cleared, so files from earlier refreshes stay available for id
        /// lookup.
        /// </summary>
        public void Refresh(ref CADFile[] modelFiles)
        {
            // Only the library folders and scenery list are rebuilt from modelFiles.
            _libraryProjectFolderDictionary.Clear();
            _sceneryFiles.Clear();

            SortModelFiles(ref modelFiles, ref _sceneryFiles, ref _libraryProjectFolderDictionary, ref _components);
            RefreshProjectFoldersCounts(_libraryProjectFolderDictionary.Values.ToArray());

            _libraryDataSet = true;
        }

        public void RefreshCache(ref CADFile[] cachedModelFiles)
        {
            _cachedLibraryProjectFolderDictionary.Clear();
            _cachedSceneryFiles.Clear();

            SortModelFiles(ref cachedModelFiles, ref _cachedSceneryFiles, ref _cachedLibraryProjectFolderDictionary, ref _cachedComponents);
            RefreshProjectFoldersCounts(_cachedLibraryProjectFolderDictionary.Values.ToArray());

            _cachedLibraryDataSet = true;
        }

        /// <summary>
        /// Determines all available component libraries from the TVP.
        /// </summary>
        [Obsolete]
        public void ObtainComponentLibrariesFromWeb()
        {
            (System.Collections.Generic.List<LibraryComponentCategory> serverComponentCategories, string message) = Task.Run(() =>
            {
                return WebClientManager.Instance.GetLibraryComponentCategoriesAsync();
            }).Result;
            // An empty or failed response keeps the previous paged folders but still marks the
            // data as set.
            if(serverComponentCategories != null && serverComponentCategories.Count > 0)
            {
                var allLibs = new ProjectFolder[serverComponentCategories.Count];
                for (int i = 0; i < serverComponentCategories.Count; ++i)
                    allLibs[i] = serverComponentCategories[i].ToProjectFolder();

                _pagedModeLibraryFolders = GetSanitizedComponentLibraryFoldersForPagedMode(allLibs);
            }

            _libraryDataSet = true;
        }

        /// <summary>
        /// Determines all available component libraries from the TVP.
        ///
        /// Async version of method superceeding the - obsolete - version
        /// that can cause Unity to hang when waiting for a request time out
        /// for a response from TVP WEB API.
        /// </summary>
        public async Task ObtainComponentLibrariesFromWebAsync()
        {
            (System.Collections.Generic.List<LibraryComponentCategory> serverComponentCategories, string message) = await WebClientManager.Instance.GetLibraryComponentCategoriesAsync();
            // Same as above: the message is ignored and _libraryDataSet is set even when nothing
            // was loaded.
            if (serverComponentCategories != null && serverComponentCategories.Count > 0)
            {
                var allLibs = new ProjectFolder[serverComponentCategories.Count];
                for (int i = 0; i < serverComponentCategories.Count; ++i)
                    allLibs[i] = serverComponentCategories[i].ToProjectFolder();

                _pagedModeLibraryFolders = GetSanitizedComponentLibraryFoldersForPagedMode(allLibs);
            }

            _libraryDataSet = true;
        }

        void LinkProjectFolders(ProjectFolder[] projectFolders, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] rootFoldersCollection)
        {
            List<ProjectFolder> foundRootFolders = new List<ProjectFolder>();

            if (projectFolders != null)
            {
                for (int i = 0; i < projectFolders.Length; i++)
                {
                    Guid parentID = projectFolders[i].ParentId;

                    if (parentID != Guid.Empty)
                    {
                        // Assumes the parent id is already in the dictionary; a folder whose
                        // parent is not listed throws KeyNotFoundException.
                        projectFolders[i].SetParentFolder(targetDictionary[parentID]);
                        targetDictionary[parentID].AddSubFolder(projectFolders[i]);
                    }
                    else
                        foundRootFolders.Add(projectFolders[i]);
                }
            }

            rootFoldersCollection = foundRootFolders.ToArray();
        }

        void SortModelFiles(ref CADFile[] modelFiles, ref List<CADFile> sceneryFiles, ref Dictionary<string, ProjectFolder> targetDictionary, ref Dictionary<Guid, CADFile> componentsDictionary)
        {
            if (modelFiles != null)
            {
                foreach (CADFile file in modelFiles)
                {
                    // Splits each file into library or scenery by the library property; every file
                    // also goes into the id lookup.
                    string libraryName = file.GetProperty(PROPERTY_LIB);

                    if (!string.IsNullOrEmpty(libraryName))
                    {
                        AddFileToLibrary(file, libraryName, ref targetDictionary);
                    }
                    else
                    {
                        sceneryFiles.Add(file);
                    }

                    // For duplicate ids the first file is kept in the lookup, although every copy
                    // is still sorted.
                    if (!componentsDictionary.ContainsKey(file.Id))
                        componentsDictionary.Add(file.Id, file);
                }
            }
        }

        void AssignCADFiles(ref CADFile[] modelFiles, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] rootFoldersCollection)
        {
            if (modelFiles != null)
            {
                List<ProjectFolder> implicitFolders = new List<ProjectFolder>();

                foreach (CADFile file in modelFiles)
                {
                    // Folders and Project Folders can be implicit, so if a project folder
                    // does not exist, even if the CAD file contains the folder id, lets create an implicit folder.
                    Guid folderId = file.FolderId;
                    // A file whose folder is not known creates a folder from the file's own folder
                    // name and id. Later files with the same id reuse it.
                    if (!targetDictionary.ContainsKey(folderId))
                    {
                        string cadFileProjectFolderName = file.Folder;

                        ProjectFolder folderFromCADFile = new ProjectFolder()
                        {
                            Name = cadFileProjectFolderName,
                            Id = folderId,
                            Type = cadFileProjectFolderName,
                            Description = cadFileProjectFolderName,
                        };
                        targetDictionary.Add(folderId, folderFromCADFile);
                        implicitFolders.Add(folderFromCADFile);
                    }

                    targetDictionary[folderId].AddProjectSelectable(file);
                }

                // Implicit folders have no parent, so they are placed ahead of the existing roots.
                if (implicitFolders.Count > 0)
                {
                    // Add our root folders to this list, we are about to change the rootFolderCollection
                    implicitFolders.AddRange(rootFoldersCollection);
                    rootFoldersCollection = implicitFolders.ToArray();
                }
            }
        }

        /// <summary>
        /// Strip out empty folders (that have no legal sub-category or descendant folders holding a scenery element).
        /// </summary>
        void SanitizeSceneryProjectFolders(bool usingCachedOnly, ref ProjectFolder[] targetRootFolders)
        {
            // Cast from array to new list
            List<ProjectFolder> finalRootSceneryFolders = new List<ProjectFolder>(targetRootFolders);

            // Iterate backwards through list
            for (int i = finalRootSceneryFolders.Count - 1; i >= 0; --i)
            {
                // Pagination never applies to the cached-only view.
                bool paginate = (PreferenceManager.Instance.UsePagedModelListing) && !usingCachedOnly;
                // SanitizeProjectFolder returns true when the folder holds nothing usable. The
                // loop runs backwards so removals do not shift the indices still to be checked.
                if (finalRootSceneryFolders[i].SanitizeProjectFolder(EModelListingSelectableType.CADFile, paginate))
                {
                    // Is empty, remove
                    finalRootSceneryFolders.RemoveAt(i);
                }
            }

            // Cast results back into array
            targetRootFolders = finalRootSceneryFolders.ToArray();
        }

        ProjectFolder[] GetSanitizedComponentLibraryFoldersForPagedMode(ProjectFolder[] allLibraries)
        {
            // Cast from array to new list
            List<ProjectFolder> finalRootSceneryFolders = new List<ProjectFolder>(allLibraries);

            // Iterate backwards through list
            for (int i = finalRootSceneryFolders.Count - 1; i >= 0; --i)
            {
                bool paginate = PreferenceManager.Instance.UsePagedModelListing;
                if (finalRootSceneryFolders[i].SanitizeProjectFolder(EModelListingSelectableType.CADFile, paginate))
                {
                    // Is empty, remove
                    finalRootSceneryFolders.RemoveAt(i);
                }
            }

            return finalRootSceneryFolders.ToArray();
        }

        /// <summary>
        /// Only roots are refreshed; RefreshChildCounts is expected to cover their descendants.
        /// </summary>
        void RefreshProjectFoldersCounts(ProjectFolder[] projectFolders)
        {
            if (projectFolders == null)
                return;

            for (int i = 0; i < projectFolders.Length; i++)
            {
                if (projectFolders[i].ParentFolder == null)
                {
                    projectFolders[i].RefreshChildCounts();
                }
            }
        }

        void AddFileToLibrary(CADFile file, string libraryName, ref Dictionary<string, ProjectFolder> targetDictionary)
        {
            // Library folders are keyed by name and carry no id or parent, so every one of them
            // counts as a root.
            if (!targetDictionary.ContainsKey(libraryName))
            {
                targetDictionary.Add(libraryName, new ProjectFolder()
                {
                    Name = libraryName,
                    Type = BaseLibraryManager.FOLDER_LIBRARY_TYPE,
                });
            }

            targetDictionary[libraryName].AddProjectSelectable(file);
        }

        /// <summary>
        /// The first instance becomes the singleton and reads paged mode; any later one removes
        /// only this component, not its GameObject.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this as LibraryManager;

                _isPagedMode = PreferenceManager.Instance.UsePagedModelListing;
                // The async call is not awaited, so Awake returns before it completes.
                ListingManager.Instance.SetLibraryManagerAsync(this as LibraryManager);
            }
            else
                Destroy(this);
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
