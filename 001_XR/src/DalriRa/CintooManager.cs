/*
 * Connects the app to a Cintoo server: it builds a ClientSession and ProjectHandler, asks for
 * projects, opens one, and collects tag lists and their tags. ProjectHandler reports back through
 * the ProjectCallbacks methods. Those callbacks only set fields or queue work on
 * MainThreadDispatcher. The coroutines RefreshProjects and GetCintooTags poll those fields until a
 * callback clears them. Setup is lazy: each public entry point calls InitializeCintooManager, and
 * an error resets _isInitialised, so the next call builds a fresh session. Native pointers are
 * released once, on destroy or on application quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cintoo.Network;
using Cintoo.Viewer;
using Cintoo.Viewer.Project;
using Cintoo.Viewer.Scene;
using UnityEngine;
using XR;
using XR.External;
using XR.General;
using XR.MultiUserClient;

namespace DalriRa
{
    /// <summary>
    /// Receives ProjectHandler results through the ProjectCallbacks methods and turns them into
    /// flag changes that the coroutines below poll.
    /// </summary>
    public class CintooManager : MonoBehaviour, ProjectCallbacks
    {
        /// <summary>
        /// Set by Awake or by Initialize, whichever runs first. A later instance never replaces the
        /// first one.
        /// </summary>
        public static CintooManager Instance { get; private set; }

        public bool IsInitialised { get { return _isInitialised; } }
        public bool RefreshingProjects { get { return _refreshingProjects; } }

        /// <summary>
        /// Used to look up workzone node data for tag groups and to release its own Cintoo pointers
        /// before this class releases its own.
        /// </summary>
        [SerializeField] private CintooInteractionManager _cintooInteractionManager;
        [SerializeField] private CintooMaterialManager _materialManager;

        [SerializeField] private Sprite _cintooImage;

        // Panels
        [SerializeField] private XR.General.MessagePanelViewModel _messagePanelVM;
        [SerializeField] private XR.General.ProgressPanelViewModel _progressPanelVM;
        [SerializeField] private XR.General.ErrorPanelViewModel _errorPanelVM;
        private InteractionMenuLayoutManager _interactionLayoutManager;
        private LicensingManager _licensingManager;

        // set the URL to retreive the Cintoo project
        string _cintooURL = "https://aec.cintoo.com";

        // Projects
        List<Project> _projects;

        public bool CintooError { get; private set; }

        /// <summary>
        /// True after Initialize has built a session. ErrorReveivedEventHandler sets it back to
        /// false, which makes the next public call build everything again.
        /// </summary>
        bool _isInitialised;
        /// <summary>
        /// True from FetchProjects until the projects-fetched or error handler runs. It stops
        /// concurrent fetches and keeps RefreshProjects waiting.
        /// </summary>
        bool _refreshingProjects;
        bool _projectsFetched;

        /// <summary>
        /// Holds a project ID requested before projects were available. onProjectsFetched consumes
        /// it once and then clears it.
        /// </summary>
        string _automatedProjectOpenID; //flag to check if we need to automatically open a project

        // Cintoo Connection
        ClientSession _clientSession;
        /// <summary>
        /// Created by OpenProject if missing, and replaced with a new instance on every
        /// FetchProjects.
        /// </summary>
        ProjectHandler _projectHandler;

        // Main Thread Handlers
        MainThreadDispatcher.Function _projectsFetchedDispatcher;
        /// <summary>
        /// Created in Initialize, so they are null until the manager has been initialised.
        /// </summary>
        MainThreadDispatcher.Function _errorReceivedDispatcher;
        MainThreadDispatcher.Function _cintooBlockingPanelDispatcher;

        public ClientSession ClientSession { get { return _clientSession; } }

        public bool CintooProjectsFound
        {
            get
            {
                return _projects != null && _projects.Count > 0;
            }
        }
        public bool CintooProjectsFetched { get { return _projectsFetched; } }

        bool _cintooProjectOpen;
        public bool CintooProjectOpen { get { return _cintooProjectOpen; } }

        /// <summary>
        /// Empty whenever no project is open. OpenProject sets it before any fetch, and
        /// CloseProject and non-tag errors clear it.
        /// </summary>
        string _openedCintooProjectID = string.Empty;
        public string OpenCintooProjectID { get { return _openedCintooProjectID; } }

        // Tag Lists
        bool _fetchingTagsListing;
        bool _tagsListingFetched;
        /// <summary>
        /// Filled by onTagListsFetched and read by GetCintooTags; set to null before and after each
        /// tag collection.
        /// </summary>
        List<TagList> _tagsListings;

        // Tags
        bool _fetchingTagsGroup;
        /// <summary>
        /// Holds the tags of one listing at a time; GetCintooTags nulls it after each listing so
        /// the next one does not reuse it.
        /// </summary>
        List<Tag> _tagsGroup;

        bool _cintooReleased;

        private MessagePanelViewModel _messagePVM;
        private ErrorPanelViewModel _errorPVM;

        public Action<Cintoo.Viewer.Scene.Workzone> ProjectOpenedAction;
        public Action<string> ProjectErrorAction;

        #region Interface methods

        /// <summary>
        /// Closes whichever message and error panels were last chosen by InitializeCintooManager
        /// and SetErrorPanelMessage.
        /// </summary>
        public void HostStateChanged()
        {
            if (_messagePVM != null)
            {
                _messagePVM.Close();
            }
            if (_errorPVM != null)
            {
                _errorPVM.Close();
            }
        }

        #endregion
        
        // Public Interface
        // ---------------------------------------------
        public void InitializeCintooManager()
        {
            // Guarded so repeated calls from every entry point do nothing once a session exists.
            if (!_isInitialised)
            {
                // A presenter, or a run with no network client, uses this object's own panel. Any
                // other client uses the panel owned by InteractionMenuLayoutManager.
                if (BaseNetworkClientMain.Instance != null)
                {
                    if (BaseNetworkClientMain.Instance.IsPresenter)
                        _messagePVM = _messagePanelVM;
                    else
                        _messagePVM = InteractionMenuLayoutManager.Instance.MessageVM;
                }
                else
                {
                    _messagePVM = _messagePanelVM;
                }

                // Clears any previous close action before the message is shown.
                _messagePVM.SetCloseAction(null);
                _messagePVM.ShowMessage("Cintoo", "Check Web Browser Input Requirements");

                var newCintooUrl = PreferenceManager.Instance.CintooURL;

                // The stored preference replaces the built-in server address only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(newCintooUrl))
                {
                    _cintooURL = newCintooUrl;
                }

                _interactionLayoutManager = InteractionMenuLayoutManager.Instance;

                _licensingManager = BaseLicensingManager.Instance;

                Initialize();
            }
        }

        /// <summary>
        /// Coroutine: waits for the licensing check, then shows its error and clears it when no
        /// Cintoo licence was granted.
        /// </summary>
        public IEnumerator GetCintooLicense()
        {
            InitializeCintooManager();

            yield return _licensingManager.GetCintooLicense();

            if (!_licensingManager.IsCintooLicense)
            {
                _interactionLayoutManager.ErrorVM.ShowError("Cintoo License Check", _licensingManager.Error, true);

                _licensingManager.ClearError();
            }
        }

        /// <summary>
        /// Coroutine that starts a fetch and yields each frame until ProjectsFetchedEventHandler or
        /// ErrorReveivedEventHandler clears _refreshingProjects.
        /// </summary>
        public IEnumerator RefreshProjects()
        {
            InitializeCintooManager();

            RefreshCintooProjects();

            while (RefreshingProjects)
            {
                yield return null;
            }
        }

        public void RefreshCintooProjects()
        {
            // Returns early so a fetch already in flight is not restarted or given a new handler.
            if (_refreshingProjects)
                return;

            InitializeCintooManager();

            if (!_refreshingProjects)
            {
                FetchProjects();
            }
        }

        /// <summary>
        /// Maps each fetched project to a CADFile that carries its name and Cintoo ID, the shared
        /// sprite, and a fixed renderer recommendation. Returns null, not an empty array, when no
        /// projects are known.
        /// </summary>
        public CADFile[] GetCintooProjects()
        {
            if (_projects != null && _projects.Count > 0)
            {
                var _cintooProjects = new CADFile[_projects.Count];

                for (int projectIndex = 0; projectIndex < _projects.Count; projectIndex++)
                {
                    var newCADFile = new CADFile() { Id = new Guid() };

                    newCADFile.RendererRecommendations = new RendererRecommendation[] { new RendererRecommendation() { Name = "Axis Rotation", Value = "90,0,0" } };

                    newCADFile.Name = _projects[projectIndex].name;
                    newCADFile.ModifiedDate = DateTime.Now;
                    newCADFile.CintooId = _projects[projectIndex].id;
                    newCADFile.Image = new byte[1];
                    newCADFile.ImageSprite = _cintooImage;

                    _cintooProjects[projectIndex] = newCADFile;
                }

                return _cintooProjects;
            }
            return null;
        }

        public void OpenProject(string projectID)
        {
            // The ID is stored before anything else, so GetCintooTags uses it even while the open
            // is still deferred.
            _openedCintooProjectID = projectID;

            InitializeCintooManager();

            if (_projectHandler == null)
            {
                _projectHandler = new ProjectHandler(this, ref _clientSession);
            }

            // If projects are already fetched and idle, the project opens now. Otherwise the ID is
            // saved for onProjectsFetched. For example, a first call with no fetch yet saves the
            // ID and starts FetchProjects. The callback then finds the ID in _projects and opens
            // it. An ID missing from the list opens nothing.
            if (_isInitialised && _projectsFetched && !_refreshingProjects)
            {
                _automatedProjectOpenID = null;
            }
            else
            {
                _automatedProjectOpenID = projectID;
            }

            if (!_projectsFetched || _refreshingProjects)
            {
                RefreshCintooProjects();
            }
            else
            {
                _projectHandler.openProject(projectID);
            }
        }

        /// <summary>
        /// Coroutine that collects tag groups for the open project one request at a time. It
        /// fetches the lists and sorts them by name. For each list it fetches and sorts that list's
        /// tags and wraps them. It then waits for CintooHelpers to finish requesting users. The
        /// callback gets null when the list request ends with a tag-listing error. It exits without
        /// calling the callback when there is no handler.
        /// </summary>
        public IEnumerator GetCintooTags(Action<List<CintooTagGroup>> callback)
        {
            if (_projectHandler == null)
            {
                yield break;
            }

            _tagsListings = null;

            // Both flags are reset before the request. onTagListsFetched sets _tagsListingFetched,
            // while onError only clears _fetchingTagsListing, which leaves "fetched" false.
            _tagsListingFetched = false;
            _fetchingTagsListing = true;

            _projectHandler.fetchTagLists(_openedCintooProjectID);

            while (_fetchingTagsListing)
            {
                yield return null;
            }

            if (!_tagsListingFetched)
            {
                callback?.Invoke(null);
            }
            else
            {
                if (_tagsListings != null && _tagsListings.Count > 1)
                {
                    _tagsListings.Sort((x, y) => x.name.CompareTo(y.name));
                }

                List<CintooTagGroup> tagGroups = new List<CintooTagGroup>(_tagsListings.Count);
                List<CintooTag> tags = null;

                foreach (var listing in _tagsListings)
                {
                    var newTagGroup = new CintooTagGroup(listing);

                    _materialManager.CreateTagGroupMaterial(newTagGroup);

                    // Set before the request; onTagsFetched or a tag-listing error in onError
                    // clears it.
                    _fetchingTagsGroup = true;
                    _projectHandler.fetchTags(_openedCintooProjectID, listing.id);

                    string WZid = newTagGroup.WorkzoneID;

                    // The group follows its workzone's visibility changes, and it is given the
                    // current state at once so it starts in step.
                    _cintooInteractionManager.GetWorkzoneNodeDataByID(ref WZid, out var wznData);
                    if (wznData != null)
                    {
                        wznData.OnWorkzoneVisibilityStateChanged += newTagGroup.WorkzoneVisibilityStateChanged;

                        newTagGroup.WorkzoneVisibilityStateChanged(wznData.VisibilityState);
                    }

                    while (_fetchingTagsGroup)
                    {
                        yield return null;
                    }

                    // After a tag-listing error _tagsGroup is still null, so the group is added
                    // with no tags rather than dropped.
                    if (_tagsGroup != null)
                    {
                        if (_tagsGroup.Count > 1)
                        {
                            _tagsGroup.Sort((x, y) => x.dataId.CompareTo(y.dataId));
                        }

                        tags = new List<CintooTag>(_tagsGroup.Count);
                        foreach (var tag in _tagsGroup)
                        {
                            tags.Add(new CintooTag(tag, newTagGroup));
                        }
                        newTagGroup.SetTags(tags);
                    }

                    tagGroups.Add(newTagGroup);

                    _tagsGroup = null;
                }

                _tagsListings = null;

                while (CintooHelpers.IsRequestingCintooUsers)
                {
                    yield return null;
                }

                callback?.Invoke(tagGroups);
            }
        }

        /// <summary>
        /// Hides the blocking panel through the dispatcher, as onError does.
        /// </summary>
        public void CloseProject()
        {
            _cintooProjectOpen = false;
            _openedCintooProjectID = string.Empty;

            MainThreadDispatcher.Instance.Call(_cintooBlockingPanelDispatcher, false);
        }

        // ---------------------------------------------

        // Private Interface
        // ---------------------------------------------
        private void Initialize()
        {
            // Builds new dispatchers and a new ClientSession on every call.
            // InitializeCintooManager runs it only while _isInitialised is false, including after
            // an error.
            if (Instance == null)
                Instance = this;

            _projects = new List<Project>();

            _projectsFetchedDispatcher = new MainThreadDispatcher.Function(ProjectsFetchedEventHandler);
            _errorReceivedDispatcher = new MainThreadDispatcher.Function(ErrorReveivedEventHandler);
            _cintooBlockingPanelDispatcher = new MainThreadDispatcher.Function(CintooBlockingPanelEventHandler);

            _clientSession = new ClientSession(_cintooURL);

            _isInitialised = true;
        }

        /// <summary>
        /// Gives each fetch a fresh handler bound to the current session.
        /// </summary>
        private void SetProjectHandler()
        {
            _projectHandler = new ProjectHandler(this, ref _clientSession);
        }

        /// <summary>
        /// Clears the error state and marks a refresh in progress before the request, so the
        /// callbacks decide how it ends.
        /// </summary>
        private void FetchProjects()
        {
            CintooError = false;

            _refreshingProjects = true;

            SetProjectHandler();

            _projectHandler.fetchProjects();

            SetProgressPanelMessage(0f, "Fetching Cintoo Projects");
        }

        /// <summary>
        /// Linear search over the fetched projects. An ID that is not among them does nothing.
        /// </summary>
        private void AutomatedOpenProject(string projectID)
        {
            for (int index = 0; index < _projects.Count; index++)
            {
                if (_projects[index].id == projectID)
                {
                    _projectHandler.openProject(projectID);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs through the dispatcher after onProjectsFetched. It fills the progress bar and marks
        /// projects as fetched, which ends RefreshProjects.
        /// </summary>
        private void ProjectsFetchedEventHandler(object val)
        {
            if (_messagePVM != null)
            {
                _messagePVM.Close();
            }

            SetProgressPanelMessage(1f);

            _projectsFetched = true;
            _refreshingProjects = false;
        }

        private void ErrorReveivedEventHandler(object val)
        {
            // Forces the next public call to rebuild the session and handler.
            _isInitialised = false;

            // The argument is the error description that onError passes through the dispatcher.
            var errorString = (string)val;

            if (ProjectErrorAction != null)
            {
                ProjectErrorAction(errorString);
            }

            if (_messagePVM != null)
            {
                _messagePVM.Close();
            }

            SetProgressPanelMessage(1f);

            SetErrorPanelMessage("Cintoo", errorString);

            _refreshingProjects = false;
            CintooError = true;
        }

        private void CintooBlockingPanelEventHandler(object val)
        {
            // val is the bool passed by onProjectOpened, CloseProject or onError.
            if (_interactionLayoutManager != null &&
                _interactionLayoutManager.ComponentVM != null)
                _interactionLayoutManager.ComponentVM.SetCintooProjectBlockingPanelState((bool)val);
        }

        private void SetProgressPanelMessage(float value, string message = "")
        {
            // Does nothing when no progress panel is assigned. The message defaults to empty,
            // which clears the earlier text when only the progress value changes.
            if (_progressPanelVM != null)
            {
                _progressPanelVM.SetMessage(message);
                _progressPanelVM.SetProgress(value, true);
            }
        }

        private void SetErrorPanelMessage(string title, string message)
        {
            // Chooses the panel the same way InitializeCintooManager chooses the message panel,
            // but again on every error.
            if (BaseNetworkClientMain.Instance != null)
            {
                if (BaseNetworkClientMain.Instance.IsPresenter)
                    _errorPVM = _errorPanelVM;
                else
                    _errorPVM = InteractionMenuLayoutManager.Instance.ErrorVM;
            }
            else
            {
                _errorPVM = _errorPanelVM;
            }

            if (_errorPVM != null)
            {
                _errorPVM.ShowError(title, message, true);
            }
        }

        // ---------------------------------------------

        #region ProjectCallbacks
        public void onTagListsFetched(List<TagList> tag_lists)
        {
            // Sets fetched before clearing the fetching flag, so GetCintooTags sees success once
            // its wait ends.
            _tagsListings = tag_lists;
            _tagsListingFetched = true;
            _fetchingTagsListing = false;
        }

        public void onTagsFetched(List<Tag> tags)
        {
            _tagsGroup = tags;
            _fetchingTagsGroup = false;
        }

        public void onProjectsFetched(List<Project> projects)
        {
            // Replaces the list. _projectsFetched is set later by the dispatched handler, but the
            // automatic open below runs straight away.
            _projects = projects;

            projects.ForEach(project => Debug.LogWarningFormat("Project = {0}, id = {1}", project.name, project.id));

            MainThreadDispatcher.Instance.Call(_projectsFetchedDispatcher, null);

            if (!string.IsNullOrEmpty(_automatedProjectOpenID))
            {
                AutomatedOpenProject(_automatedProjectOpenID);

                // clear the tag so that we cannot keep on autoopening since this function may be called multiple times
                _automatedProjectOpenID = null;
            }
        }

        public void onProjectOpened(Cintoo.Viewer.Scene.Workzone workzone)
        {
            // Listeners are called before the open flag is set and before the blocking panel is
            // shown.
            if (ProjectOpenedAction != null)
            {
                ProjectOpenedAction(workzone);
            }

            // Enable blocker panels
            _cintooProjectOpen = true;

            MainThreadDispatcher.Instance.Call(_cintooBlockingPanelDispatcher, true);
        }

        public void onError(Error error_type, string error_description)
        {
            Debug.LogErrorFormat("Cintoo Project Error : {0}", error_description);

            // Tag Listing Error
            if (error_type == Error.TagListing)
            {
                if (_fetchingTagsListing)
                    _fetchingTagsListing = false;
                else if (_fetchingTagsGroup)
                    _fetchingTagsGroup = false;
            }
            else
            {
                MainThreadDispatcher.Instance.Call(_errorReceivedDispatcher, error_description);

                _cintooProjectOpen = false;
                _openedCintooProjectID = string.Empty;
                MainThreadDispatcher.Instance.Call(_cintooBlockingPanelDispatcher, false);
            }
        }
        #endregion

        public void ReleaseCintooPointers()
        {
            // Makes release a one-time action, so OnDestroy and OnApplicationQuit can both call
            // it.
            if (_cintooReleased)
                return;

            _cintooReleased = true;

            if (_projectHandler != null)
            {
                _projectHandler.ReleasePointer();
            }
            if (_clientSession != null)
            {
                _clientSession.ReleasePointer();
            }
        }

        /// <summary>
        /// Releases the interaction manager's pointers before this class's handler and session.
        /// </summary>
        private void ReleaseCintoo()
        {
            if (!_cintooReleased)
            {
                if (_cintooInteractionManager != null)
                {
                    _cintooInteractionManager.ReleaseCintooPointers();
                }

                ReleaseCintooPointers();
            }
        }

        #region Monobehaviour
        private void Awake()
        {
            if (Instance == null)
                Instance = this;
        }

        /// <summary>
        /// Runs after OnApplicationQuit on exit, where the _cintooReleased check makes it do
        /// nothing.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseCintoo();
        }

        private void OnApplicationQuit()
        {
            ReleaseCintoo();
        }
        #endregion
    }
}
