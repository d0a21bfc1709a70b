/*
 * Routes the model-selection screen's calls to one of three listing managers (models, experiences,
 * components), chosen by the current data view mode. Project folders, CAD files, the server cache
 * handler and the clear calls go to all three at once. Browsing, filtering and paging calls go
 * only to the current manager. ChangeDisplayMode and ChangeDisplayType switch managers through
 * SetDisplayMode. RefreshListingData asks the refresh manager passed to SetRefreshManager to
 * reload data, and that manager's completion and error callbacks are forwarded to
 * RefreshCompleteAction and OnRefreshErrorAction. SetRefreshManager has to run before
 * GetCurrentListing or any refresh call, because those use _refreshManager directly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using XR.External;
using XR.General;
using XR.ManageCache;
using XR.ProductionLayout;
using Debug = UnityEngine.Debug;
namespace XR.ModelSelect
{
    public class BaseListingManager
    {
        #region Properties

        /// <summary>
        /// Fired when the refresh manager reports completion and also right after a library manager
        /// is set. ResetListingManagerState sets it to null, so subscribers must register again
        /// after a reset.
        /// </summary>
        public Action RefreshCompleteAction;
        /// <summary>
        /// Receives the title, message and flag from the refresh manager's error callback, passed
        /// on unchanged.
        /// </summary>
        public Action<string, string, bool> OnRefreshErrorAction;

        public ProjectFolder[] ProjectFolders => _projectFolders;

        #endregion

        #region Fields

        /// <summary>
        /// Null until SetRefreshManager runs; subclasses can also reach it.
        /// </summary>
        protected SelectableRefreshManager _refreshManager;
        /// <summary>
        /// ResetListingManagerState sets this back to None, so the next request for a real mode
        /// counts as a change and runs SetDisplayMode again.
        /// </summary>
        protected EDataViewMode _currentDataViewMode;

        private readonly ModelListingManager _modelListingManager;
        private readonly ExperienceListingManager _experienceListingManager;
        private readonly ComponentListingManager _componentListingManager;
        /// <summary>
        /// Only compared and stored by ChangeDisplayMode; its only effect is on that method's
        /// return value.
        /// </summary>
        private EMenuType _currentSelectModelMenuType = EMenuType.None;
        /// <summary>
        /// Always one of the three readonly managers. It starts as the model manager, and in this
        /// class only SetDisplayMode changes it.
        /// </summary>
        protected SelectableListingManager _currentSelectableListingManager;

        /// <summary>
        /// Replaced by ChangeDisplayMode and FilterOptionsChanged. ChangeDisplayType reuses it, so
        /// one of those two has to run first.
        /// </summary>
        private SelectableListingFilterOptions _currentFilteringOptions;

        // Sources objects = local vesions of remote repos
        private ProjectFolder[] _projectFolders;
        /// <summary>
        /// Kept so UpdateIndividualCADFile can replace matching entries; the model-clearing methods
        /// set it to null.
        /// </summary>
        private CADFile[] _cadFiles;
        private ServerCacheHandler _serverCacheHandler;

        #endregion

        #region Public

        /// <summary>
        /// Protected, so only subclasses construct it. ClearData is subscribed to connection
        /// changes, so all three managers drop their data whenever the connection changes.
        /// </summary>
        protected BaseListingManager()
        {
            _modelListingManager = new ModelListingManager();
            _experienceListingManager = new ExperienceListingManager();
            _componentListingManager = new ComponentListingManager();

            _currentSelectableListingManager = _modelListingManager;

            ApplicationManager.Instance.TVPConnectionChanged += ClearData;
        }

        ~BaseListingManager()
        {
            ApplicationManager.Instance.TVPConnectionChanged -= ClearData;
        }

        /// <summary>
        /// Only the menu type, the view mode and the two outward callbacks are reset. The current
        /// manager and the filter options stay as they are until the next mode change selects a
        /// manager again.
        /// </summary>
        public void ResetListingManagerState()
        {
            _currentSelectModelMenuType = EMenuType.None;
            _currentDataViewMode = EDataViewMode.None;

            RefreshCompleteAction = null;
            OnRefreshErrorAction = null;
        }

        /// <summary>
        /// Overwrites whatever handlers the refresh manager already had, so its results reach only
        /// this listing manager.
        /// </summary>
        public void SetRefreshManager(SelectableRefreshManager refreshManager)
        {
            _refreshManager = refreshManager;
            _refreshManager.OnRefreshCompleteAction = OnRefreshComplete;
            _refreshManager.OnRefreshErrorAction = OnRefreshError;
        }

        /// <summary>
        /// Returns true if either the menu type or the view mode changed. Filter options are
        /// applied only when the view mode changes. For example, a new menu type with the same mode
        /// returns true but ignores filterOptions.
        /// </summary>
        public bool ChangeDisplayMode(EMenuType newMenuType, EDataViewMode newDisplayType,
            SelectableListingFilterOptions filterOptions)
        {
            var result = false;

            if (_currentSelectModelMenuType != newMenuType)
            {
                _currentSelectModelMenuType = newMenuType;
                result = true;
            }

            if (_currentDataViewMode != newDisplayType)
            {
                // Has to run before the filter step, because it swaps
                // _currentSelectableListingManager; the filter state then goes to the newly
                // selected manager.
                SetDisplayMode(newDisplayType);

                _currentFilteringOptions = new SelectableListingFilterOptions(filterOptions);

                // If the manager accepts the filter state and the options are not for the projects
                // listing, the manager is then told to open a null folder.
                if (_currentSelectableListingManager.SetFilteringState(_currentFilteringOptions) == true &&
                    _currentFilteringOptions.ProjectsListing == false)
                {
                    _currentSelectableListingManager.OpenProjectFolder(null);
                }

                result = true;
            }

            return result;
        }

        // method for changing the display type only (Cached picked but not Edit Model, for example)
        public bool ChangeDisplayType(EDataViewMode newDisplayType)
        {
            var result = false;

            if (_currentDataViewMode != newDisplayType)
            {
                SetDisplayMode(newDisplayType);

                // Applies the previously stored options, because this method takes no new ones.
                if (_currentSelectableListingManager.SetFilteringState(_currentFilteringOptions) == true &&
                    _currentFilteringOptions.ProjectsListing == false)
                {
                    _currentSelectableListingManager.OpenProjectFolder(null);
                }

                result = true;
            }

            return result;
        }

        /// <summary>
        /// The stored options are what ChangeDisplayType reapplies later. The current manager
        /// receives the caller's object itself, together with refreshFilter.
        /// </summary>
        public void FilterOptionsChanged(SelectableListingFilterOptions filterOptions, bool refreshFilter = true)
        {
            _currentFilteringOptions = new SelectableListingFilterOptions(filterOptions);
            _currentSelectableListingManager.ChangeFilterState(filterOptions, refreshFilter);
        }

        /// <summary>
        /// The same array is passed to all three managers and exposed through ProjectFolders.
        /// </summary>
        public virtual void SetProjects(ProjectFolder[] projectFolders)
        {
            _projectFolders = projectFolders;
            _modelListingManager.SetProjects(_projectFolders);
            _experienceListingManager.SetProjects(_projectFolders);
            _componentListingManager.SetProjects(_projectFolders);
        }

        [Obsolete]
        public void SetModelFiles(CADFile[] cadFiles)
        {
            _cadFiles = cadFiles;
            _modelListingManager.SetModelFiles(_cadFiles);
            _experienceListingManager.SetModelFiles(_cadFiles);
            _componentListingManager.SetModelFiles(_cadFiles);
        }

        /// <summary>
        /// The model and experience managers are updated synchronously. Only the component
        /// manager's update is awaited, so the task finishes when that one does.
        /// </summary>
        public async Task SetModelFilesAsync(CADFile[] cadFiles)
        {
            _cadFiles = cadFiles;
            _modelListingManager.SetModelFiles(_cadFiles);
            _experienceListingManager.SetModelFiles(_cadFiles);
            await _componentListingManager.SetModelFilesAsync(_cadFiles);
        }

        /// <summary>
        /// Updates only the model manager's cache.
        /// </summary>
        public void UpdateCacheData(CADFile cadFile)
        {
            _modelListingManager.UpdateCacheData(cadFile);
        }

        /// <summary>
        /// Method to do it's best to pull the requested CADFile from the listing filters
        /// If one can't be found, ask the paged listing manager by guid
        /// which will ask the server if it can not find it
        /// </summary>
        public async Task<AcquireCADFileResult> GetModelByIDAsync(Guid ID, bool forceAcquireFromServer = false)
        {
            // Guid.Empty returns an error result before any lookup is made.
            if (ID == Guid.Empty)
            {
                return new AcquireCADFileResult("Empty request GUID, can not obtain CADFile");
            }

            // Unless forced, the model manager's listing is checked first. On a miss, or when
            // forced, the lookup falls through to the paged manager with the same force flag, so a
            // forced call also skips the paged cache.
            if (!forceAcquireFromServer)
            {
                var existingModel = _modelListingManager.GetModelByID(ID);
                if (existingModel != null)
                {
                    return new AcquireCADFileResult(existingModel, null);
                }
            }

            var result =
                await BasePagedListingManager.Instance.AcquireIndividualCADFileAsync(ID, true, forceAcquireFromServer);
            return result;
        }

        [Obsolete]
        public CADFile UpdateIndividualCADFile(Guid modelID)
        {
            // Returns null if FileCacheManager has no entry. If no listing is held, the file is
            // returned without being merged.
            var fileCacheManager = Managers.Get<FileCacheManager>();

            var updatedFile = fileCacheManager.GetModel(modelID, false);
            if (updatedFile == null)
            {
                Debug.Log("Updated CAD File not obtained, might be working offline");
                return updatedFile;
            }

            if (_cadFiles == null)
            {
                Debug.Log("CAD File listing not obtained");
                return updatedFile;
            }

            // Every matching entry is replaced, not just the first. The old entry's Image is
            // copied onto the new object first, so the existing Image survives the swap.
            for (var i = 0; i < _cadFiles.Length; i++)
            {
                if (_cadFiles[i].Equals(updatedFile))
                {
                    updatedFile.Image = _cadFiles[i].Image;
                    _cadFiles[i] = updatedFile;
                    Debug.LogWarning("Found matching CADFile to overwrite with new information");
                }
            }

            // The component manager is not updated here.
            _modelListingManager.UpdateIndividualCADFile(updatedFile);
            _experienceListingManager.UpdateIndividualCADFile(updatedFile);

            return updatedFile;
        }

        [Obsolete]
        public void SetLibraryManager(LibraryManager libraryManager)
        {
            _componentListingManager.SetLibraryManager(libraryManager);
            RefreshCompleteAction?.Invoke();
        }

        public async Task SetLibraryManagerAsync(LibraryManager libraryManager)
        {
            await _componentListingManager.SetLibraryManagerAsync(libraryManager);
            // Completion is signalled as soon as the component manager has the library manager,
            // whether or not a refresh is running.
            RefreshCompleteAction?.Invoke();
        }

        public virtual void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            _serverCacheHandler = serverCacheHandler;
            _modelListingManager.SetServerCacheHandler(_serverCacheHandler);
            _experienceListingManager.SetServerCacheHandler(_serverCacheHandler);
            _componentListingManager.SetServerCacheHandler(_serverCacheHandler);
        }

        /// <summary>
        /// Also the connection-change handler. Unlike ClearProjects and ClearModelsAsync, it leaves
        /// _projectFolders and _cadFiles as they are.
        /// </summary>
        public virtual void ClearData()
        {
            _modelListingManager.ClearData();
            _experienceListingManager.ClearData();
            _componentListingManager.ClearData();
        }

        public virtual void ClearProjects()
        {
            _projectFolders = null;
            _modelListingManager.ClearProjects();
            _experienceListingManager.ClearProjects();
            _componentListingManager.ClearProjects();
        }

        [Obsolete]
        public void ClearModels()
        {
            _cadFiles = null;
            _modelListingManager.ClearModelFiles();
            _experienceListingManager.ClearModelFiles();
            _componentListingManager.ClearModelFiles();
        }

        public async Task ClearModelsAsync()
        {
            _cadFiles = null;
            _modelListingManager.ClearModelFiles();
            _experienceListingManager.ClearModelFiles();
            await _componentListingManager.ClearModelFilesAsync();
        }

        public void SetCurrentListingShowingCachedFiles(bool showingCachedFiles)
        {
            _currentSelectableListingManager.SetCurrentlyShowingCachedSelectables(showingCachedFiles);
        }

        public void ForceRefreshCurrentListing()
        {
            _currentSelectableListingManager.ForceRefreshCurrentListing();
        }

        public void ForceFilterListing()
        {
            _currentSelectableListingManager.ForceFilterListing();
        }

        /// <summary>
        /// Reports the current manager's initial-refresh flag, which RefreshListingData clears.
        /// </summary>
        public bool RefreshRequired()
        {
            return _currentSelectableListingManager.InitialRefreshRequired;
        }

        /// <summary>
        /// Returns filtered list of selectables, and if necessary sanitizes them to be "physical folders."
        /// </summary>
        /// <param name="usePagedFolderSanitization"> Set to true when requesting how to fill the selectble listing on PagedSelectModelViewController.</param>
        /// <returns></returns>
        [Obsolete]
        public ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            // Synchronous form of GetCurrentListingAsync with the same refresh checks.
            if (_currentSelectableListingManager.InitialRefreshRequired)
            {
                RefreshListingData();
            }

            if (_refreshManager.IsRefreshing)
            {
                return null;
            }

            return _currentSelectableListingManager.GetCurrentListing(usePagedFolderSanitization);
        }

        /// <summary>
        /// Returns filtered list of selectables, and if necessary sanitizes them to be "physical folders."
        /// </summary>
        /// <param name="usePagedFolderSanitization"> Set to true when requesting how to fill the selectble listing on PagedSelectModelViewController.</param>
        /// <returns></returns>
        public async Task<ModelListingSelectable[]> GetCurrentListingAsync(bool usePagedFolderSanitization)
        {
            // If an initial refresh is still pending, one is started here. While that refresh or
            // any other is running, the method returns null, and the caller has to ask again after
            // RefreshCompleteAction fires.
            if (_currentSelectableListingManager.InitialRefreshRequired)
            {
                RefreshListingData();
            }

            if (_refreshManager.IsRefreshing)
            {
                return null;
            }

            return await _currentSelectableListingManager.GetCurrentListingAsync(usePagedFolderSanitization);
        }

        public async Task<ListingPageResult> RequestCurrentListingPageAsync(BaseListingPageQuery query)
        {
            // Goes straight to the current manager without checking the refresh state or the
            // initial-refresh flag.
            return await _currentSelectableListingManager.RequestCurrentListingPageAsync(query);
        }

        public ProjectFolder GetCurrentFolder()
        {
            return _currentSelectableListingManager.CurrentFolder;
        }

        public void OpenProjectFolder(ProjectFolder projectFolder)
        {
            _currentSelectableListingManager.OpenProjectFolder(projectFolder);
        }

        public void PageBack()
        {
            _currentSelectableListingManager.PageBack();
        }

        public bool PageBackAvailable()
        {
            return _currentSelectableListingManager.PageBackAvailable();
        }

        /// <summary>
        /// Asks for projects and models regardless of the current view mode.
        /// </summary>
        public void RefreshModelListingData(bool forceRefresh)
        {
            _refreshManager.RefreshModels(forceRefresh);
        }

        public virtual void RefreshListingData()
        {
            // The InitialRefreshRequirement needs to be wrapped in here. Why? The EDataViewMode
            // will sometimes be :Loaded, and in this case, the factory doesn't know whether
            // to active Model or Experience listing manager as SelectableListingManager and
            // so the method does nothing.

            _currentSelectableListingManager.SetInitialRefreshState(false);

            // Only these four modes trigger a load, and both paths pass force as true. Paged
            // listing or a disabled web client reloads only projects; otherwise projects and
            // models are both reloaded.
            switch (_currentDataViewMode)
            {
                case EDataViewMode.CADFiles:
                case EDataViewMode.Libraries:
                case EDataViewMode.Experiences:
                case EDataViewMode.Scenery:
                    if (PreferenceManager.Instance.UsePagedModelListing ||
                        WebClientManager.Instance.IsEnabled == false)
                    {
                        _refreshManager.RefreshProjectsOnly(true);
                    }
                    else
                    {
                        _refreshManager.RefreshModels(true);
                    }

                    break;
            }
        }

        public void UpdateSelectable(CADFile updatedData)
        {
            _currentSelectableListingManager.UpdateSelectable(updatedData);
        }

        #endregion

        #region Protected

        /// <summary>
        /// CADFiles selects the model manager and Experiences the experience manager. The seven
        /// component modes select the component manager and also pass it the mode. Guides and
        /// Panoramics keep the previous manager, so switching from Experiences to Guides leaves the
        /// experience manager current.
        /// </summary>
        protected virtual void SetDisplayMode(EDataViewMode newDisplayType)
        {
            _currentDataViewMode = newDisplayType;

            switch (_currentDataViewMode)
            {
                case EDataViewMode.CADFiles:
                    _currentSelectableListingManager = _modelListingManager;
                    break;

                case EDataViewMode.Experiences:
                    _currentSelectableListingManager = _experienceListingManager;
                    break;

                case EDataViewMode.Libraries:
                case EDataViewMode.Loaded:
                case EDataViewMode.Recent:
                case EDataViewMode.Scenery:
                case EDataViewMode.Points:
                case EDataViewMode.Posed:
                case EDataViewMode.Cintoo:
                    _currentSelectableListingManager = _componentListingManager;
                    // The component manager serves several modes, so it is told which one is
                    // active; the second argument is passed as false.
                    _componentListingManager.ChangeViewMode(_currentDataViewMode, false);
                    break;

                case EDataViewMode.Guides:
                case EDataViewMode.Panoramics:
                    break;
            }
        }

        /// <summary>
        /// Both forwarders read the outward actions when they are called, so actions assigned after
        /// SetRefreshManager still receive results.
        /// </summary>
        private void OnRefreshComplete()
        {
            RefreshCompleteAction?.Invoke();
        }

        private void OnRefreshError(string errorTitle, string errorMessage, bool setOnClose)
        {
            OnRefreshErrorAction?.Invoke(errorTitle, errorMessage, setOnClose);
        }

        #endregion
    }
}
