using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using MeshLineRenderer;
using TMPro;
using SELVOTIA;
using Solrelia.BootFiles;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XR;
using XR.Animation;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.CADLoad;
using XR.CADModel;
using XR.Comments;
using XR.MetaData;
using XR.ModelSelect;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.ProductStructure;
using XR.QRCodes;
using XR.SwapMaterial;
using XR.UI;
using XR.UndoRedo;
using XR.Visibility;
using XR.Measurement;
using XRServer;
using NGOArrayExtensions = XRServer.NGOStringExtensions;
using AsyncOperation = UnityEngine.AsyncOperation;
using System.Threading;

/// <summary>
/// The required AudioSource is what Awake fetches with GetComponent and PresenterStateChanged uses
/// to play the presenter clips, so the component must sit on the same GameObject.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class MultiUserManager : MonoBehaviour
{
    #region  Custom Data Types
    /// <summary>
    /// Pairs a model id with an experience name; ObtainCommentedModelAsync returns one when the
    /// comments service reports a commented model and null otherwise.
    /// </summary>
    private class SessionFileData
    {
        public System.Guid modelId;
        public string experienceName;
    }
    #endregion
    #region Singleton
    /// <summary>
    /// Assigned in Awake, so the most recently awakened component becomes the instance other code
    /// reaches.
    /// </summary>
    public static MultiUserManager Instance { get; private set; }
    #endregion

    /// <summary>
    /// Parent that the loaded model's root node is attached to in MonitorCADFileLoad;
    /// FinaliseModelLoad sets its local rotation to the assembly axis rotation.
    /// </summary>
    [SerializeField] private Transform modelContainer;
    [SerializeField] private CADModelViewModel modelVM;
    [SerializeField] private CommentsManager commentsManager;

    [SerializeField, Tooltip("The View Model for the Meta-data panel.")] private MetaDataManager dataPanelManager;

    [SerializeField, Tooltip("The View Model for the controller overlay")] private ControllerOverlayViewModel overlayVM;

    /// <summary>
    /// Optional; FinaliseModelLoad only initialises it when it is assigned and transition mode is
    /// on.
    /// </summary>
    [SerializeField] private XR.RoomTransition.TransitionManager transitionManager;

    [SerializeField, Tooltip("Hide Show Manager")] private HideShowManager _hideShowManager = default;

    /// <summary>
    /// presenterClip plays when this user gains the presenter role and presenterChangedClip when
    /// they lose it, but neither plays on the first presenter notification.
    /// </summary>
    [Header("Sounds")][SerializeField] private AudioClip presenterClip;
    [SerializeField] private AudioClip presenterChangedClip;

    [Header("Pointer Pin")]
    [SerializeField] private GameObject pointerPin;
    [SerializeField] private Material pointerPinMaterial;

    /// <summary>
    /// Shown on the left controller's directional input and grip while hide/show is active, and
    /// replaced by the defaults when it is switched off.
    /// </summary>
    [Header("Controller Tooltip Messages")]
    [SerializeField] private ControllerTooltipMessage _hideShowTooltipMessage;
    [SerializeField] private ControllerTooltipMessage _showAllTooltipMessage;

    /// <summary>
    /// Initialised in Start and destroyed in OnDestroy, in both cases only when it has been
    /// assigned.
    /// </summary>
    [Header("Multi User Management Panel")]
    [SerializeField] private MultiUserManagementPanel _multiUserManagementPanel;

    /// <summary>
    /// The view models below are resolved in Awake from ApplicationManager and
    /// InteractionMenuManager; the 'as' casts leave a field null if the provided object is of
    /// another type.
    /// </summary>
    private SelectModelViewModel selectModelVM;
    private IProgressIndicator progressPanelVM;
    private ErrorPanelViewModel errorPanelVM;
    private AudioSource _audioSource;
    /// <summary>
    /// Cached in Start from GazeManager; HideComponent reads its hologram focus to decide what to
    /// hide.
    /// </summary>
    private GazeRayHandler _pointerRayHandler;
    private SaveSessionViewModel saveSessionVM;

    /// <summary>
    /// Maps instance names to mesh nodes of the current model; MonitorCADFileLoad fills it through
    /// AssemblyManager.GetAllComponents, and the remote hide/show callbacks in Awake look instances
    /// up here by name.
    /// </summary>
    private readonly Dictionary<string, MeshNodeViewModel> _instances = new Dictionary<string, MeshNodeViewModel>();

    /// <summary>
    /// The networked behaviour of the current experience, stored by LoadExperienceWhenReady and
    /// switched active or inactive as the presenter role changes.
    /// </summary>
    private NetworkedActionManager _networkedBehaviour;
    /// <summary>
    /// Name of the additive experience scene currently loaded, or empty when none;
    /// InitialiseExperience unloads it before loading the next experience.
    /// </summary>
    private string _loadedScene;

    /// <summary>
    /// True until MonitorStart has confirmed the connection and the first presenter notification;
    /// model loads, auto-load and menu display wait on it.
    /// </summary>
    private bool _isInitialising = true;
    /// <summary>
    /// While true, the next PresenterStateChanged call is processed even if the role is unchanged
    /// and no sound plays; MonitorStart polls it to know the server responded.
    /// </summary>
    private bool _firstPresenterChange = true;
    /// <summary>
    /// Cleared whenever an error makes saving pointless; ExitWhenDisconnected only runs the save
    /// prompt while this is true and no error panel is showing.
    /// </summary>
    private bool _canSaveSession = true;
    /// <summary>
    /// Makes the next SaveSession skip the server check and go straight to the save prompt;
    /// SaveSession resets it after use.
    /// </summary>
    private bool _forceSaveSession;
    private bool _isPresenter;
    /// <summary>
    /// True when this client started the load; it decides where the license check happens
    /// (RequestFileLoad for the originator, InitialiseExperience for others), ShowModel versus
    /// SetModel, and whether rotation is reset.
    /// </summary>
    private bool _isOriginatorOfLoad = false;
    /// <summary>
    /// Set at the start of LoadModel and cleared in MonitorCADFileLoad's finally block or in
    /// MonitorModelLoad's catch; presenter changes and LoadExperienceWhenReady wait on it.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// Set by ExitSession so that the disconnection it causes is not reported as a lost connection
    /// by ClientDisconnected.
    /// </summary>
    private bool _isExiting = false;
    private bool _isSessionSaved = false;
    /// <summary>
    /// Handshake flag: RequestFileLoad clears it and waits until the experience initialisation path
    /// sets it again.
    /// </summary>
    private bool _hasInitialisedExperience = false;
    /// <summary>
    /// Guards SetHideShow so gesture handlers are subscribed at most once and only removed when
    /// they were added.
    /// </summary>
    private bool _hasHideShowEvents = false;
    /// <summary>
    /// Selects the layout variant of the host menu and stops PresenterStateChanged from enabling
    /// hide/show in layout experiences.
    /// </summary>
    private bool _isLayoutExperience = false;

    private SwapMaterialManager _swapMaterialManager;

    public bool IsPresenter => _isPresenter;

    /// <summary>
    /// Changed only through TransmitClientPointer, which also notifies TransmittingPointerAction
    /// subscribers.
    /// </summary>
    public bool IsTransmittingPointer { get; private set; }

    public Action<bool> TransmittingPointerAction;

    public HideShowManager GetComponentManager => _hideShowManager;

    public bool IsLoading => _isLoading;

    /// <summary>
    /// Set by the first caller of MonitorInitialModelRefresh so later callers wait instead of
    /// starting a second refresh.
    /// </summary>
    private bool _performingInitialRefresh = false;
    /// <summary>
    /// Set when the initial refresh completes or fails, or directly in Start when paged model
    /// listing is used; loads wait on it before acquiring files.
    /// </summary>
    private bool _initialModelRefreshComplete = false;

    /// <summary>
    /// The exiting flag is raised before disconnecting so ClientDisconnected treats the drop as
    /// intended; the DissonanceClient object is destroyed if it still exists, and the rest of the
    /// teardown runs in ExitWhenDisconnected.
    /// </summary>
    public void ExitSession()
    {
        _isExiting = true;
        if (DissonanceClient.Instance != null && DissonanceClient.Instance.gameObject != null)
        {
            Destroy(DissonanceClient.Instance.gameObject);
        }
        BaseNetworkClientMain.Instance.Disconnect();
        StartCoroutine(ExitWhenDisconnected());
    }

    /// <summary>
    /// Reports a lost connection only when the user is not leaving and no connection attempt is in
    /// progress, and then blocks the save prompt on exit since the server can no longer be reached.
    /// </summary>
    public void ClientDisconnected()
    {
        if (_isExiting == false && BaseNetworkClientMain.Instance.IsConnecting != true)
        {
            errorPanelVM.ShowError("Server Error", "Communication with the server has been lost.\nLeaving session.");
            _canSaveSession = false;
        }
    }

    /// <summary>
    /// Load a model
    /// </summary>
    /// <param name="id"> The ID of the model to load</param>
    /// <param name="additiveExperiences"> Load the experiences defined in the model, but layer those they can be loaded into the current experience</param>
    public IEnumerator LoadModel(System.Guid id, bool additiveExperiences)
    {
        // An in-flight load is cancelled and this waits until the load manager reports completion,
        // so clearing below does not race the previous download.
        if (BaseLoadManager.Instance.CanCancel)
        {
            BaseLoadManager.Instance.CancelLoad();
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("LoadModel: cancelling loadManager...");
            }
            yield return new WaitUntil(() => BaseLoadManager.Instance.IsComplete);
        }

        _isLoading = true;
        if (PreferenceManager.Instance.IsVerboseDebug && AssemblyManager.Instance.Id != System.Guid.Empty)
        {
            Debug.Log("Clearing data for model: " + AssemblyManager.Instance.Name);
        }
        // The old root is detached from its parent before the managers clear the previous model's
        // data.
        GameObject rootNode = AssemblyManager.Instance.Root;
        if (rootNode != null)
        {
            rootNode.transform.SetParent(null);
        }

        // Resets the lower overlay state because hide/show is reset below and nothing is hidden in
        // the new model yet.
        overlayVM.SetLowerState(false);
        BaseLoadManager.Instance.Clear();
        AssemblyManager.Instance.Clear();
        AssemblyDictionary.Instance.Clear();
        _hideShowManager.Reset();
        _swapMaterialManager.ResetMaterialPanel(false);
        UndoManager.Instance.Clear();
        QRCodeManager.Instance?.SetQRCodeVisibilityState(false);
        // One frame passes after the clears and another after the forced garbage collection before
        // the load continues.
        yield return null;

        System.GC.Collect();
        yield return null;

        // Loads requested before MonitorStart finishes are held here so they run only after the
        // session is initialised.
        yield return new WaitWhile(() => _isInitialising);

        // This overload passes no experience id list, so FinaliseModelLoad loads no additive
        // experiences for it.
        yield return StartCoroutine(MonitorModelLoad(id, additiveExperiences, null));
    }

    /// <summary>
    /// Same as the boolean overload except that it resets the model's local rotation, leaves the
    /// overlay lower state alone, and forwards a list of experience ids for FinaliseModelLoad to
    /// load additively.
    /// </summary>
    public IEnumerator LoadModel(System.Guid id, List<System.Guid> additiveExperiences)
    {
        if (BaseLoadManager.Instance.CanCancel)
        {
            BaseLoadManager.Instance.CancelLoad();
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("LoadModel: cancelling loadManager...");
            }
            yield return new WaitUntil(() => BaseLoadManager.Instance.IsComplete);
        }

        _isLoading = true;
        if (PreferenceManager.Instance.IsVerboseDebug && AssemblyManager.Instance.Id != System.Guid.Empty)
        {
            Debug.Log("Clearing data for model: " + AssemblyManager.Instance.Name);
        }
        GameObject rootNode = AssemblyManager.Instance.Root;
        if (rootNode != null)
        {
            rootNode.transform.SetParent(null);
        }

        BaseLoadManager.Instance.Clear();
        AssemblyManager.Instance.Clear();
        AssemblyDictionary.Instance.Clear();
        _hideShowManager.Reset();
        _swapMaterialManager.ResetMaterialPanel(false);
        UndoManager.Instance.Clear();
        QRCodeManager.Instance?.SetQRCodeVisibilityState(false);
        yield return null;

        System.GC.Collect();
        yield return null;

        modelVM.transform.localRotation = Quaternion.identity;

        yield return new WaitWhile(() => _isInitialising);

        yield return StartCoroutine(MonitorModelLoad(id, false, additiveExperiences));
    }

    /// <summary>
    /// Waits for the shared initial refresh when paged listing is off, acquires the CAD file, then
    /// starts MonitorCADFileLoad without waiting for it, so this coroutine ends before the download
    /// does and _isLoading stays set until that coroutine finishes.
    /// </summary>
    private IEnumerator MonitorModelLoad(System.Guid id, bool useAdditiveExperiences, List<System.Guid> additiveExperiences)
    {
        // always wait for the initial model refresh (if there is one)
        if (!PreferenceManager.Instance.UsePagedModelListing)
        {
            yield return MonitorInitialModelRefresh();
        }

        // now acquire the cad file
        AcquireCADFileResult acquisitionResult = null;
        // GetCADFileAsyncCoroutine invokes the callback before it ends, so acquisitionResult is
        // assigned once this yield returns.
        yield return GetCADFileAsyncCoroutine(id, (result) => { acquisitionResult = result; }, false);

        CADFile file = acquisitionResult.CADFile;
        if (file != null)
        {
            try
            {
                // The catch handles exceptions raised while starting the load coroutine; it ends
                // the progress display, reports the error, reopens model selection for the active
                // host and clears _isLoading.
                StartCoroutine(MonitorCADFileLoad(file, useAdditiveExperiences, additiveExperiences));
            }
            catch (Exception ex)
            {
                progressPanelVM.SetProgress(1f);
                errorPanelVM.ShowError(file.Name, "Failed to download file:\n" + ex.Message);
                if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
                {
                    selectModelVM.Show();
                }
                _isLoading = false;
            }
            finally
            {
                // Runs whether or not starting the load succeeded, so the acquired file becomes
                // the current base file either way.
                ApplicationManager.Instance.SetCurrentBaseCADFile(file);
            }
        }
        else
        {
            // A server-reported error message is preferred; an empty one means the id was simply
            // not found in the listing.
            if (!string.IsNullOrEmpty(acquisitionResult.Error))
            {
                errorPanelVM.ShowError("Failed to acquire File", acquisitionResult.Error);
            }
            else
            {
                errorPanelVM.ShowError("Unrecognised File ID", "The requested CAD model could not be found!");
            }
        }

        yield return null;
    }

    /// <summary>
    /// Makes the initial model refresh happen once and lets any number of callers wait on it. The
    /// first caller subscribes to the refresh manager's completion and error events and starts
    /// RefreshModels; later callers only poll the completion flag. Only the caller that subscribed
    /// removes the handlers afterwards. When Start has marked the refresh complete for paged
    /// listing, no refresh is started and the loop exits at once.
    /// </summary>
    private IEnumerator MonitorInitialModelRefresh()
    {
        if (_performingInitialRefresh && _initialModelRefreshComplete)
        {
            yield break;
        }

        bool initialRefreshRequired = false;
        if (!_initialModelRefreshComplete && _performingInitialRefresh == false)
        {
            initialRefreshRequired = true;
            _performingInitialRefresh = true;
            BaseSelectableRefreshManager.Instance.OnRefreshCompleteAction += OnInitialRefreshComplete;
            BaseSelectableRefreshManager.Instance.OnRefreshErrorAction += OnInitialRefreshFailed;
            BaseSelectableRefreshManager.Instance.RefreshModels(false);
        }

        while (!_initialModelRefreshComplete)
        {
            yield return null;
        }

        // initialRefreshRequired is local, so only the coroutine that added the handlers removes
        // them.
        if (initialRefreshRequired)
        {
            BaseSelectableRefreshManager.Instance.OnRefreshCompleteAction -= OnInitialRefreshComplete;
            BaseSelectableRefreshManager.Instance.OnRefreshErrorAction -= OnInitialRefreshFailed;
        }
    }

    private void OnInitialRefreshComplete()
    {
        _initialModelRefreshComplete = true;
    }

    /// <summary>
    /// A failed refresh also marks completion so waiting loads continue instead of hanging; the
    /// error details are not used here.
    /// </summary>
    private void OnInitialRefreshFailed(string errorTitle, string errorMessage, bool onErrorAction)
    {
        _initialModelRefreshComplete = true;
    }


    /// <summary>
    /// The fixed-origin setting is applied immediately, before the coroutine starts waiting, and is
    /// turned on only for Layout experiences.
    /// </summary>
    public void LoadExperience(NetworkedActionManager expBehaviour, EMainExperienceType expType, System.Guid expId, bool useLayoutHeightOffset = false)
    {
        ApplicationManager.Instance.SetFixedModelOrigin(expType == EMainExperienceType.Layout);
        StartCoroutine(LoadExperienceWhenReady(expBehaviour, expType, expId, useLayoutHeightOffset));
    }

    /// <summary>
    /// Makes the next exit go straight to the save prompt without asking the server whether the
    /// session already exists.
    /// </summary>
    public void ForceSaveSession()
    {
        _forceSaveSession = true;
    }

    public void TransmitClientPointer(bool value)
    {
        IsTransmittingPointer = value;
        TransmittingPointerAction?.Invoke(value);
    }

    public GameObject GetPointerPin()
    {
        return pointerPin;
    }

    public Material GetPointerPinMaterial()
    {
        return pointerPinMaterial;
    }

    /// <summary>
    /// Set whether there is a hide show instance available
    /// </summary>
    public void SetHideShow(bool isAvailable)
    {
        if (isAvailable)
        {
            if (!_hasHideShowEvents)
            {
                _hasHideShowEvents = true;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed += HideComponent;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed += ApplicationManager.Instance.ComponentShow;
                GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed += ApplicationManager.Instance.ComponentShowAll;
                // Non-presenters ignore the request; after showing one component, the lower
                // overlay state is cleared once there is nothing left to show.
                ApplicationManager.Instance.OnShowComponent = () =>
                {
                    if (!IsPresenter)
                    {
                        return;
                    }
                    _hideShowManager.Show(true);
                    if (!_hideShowManager.CanShow)
                    {
                        overlayVM.SetLowerState(false);
                    }
                };

                ApplicationManager.Instance.OnShowAllComponents = () =>
                {
                    if (!IsPresenter)
                    {
                        return;
                    }
                    bool somethingToShow = _hideShowManager.ShowAll(true);

                    // If there isn't anything to show, override the state
                    overlayVM.SetLowerState(!somethingToShow);
                };

                // Show the overlay and initialise states
                overlayVM.SetUpperState(false);
                overlayVM.SetLowerState(false);
                overlayVM.gameObject.SetActive(true);
                // forceSwap makes the overlay switch to the hide/show data set right away.
                SetHideOverlayDisplay(true, true);
            }
        }
        else if (_hasHideShowEvents)
        {
            _hasHideShowEvents = false;
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed -= HideComponent;
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed -= ApplicationManager.Instance.ComponentShow;
            GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed -= ApplicationManager.Instance.ComponentShowAll;
            ApplicationManager.Instance.OnShowComponent = null;
            ApplicationManager.Instance.OnShowAllComponents = null;
            overlayVM.gameObject.SetActive(false);
            SetHideOverlayDisplay(false);
        }
    }

    /// <summary>
    /// Set if the current state is for hide show or not
    /// </summary>
    public void SetHideOverlayDisplay(bool state, bool forceSwap = false)
    {
        // Always set the state even if the spinner is not set as we want it to display instantly when it is able to be activated
        ControllerOverlayManager.OtherController.SetOverlayDataSet("HideShow", state, forceSwap);

        if (state == true)
        {
            // Set the controller tooltip messages for hide show
            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _hideShowTooltipMessage);
            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip, _showAllTooltipMessage);
        }
        else
        {
            // Reset controller tooltip message back to default
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip);
        }
    }

    /// <summary>
    /// Saves without prompting. When a production layout manager exists and comments are set to
    /// save the layout, the layout is first saved as a new experience and the session save starts
    /// from its callback, so this coroutine does not wait for it. Saving is then disabled so the
    /// exit path does not prompt again.
    /// </summary>
    public IEnumerator AutoSaveCurrentSession()
    {
        if (ProductionLayoutManager.Instance)
        {
            if (PreferenceManager.Instance.CommentsSaveLayout)
            {
                ProductionLayoutManager.Instance.SaveAsNewExperience(false, () =>
                {
                    StartCoroutine(AutoSaveSession());
                }, false, true);
            }
            else
            {
                yield return AutoSaveSession();
            }
        }
        else
        {
            yield return AutoSaveSession();
        }
        _canSaveSession = false;
    }

    /// <summary>
    /// Lets callers decide whether leaving after this error still offers to save; a null close
    /// action is passed straight to the panel.
    /// </summary>
    public void ShowErrorPanelMessage(string errorTitle, string errorMessage, bool canSaveSession, Action onCloseAction = null)
    {
        _canSaveSession = canSaveSession;
        errorPanelVM.SetCloseAction(onCloseAction);
        errorPanelVM.ShowError(errorTitle, errorMessage);
    }

    /// <summary>
    /// Prompts to save only when saving is still allowed and no error panel is visible, then clears
    /// the current file, load manager, assembly and QR codes. It waits up to five seconds for the
    /// network client to shut down, fades to black, resets menus and comments, and returns to the
    /// Startup scene.
    /// </summary>
    private IEnumerator ExitWhenDisconnected()
    {
        if (_canSaveSession && errorPanelVM.gameObject.activeInHierarchy == false)
        {
            yield return SaveSession();
        }
        else
        {
            yield return null;
        }

        progressPanelVM.ShowProgress("Closing session...");

        ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        BaseLoadManager.Instance.Clear();
        AssemblyManager.Instance.Clear();
        QRCodeManager.Instance?.SetQRCodeVisibilityState(false);

        if (!BaseNetworkClientMain.Instance.HasShutdown && !BaseNetworkClientMain.Instance.IsError)
        {
            float timeout = 5f;
            // t grows by each frame's delta time, so at 60 frames per second the loop runs about
            // 300 frames before giving up.
            for(float t = 0f; t < timeout && !BaseNetworkClientMain.Instance.HasShutdown; t += Time.deltaTime)
            {
                yield return null;
            }
        }

        CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f);
        yield return new WaitForSeconds(0.2f);
        
        // Clear menu specifics
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.NoInteraction);
        XR.Animation.BaseAnimationManager.Instance.ClearAnimationPanels();

        // Reset ribbon menu
        MenuRowMeasure.Instance.ResetRow(false, true);

        Destroy(commentsManager.gameObject);

        // Reset for a new start
        ApplicationManager.Instance.ShowMultiUserLobby = true;
        ApplicationManager.Instance.SetCurrentBaseCADFile(null);

        // Loading Startup in Single mode replaces every loaded scene including this component's,
        // and the monitor is started through CoroutineManager rather than this component's
        // StartCoroutine.
        CoroutineManager.Start(MonitorStartupSceneLoad());
    }

    /// <summary>
    /// Unless forced, asks the server on a thread-pool task whether a session with this name is
    /// already saved, polling for completion each frame. If it is not saved, the save dialog is
    /// shown, and on a positive answer the save runs on a BackgroundWorker while the coroutine
    /// polls IsBusy. The worker's handler is the SaveSession overload taking sender and event
    /// arguments.
    /// </summary>
    private IEnumerator SaveSession()
    {
        _isSessionSaved = false;

        if (!_forceSaveSession)
        {
            // Check if the session has been saved
            progressPanelVM.ShowProgress("Checking session...");
            Task<bool> isSavedTask = Task.Run(() => IsSessionSavedAsync());
            yield return new WaitUntil(() => isSavedTask.IsCompleted);
            progressPanelVM.SetProgress(1f);

            _isSessionSaved = isSavedTask.Result;
        }
        else
        {
            _forceSaveSession = false;
        }

        if (!_isSessionSaved)
        {
            saveSessionVM.Show();

            yield return new WaitUntil(() => saveSessionVM.HasAnswer);

            if (saveSessionVM.IsSaved)
            {
                // Attempt to save the session
                progressPanelVM.ShowProgress("Saving session...");
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += SaveSession;
                worker.RunWorkerAsync();
                yield return new WaitWhile(() => worker.IsBusy);
                worker.DoWork -= SaveSession;
                progressPanelVM.SetProgress(1f);
            }
        }
    }

    /// <summary>
    /// Returns true on the first saved session whose name equals the current session name; an empty
    /// or null list, or an error (which is logged), gives false.
    /// </summary>
    private async Task<bool> IsSessionSavedAsync()
    {
        CancellationTokenSource tokenSource = new CancellationTokenSource();
        var getSessionsTask = WebClientManager.Instance.GetSavedSessionsAsync(true, tokenSource.Token);
        var result = await getSessionsTask;
        SessionData[] availableSessions = result.Item1;
        string errorMessage = result.Item2;

        if (availableSessions != null && availableSessions.Length > 0)
        {
            foreach(SessionData session in availableSessions)
            {
                if (session.name == MultiUserGlobalData.SessionName)
                {
                    return true;
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            Debug.Log($"Error checking if session is saved ({MultiUserGlobalData.SessionName}): {errorMessage}");
        }
        return false;
    }

    /// <summary>
    /// Runs on the worker thread and blocks on the web call's result; it saves the session name
    /// with the current base file's id and the current experience's name, or null when there is no
    /// experience, and logs a non-empty error as a warning.
    /// </summary>
    private void SaveSession(object sender, DoWorkEventArgs e)
    {
        var saveTask = Task.Run(() => WebClientManager.Instance.SaveSessionAsync(MultiUserGlobalData.SessionName, ApplicationManager.Instance.CurrentBaseCADFile.Id, 
            ExperienceData.Experience != null ? ExperienceData.Experience.Name : null));
        string error = saveTask.Result;
        if (!string.IsNullOrEmpty(error))
        {
            Debug.LogWarning("Failed to save session: " + error);
        }
    }

    private void SelectModelViewClosed()
    {
        ApplicationManager.Instance.ShowMenu();
    }

    /// <summary>
    /// Registered through SetActions in Awake: the presenter gets the model selection view, anyone
    /// else leaves the session.
    /// </summary>
    private void ShowModelSelection()
    {
        dataPanelManager.Close();
        if (_isPresenter)
        {
            selectModelVM.Show();
        }
        else
        {
            ExitSession();
        }
    }

    /// <summary>
    /// Handles role changes from the network client. Repeated notifications for the same role are
    /// ignored, except the first, which is always processed and plays no sound. Becoming presenter
    /// enables hide/show outside layouts, clears pointer pins, enables undo, and either auto-loads
    /// a model when none is loaded or shows the host menu. Losing the role disables these. Example:
    /// a first call with false plays nothing and defers the client menu to ShowMenuWhenReady.
    /// </summary>
    private void PresenterStateChanged(bool isPresenter)
    {
        if (!_firstPresenterChange && _isPresenter == isPresenter)
        {
            return;
        }

        _isPresenter = isPresenter;
        if (isPresenter)
        {
            if (!_firstPresenterChange)
            {
                _audioSource.clip = presenterClip;
                _audioSource.Play();
            }

            // Enable hide show if this is not a layout experience, otherwise it will init when it finds the layout
            SetHideShow(!_isLayoutExperience);

            if(PointerPlacementBehaviour.Instance != null)
            {
                PointerPlacementBehaviour.Instance.ClearPointerPins();
            }

            ApplicationManager.Instance.SetCommentsPartSelectMode(false);

            UndoManager.Instance.SetState(true);

            // An empty assembly id means no model is loaded, so the new presenter picks one from
            // global data or comments.
            if (AssemblyManager.Instance.Id == System.Guid.Empty && !_isLoading)
            {
                // when enabled and not loading a model, automatically load the model that is required by the comments or show menu where needed                
                StartCoroutine(AutoLoadOrSelect());
            }
            else
            {
                if (!_isLoading)
                {
                    ApplicationManager.Instance.ShowMenu();
                    if (PreferenceManager.Instance.IsVerboseDebug)
                    {
                        Debug.Log("Menu: Showing Active Menu");
                    }
                    ShowMultiUserHostMenu();
                }
                if (_networkedBehaviour != null)
                {
                    _networkedBehaviour.SetActiveState(true);
                }
            }
            overlayVM.Enable();
        }
        else
        {
            if (!_firstPresenterChange)
            {
                _audioSource.clip = presenterChangedClip;
                _audioSource.Play();
            }

            SetHideShow(false);

            ApplicationManager.Instance.SetCommentsPartSelectMode(false);
            if (_networkedBehaviour != null)
            {
                _networkedBehaviour.SetActiveState(false);
            }
            UndoManager.Instance.SetState(false);

            if (!_firstPresenterChange)
            {
                if (!_isLoading)
                {
                    ApplicationManager.Instance.ShowMenu();
                    if (PreferenceManager.Instance.IsVerboseDebug)
                    {
                        Debug.Log("Menu: Showing inactive Menu");
                    }
                    ShowMultiUserClientMenu();
                }
            }
            else
            {
                // on the first invocation, show the menu once initialisation has finished
                StartCoroutine(ShowMenuWhenReady());
            }
            overlayVM.Disable();
        }
        // Cleared last, which is also the signal MonitorStart waits for.
        _firstPresenterChange = false;
    }

    /// <summary>
    /// Subscribed to the select view's ModelSelected event. When comments exist, the select view is
    /// hidden and a yes/no dialog asks first, because a new model loses comment references;
    /// rejecting reopens the select view.
    /// </summary>
    private void LoadModel(CADFile file, Experience experience, bool enableGrab = true, Action<Transform> onCompleteAction = null)
    {
        // if there are no comments, simply do the load
        if (BaseCommentsManager.Instance.HasComments == false)
        {
            LoadNewModel(file, experience);    
        }
        else
        {
            selectModelVM.gameObject.SetActive(false);
            InteractionMenuManager.Instance.QuestionDlg.Show("Replacing the model will lose all comment references\n\nAre you sure?", EDialogButtons.YesNo,
            () => // accept
            {
                LoadNewModel(file, experience);
            },
            () => // reject
            {
                selectModelVM.Show();
            });
            return;
        }
    }

    /// <summary>
    /// Marks this client as originator, so RequestFileLoad performs the license check; the empty
    /// model id is replaced there by the file's id.
    /// </summary>
    private void LoadNewModel(CADFile file, Experience experience)
    {
        ApplicationManager.Instance.SetCurrentBaseCADFile(file);
        _isOriginatorOfLoad = true;
        StartCoroutine(RequestFileLoad(file, experience, System.Guid.Empty));
    }

    /// <summary>
    /// Returns null when the comments service reports an empty model id, which AutoLoadOrSelect
    /// treats as nothing to load.
    /// </summary>
    private async Task<SessionFileData> ObtainCommentedModelAsync()
    {
        CommentedModelResult result = await commentsManager.GetCommentedModelAsync();

        if (result.modelId != System.Guid.Empty)
        {
            return new SessionFileData() { modelId = result.modelId, experienceName = result.experienceName };
        }
        return default;
    }

    private IEnumerator ShowMenuWhenReady()
    {
        yield return new WaitWhile(() => _isInitialising);
        if (_isPresenter)
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("Menu: Showing active Menu (ready)");
            }
            ShowMultiUserHostMenu();
        }
        else
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("Menu: Showing inactive Menu (ready)");
            }
            ShowMultiUserClientMenu();
        }
    }

    /// <summary>
    /// Stores the experience's networked behaviour, then for any experience other than None waits
    /// in turn for the initial model refresh, any running model load and the local user behaviour.
    /// It initialises the experience only if the load manager finished without error. Otherwise it
    /// clears the experience data, marks everything loaded and sets _hasInitialisedExperience so a
    /// waiting RequestFileLoad can continue.
    /// </summary>
    private IEnumerator LoadExperienceWhenReady(NetworkedActionManager expBehaviour, EMainExperienceType expType, System.Guid expId, bool useLayoutHeightOffset = false)
    {
        _networkedBehaviour = expBehaviour;

        if (expType != EMainExperienceType.None)
        {
            if (_initialModelRefreshComplete == false)
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: Waiting for model files...");
                }
                yield return new WaitUntil(() => _initialModelRefreshComplete);
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: ...model files set");
                }
            }
            else
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: _initialModelRefreshComplete is true");
                }
            }
            if (_isLoading == true)
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: Waiting for model to load...");
                }
                yield return new WaitWhile(() => _isLoading == true);
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: ...model loaded");
                }
            }
            else
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: model has loaded");
                }
            }
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour == null)
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: Waiting for LocalUserBehaviour...");
                }
                yield return new WaitWhile(() => BaseNetworkClientMain.Instance.LocalUserBehaviour == null);
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: ...LocalUserBehaviour set");
                }
            }
            else
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("LoadExp: LocalUserBehaviour is available");
                }
            }
        }
        else
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("LoadExp: expType is None");
            }
        }

        if (BaseLoadManager.Instance.IsComplete && !BaseLoadManager.Instance.IsError)
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.LogFormat("LoadExp: Calling InitialiseExperience({0},{1})", expType, expId);
            }
            yield return StartCoroutine(InitialiseExperience(expType, expId, useLayoutHeightOffset));
        }
        else
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.LogFormat("LoadExp: Load cancelled");
            }
            ExperienceData.ModelId = System.Guid.Empty;
            ExperienceData.Experience = null;
            ApplicationManager.Instance.SetEverythingLoaded(true);
            _hasInitialisedExperience = true;
        }
    }

    /// <summary>
    /// Picks the model and experience from global session data, falling back to the commented model
    /// when no model id is set. After initialisation it acquires the file from the server, resolves
    /// the experience by name, and either requests a load with the matching menu or opens model
    /// selection when no model id was found.
    /// </summary>
    private IEnumerator AutoLoadOrSelect()
    {
        System.Guid modelId = MultiUserGlobalData.ModelId;
        string experienceName = MultiUserGlobalData.Experience;

        if (modelId == System.Guid.Empty)
        {
            Task<SessionFileData> loadForCommentsTask = ObtainCommentedModelAsync();
            yield return new WaitUntil(() => loadForCommentsTask.IsCompleted);
            if (loadForCommentsTask.Result != null)
            {
                modelId = loadForCommentsTask.Result.modelId;
                experienceName = loadForCommentsTask.Result.experienceName;
            }
        }

        yield return new WaitWhile(() => _isInitialising);

        AcquireCADFileResult acquisitionResult = null;
        yield return GetCADFileAsyncCoroutine(modelId, (result) => { acquisitionResult = result; }, true);

        // With no file found, exp stays null and the load below goes ahead by model id alone.
        CADFile file = acquisitionResult.CADFile;

        Experience exp = null;
        if (file != null)
        {
            exp = file.GetExperienceByName(experienceName);
        }

        // if there is any information from above or the comments load it
        if (modelId != System.Guid.Empty)
        {
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                ShowMultiUserHostMenu();
            }
            else
            {
                ShowMultiUserClientMenu();
            }
            yield return StartCoroutine(RequestFileLoad(modelId, exp));
        }
        else // otherwise just present the model select view
        {
            ShowModelSelection();
        }
    }

    /// <summary>
    /// With an experience, re-acquires the file after the initial refresh so the experience's type
    /// can be read; if that fails, or there is no experience, it requests a load with only the
    /// model id, which resolves to a Visualization load with an empty additive list.
    /// </summary>
    private IEnumerator RequestFileLoad(System.Guid modelId, Experience experience)
    {
        _isOriginatorOfLoad = true;
        if (experience != null)
        {
            yield return new WaitUntil(() => _initialModelRefreshComplete);

            AcquireCADFileResult acquisitionResult = null;
            yield return GetCADFileAsyncCoroutine(modelId, (result) => { acquisitionResult = result; }, false);


            CADFile file = acquisitionResult.CADFile;
            if (file != null)
            {
                yield return StartCoroutine(RequestFileLoad(file, experience, modelId));
                yield break;
            }
            Debug.LogWarning("Failed to find model...");
        }
        yield return StartCoroutine(RequestFileLoad(null, null, modelId));
    }

    /// <summary>
    /// Works out the experience type and additive experiences, checks the license when this client
    /// started the load, then makes two server requests. With an explicit experience, Snapshots and
    /// Layout map to their main types and anything else stays Visualization. Without one, every
    /// Animation and PMI experience becomes additive. Example: experiences Animation A, PMI B and
    /// Layout C with no experience chosen give Visualization with additive ids A and B.
    /// </summary>
    private IEnumerator RequestFileLoad(CADFile file, Experience experience, System.Guid modelId)
    {
        EMainExperienceType expType = EMainExperienceType.Visualization;
        Experience exp = null;

        List<string> additiveExps = new List<string>();
        if ((file != null) && (file.Experiences != null))
        {
            if (experience != null)
            {
                exp = experience;
                switch (exp.ExperienceType)
                {
                    case EExperienceType.Snapshots:
                        expType = EMainExperienceType.Snapshots;
                        break;

                    case EExperienceType.Layout:
                        expType = EMainExperienceType.Layout;
                        break;

                    default:
                        Debug.LogWarning(string.Format("Unrecognised experience: {0}", exp.ExperienceType));
                        break;
                }
            }
            else if ((experience == null) && ((file.Experiences != null) && (file.Experiences.Length > 0)))
            {
                foreach (Experience e in file.Experiences)
                {
                    switch (e.ExperienceType)
                    {
                        case EExperienceType.Animation:
                        case EExperienceType.PMI:
                            additiveExps.Add(e.Id.ToString());
                            break;
                    }
                }
                // An empty additive list becomes null so the server request carries no array.
                if (additiveExps.Count == 0)
                {
                    additiveExps = null;
                }
            }
        }

        if (_isOriginatorOfLoad)
        {
            if (expType == EMainExperienceType.Snapshots ||
                expType == EMainExperienceType.Layout ||
                expType == EMainExperienceType.Visualization)
            {
                EFeatureType productLicenseType;
                switch(expType)
                {
                    case EMainExperienceType.Snapshots:
                        productLicenseType = EFeatureType.ProductBuild;
                        break;
                    case EMainExperienceType.Layout:
                        productLicenseType = EFeatureType.ProductionLayout;
                        break;
                    case EMainExperienceType.Visualization:
                        productLicenseType = EFeatureType.Visualization;
                        break;
                    default:
                        productLicenseType = EFeatureType.Unsupported;
                        break;
                }

                // Check license
                InteractionMenuManager.Instance.ProgressIndicatorInterface.ShowProgress("Checking for License...", null, false);
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(0f, false);
                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(productLicenseType));
                
                // On a failed check the error panel's close action re-enables the select menu and
                // then restores ExitSession as the close action for later errors; no request is
                // sent.
                if(BaseLicensingManager.Instance.IsValid == false)
                {
                    errorPanelVM.SetCloseAction(delegate
                    {
                        selectModelVM.EnableMenu();
                        errorPanelVM.SetCloseAction(ExitSession);
                    });

                    errorPanelVM.ShowError("Experience License Check", BaseLicensingManager.Instance.Error);
                    BaseLicensingManager.Instance.ClearError();
                    InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1f);
                    yield break;
                }
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1f);
            }
        }

        if (file != null)
        {
            modelId = file.Id;
        }

        _hasInitialisedExperience = false;
        // The first request carries empty values and None; the wait below only ends once
        // LoadExperience has been run and its initialisation path has set the flag.
        BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadServerRpc(string.Empty, XRServer.ExperienceType.None, string.Empty, false, null);
        yield return new WaitUntil(() => _hasInitialisedExperience == true);

        if (exp != null)
        {
            ExperienceData.ModelId = modelId;
            ExperienceData.Experience = new XR.External.Experience(exp);
            // Height offset is only honoured when an experience is loaded, using the select view's
            // setting.
            ExperienceData.HonourHeightOffset = selectModelVM.UseLayoutHeightOffset;
        }
        else
        {
            ExperienceData.ModelId = System.Guid.Empty;
            ExperienceData.Experience = null;
            ExperienceData.HonourHeightOffset = false;
        }

        // Sends the model id, the server-side experience type, the experience id or an empty GUID,
        // the height-offset flag and the additive ids as a network array or null.
        BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadServerRpc(modelId.ToString(),
                                                                        expType.ToXRServerType(),
                                                                        (ExperienceData.Experience == null ? System.Guid.Empty : ExperienceData.Experience.Id).ToString(),
                                                                        ExperienceData.HonourHeightOffset,
                                                                        (additiveExps == null ? null : NGOArrayExtensions.ToNGOArray(additiveExps.ToArray())));
    }


    #region "Interfaces"

    /// <summary>
    /// Fades in from black over two seconds, then, if still connecting, shows connection progress
    /// for up to 60 seconds. It fails with an error if the client is still connecting or has an
    /// error, then waits up to ten seconds for the first presenter notification. Only when both
    /// succeed is _isInitialising cleared, which releases every coroutine waiting on it.
    /// </summary>
    IEnumerator MonitorStart()
    {
        Color transparentBlack = new Color(0, 0, 0, 0);
        CameraFadeManager.Instance.FadeToColorOverTime(transparentBlack, 2f, null);

        if(BaseNetworkClientMain.Instance.IsConnecting == true)
        {
            progressPanelVM.ShowProgress("Connecting to server...");

            const float timeout = 60f;
            float startTime = Time.time;
            float progress = 0f;
            try
            {
                while (BaseNetworkClientMain.Instance.IsConnecting == true && progress < timeout)
                {
                    progress = Time.time - startTime;
                    if (progress > timeout)
                    {
                        progress = timeout;
                    }
                    // The panel is only updated while it shows no message or the connecting
                    // message, so other progress messages are not overwritten; at 15 seconds the
                    // bar shows 15 / 60 = 0.25.
                    if (progressPanelVM.Message == string.Empty)
                    {
                        progressPanelVM.ShowProgress("Connecting to server...");
                        progressPanelVM.SetProgress(progress / timeout);
                    }
                    else if (progressPanelVM.Message == "Connecting to server...")
                    {
                        progressPanelVM.SetProgress(progress / timeout);
                    }
                    // wait a few frames for network errors to occur
                    yield return null;
                }
            }
            finally
            {
                progressPanelVM.SetProgress(1f);
            }
        }

        if (BaseNetworkClientMain.Instance.IsConnecting == true || BaseNetworkClientMain.Instance.IsError == true)
        {
            errorPanelVM.ShowError("Connecting to server", "A connection to the server could not be made.\n[" +
                                                            BaseNetworkClientMain.Instance.Error +
                                                            "]\nPlease check that all required network settings are in place and try again.");
            _canSaveSession = false;
            yield break;
        }

        if (_firstPresenterChange)
        {
            const float maxWaitTime = 10f;
            float endTime = Time.time + maxWaitTime;
            yield return new WaitWhile(() => (_firstPresenterChange == true) && Time.time < endTime);
        }

        if (_firstPresenterChange) // still only initialised if the experienceLoadBehaviour was not found
        {
            errorPanelVM.ShowError("Communication problem", "A problem was detected while communicating with the server.\n[" +
                                                            BaseNetworkClientMain.Instance.Error +
                                                            "]\nPlease check that all required network settings and software version requirements are met.");
            _canSaveSession = false;
            yield break;
        }

        _isInitialising = false;
    }

    #endregion

    /// <summary>
    /// Sets up the experience the server asked for. Non-originators check the license for Snapshots
    /// and Layout, with Layout also accepted under a design review license; failure shows an error
    /// that exits on close. It then unloads the previous experience scene, resolves the experience
    /// by id in the current base file, loads the matching additive scene, and applies host or
    /// client model, menu and networked-behaviour state. It sets _hasInitialisedExperience last,
    /// ending RequestFileLoad's wait.
    /// </summary>
    private IEnumerator InitialiseExperience(EMainExperienceType expType, System.Guid expId, bool useLayoutHeightOffset = false)
    {
        BaseCommentsManager.Instance?.CommentsViewModel?.StopViewingComment();
        _isLayoutExperience = false;

        if (!_isOriginatorOfLoad)
        {
            if (expType == EMainExperienceType.Snapshots || expType == EMainExperienceType.Layout)
            {
                EFeatureType productLicenseType;
                switch (expType)
                {
                    case EMainExperienceType.Snapshots:
                        productLicenseType = EFeatureType.ProductBuild;
                        break;
                    case EMainExperienceType.Layout:
                        productLicenseType = EFeatureType.ProductionLayout;
                        break;
                    case EMainExperienceType.Visualization:
                        productLicenseType = EFeatureType.Visualization;
                        break;
                    default:
                        productLicenseType = EFeatureType.Unsupported;
                        break;
                }

                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(productLicenseType));

                // a layout may also be viewed with a design review license
                if (BaseLicensingManager.Instance.IsValid == false && expType == EMainExperienceType.Layout)
                {
                    yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(EFeatureType.DesignReview));
                }

                if (BaseLicensingManager.Instance.IsValid == false)
                {
                    errorPanelVM.SetCloseAction(ExitSession);
                    errorPanelVM.ShowError("Experience License Check", BaseLicensingManager.Instance.Error);
                    BaseLicensingManager.Instance.ClearError();
                    // The handshake flag is still set on failure so a waiting RequestFileLoad is
                    // released.
                    _hasInitialisedExperience = true;
                    _canSaveSession = false;
                    yield break;
                }
            }
        }

        // Unload any previously loaded experience scene
        if (!string.IsNullOrEmpty(_loadedScene))
        {
            AsyncOperation unloader = SceneManager.UnloadSceneAsync(_loadedScene);
            yield return new WaitUntil(() => unloader.isDone);
            _loadedScene = string.Empty;
        }

        ExperienceData.ModelId = System.Guid.Empty;
        ExperienceData.Experience = null;

        // Experience data is only filled when both a type and an id are given; otherwise it stays
        // cleared.
        if (expType != EMainExperienceType.None && expId != System.Guid.Empty)
        {
            ExperienceData.ModelId = ApplicationManager.Instance.CurrentBaseCADFile.Id;
            ExperienceData.HonourHeightOffset = useLayoutHeightOffset;

            CADFile file = null;
            // The file is re-acquired from the server, and the callback assigns it before the
            // yield returns.
            yield return GetCADFileAsyncCoroutine(ExperienceData.ModelId, (result) => { file = result.CADFile; }, true);

            bool isFound = false;
            if (file.Experiences != null)
            {
                for (int i = 0; i < file.Experiences.Length; i++)
                {
                    if (file.Experiences[i].Id == expId)
                    {
                        ExperienceData.Experience = new XR.External.Experience(file.Experiences[i]);
                        isFound = true;
                        break;
                    }
                }
            }

            // When the id is not in the file, a placeholder experience with the requested id and
            // type and the file name "missingexp" is stored instead.
            if (!isFound)
            {
                Debug.LogWarning(string.Format("Experience not found {0}", expId));
                ExperienceData.Experience = new XR.External.Experience();
                ExperienceData.Experience.Id = expId;
                ExperienceData.Experience.Type = expType.ToString();
                ExperienceData.Experience.File = "missingexp";
            }
        }

        // Hide/show is enabled for the presenter outside layouts; for layouts
        // PresenterStateChanged also leaves it off.
        SetHideShow(BaseNetworkClientMain.Instance.IsPresenter && expType != EMainExperienceType.Layout);
        MinimapManager.Instance.SetMinimapAvailability(false);

        if (expType != EMainExperienceType.None)
        {
            bool isActiveHost = BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost;
            _isLayoutExperience = false;

            if (expType == EMainExperienceType.Snapshots)
            {
                _loadedScene = "ExperienceSnapshots";
                SceneManager.LoadScene("ExperienceSnapshots", LoadSceneMode.Additive);
            }
            else if (expType == EMainExperienceType.Layout)
            {
                _loadedScene = "ExperienceLayout";
                _isLayoutExperience = true;
                SceneManager.LoadScene("ExperienceLayout", LoadSceneMode.Additive);
            }
            else
            {
                // Visualization has no experience scene, so nothing is loaded and nothing will be
                // unloaded next time.
                _loadedScene = string.Empty;
            }

            if (isActiveHost)
            {
                // Only the host that originated the load calls ShowModel; other hosts and clients
                // call SetModel.
                if (_isOriginatorOfLoad)
                {
                    modelVM.ShowModel();
                }
                else
                {
                    modelVM.SetModel();
                }
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("Menu: Showing Active Menu (exp)");
                }
                ShowMultiUserHostMenu();
                _networkedBehaviour.SetActiveState(true);
            }
            else
            {
                modelVM.SetModel();
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("Menu: Showing inactive Menu (exp)");
                }
                ShowMultiUserClientMenu();
                _networkedBehaviour.SetActiveState(false);
            }
            // Cleared here so the next load triggered by another user performs its license check
            // in this method.
            _isOriginatorOfLoad = false;
        }

        // For Layout experiences neither the undo-all handler nor the everything-loaded state is
        // set here.
        if (expType != EMainExperienceType.Layout)
        {
            UndoManager.Instance.UndoAllAction = ResetToInitialState;
            ApplicationManager.Instance.SetEverythingLoaded(true);
        }

        if (expType != EMainExperienceType.None)
        {
            commentsManager.InitialiseComments();
        }

        _hasInitialisedExperience = true;
    }

    /// <summary>
    /// Acquires the CAD file for a model id.
    /// On completion of the request invokes the callback with an AcquireCADFileResult.
    /// </summary>
    /// <param name="modelId"> The model id which may have been invalid </param>
    /// <param name="resultCallback"> Called with the result of attempting to get the CAD file result </param>
    /// <param name="forceAcquireFromServer"> If true, forces a request to acquire the CAD data from the server </param>
    private IEnumerator GetCADFileAsyncCoroutine(System.Guid modelId, Action<AcquireCADFileResult> resultCallback, bool forceAcquireFromServer = false)
    {
        progressPanelVM.ShowProgress("Acquiring Model Info...");
        Task<AcquireCADFileResult> acqTask = Task.Run(() => ListingManager.Instance.GetModelByIDAsync(modelId, forceAcquireFromServer));
        yield return new WaitUntil(() => acqTask.IsCompleted);
        AcquireCADFileResult acquisitionResult = acqTask.Result;
        progressPanelVM.SetProgress(1f);

        resultCallback(acquisitionResult);
    }

    /// <summary>
    /// Monitors loading of a CAD file, once done it will finalise the model load
    /// </summary>
    /// <param name="file"> The CAD file to be loaded  </param>
    /// <param name="additiveExperienceIds"> The experiences to load, which are honoured as far as they possible additively (animations and pmi overlayed on existing animations/pmi)  </param>
    private IEnumerator MonitorCADFileLoad(CADFile file, bool additiveExperiences, List<System.Guid> additiveExperienceIds)
    {
        GestureManager.Instance.SetActive(false);
        progressPanelVM.ShowProgress("Downloading " + file.Name);
        try
        {
            Task<LoadManagerResult> loadTask = BaseLoadManager.Instance.ManageAsync(file);
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("MonitorCADFileLoad: waiting for loadManager...");
            }
            yield return new WaitUntil(() => loadTask.IsCompleted);

            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("MonitorCADFileLoad: ...model loaded.");
            }

            if (!loadTask.IsCompletedSuccessfully || loadTask.Result.IsError)
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("MonitorCADFileLoad: Error - " + loadTask.Result.Error);
                }

                errorPanelVM.ShowError("Model Load", loadTask.Result.Error);
                errorPanelVM.SetCloseAction(ExitSession);
            }
            else
            {
                if (PreferenceManager.Instance.IsVerboseDebug)
                {
                    Debug.Log("MonitorCADFileLoad: Initialising model - isOriginatorOfLoad=" + _isOriginatorOfLoad);
                }
                // Only a base model file, one without its own base model, is reported back to the
                // select view as loaded.
                if (file.BaseModelCADFile == null)
                {
                    selectModelVM.SelectedModelLoaded(file);
                }

                // _instances is filled here so the remote hide/show callbacks and the hide/show
                // manager can find components by instance name.
                Transform root = AssemblyManager.Instance.GetChildren;
                AssemblyManager.Instance.GetAllComponents(_instances);

                modelVM.ResetTransform();
                MeshNodeViewModel rootNode = root.GetComponent<MeshNodeViewModel>();
                rootNode.SetParent(modelContainer, false);

                // Only the client that started the load resets rotation, so other clients keep the
                // orientation they already have.
                if (_isOriginatorOfLoad)
                {
                    modelVM.ResetRotation();
                }
                // Update Layers
                BaseLoadManager.Instance.SetModelLayers(root);

                _swapMaterialManager.AddModelReferences(root, file.Id);

                yield return FinaliseModelLoad(root, rootNode.CentreR, file, additiveExperienceIds);
            }
        }
        finally
        {
            progressPanelVM.SetProgress(1f);
            GestureManager.Instance.SetActive(true);
            _isLoading = false;
        }
    }

    /// <summary>
    /// Positions the model and registers it with the application, then reloads additive
    /// experiences. Without a fixed origin the root is offset by its scaled centre: centre (2, 0,
    /// 1) at scale 0.5 gives local position (-1, 0, -0.5), placing the centre at the container's
    /// origin. Only the x scale is used. Animation and PMI experiences whose ids appear in
    /// additiveExperienceIds are loaded in that list's order, and other types are skipped.
    /// </summary>
    private IEnumerator FinaliseModelLoad(Transform root, Vector3 centre, CADFile file, List<System.Guid> additiveExperienceIds)
    {
        // have to set the positions after the transform is applied
        if (!ApplicationManager.Instance.IsFixedOrigin)
        {
            root.localPosition = -(centre * root.localScale.x);
        }
        else
        {
            root.localPosition = Vector3.zero;
        }
        modelContainer.localRotation = AssemblyManager.Instance.AxisRotation;
        modelVM.gameObject.SetActive(true);

        _hideShowManager.SetInitialInstances(_instances);

        ApplicationManager.Instance.ModelLoaded(file.Diameter);
        // Applies the component the network model behaviour currently reports as selected, so the
        // new model starts in step with the session.
        ApplicationManager.Instance.ComponentSelected(BaseNetworkClientMain.Instance.ModelBehaviour.SelectedComponent);
        if(transitionManager != null && ApplicationManager.Instance.IsTransitionMode)
        {
            XR.RoomTransition.BaseTransitionInterfaceManager.Instance.ResetInnerOuterLimits();
            transitionManager.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root);
            // One frame is allowed to end after the transition manager is initialised.
            yield return new WaitForEndOfFrame();
        }

        // Clear animations as we are reloading the model - don't want overlapping animations to occur potentially
        XR.Animation.BaseAnimationManager.Instance.ClearAnimationPanels();

        // Clear PMI for like reasons
        SELVOTIA.BasePMIManager.Instance.ClearPMIPanels();

        // check if there are any experiences to load with the model
        if(additiveExperienceIds != null)
        {
            if ((file.Experiences != null) && (file.Experiences.Length > 0))
            {
                List<Experience> animationExperiences = new List<Experience>();
                List<Experience> pmiExperiences = new List<Experience>();
                for (int i = 0; i < additiveExperienceIds.Count; i++)
                {
                    foreach (Experience e in file.Experiences)
                    {
                        if (e.Id == additiveExperienceIds[i])
                        {
                            switch (e.ExperienceType)
                            {
                                case EExperienceType.Animation:
                                    animationExperiences.Add(e);
                                    break;

                                case EExperienceType.PMI:
                                    pmiExperiences.Add(e);
                                    break;

                                default:
                                    continue;
                            }
                        }
                    }
                }
                if (animationExperiences.Count > 0)
                {
                    BaseAnimationManager.Instance.ManageNewAnimationExperience(-1, AssemblyManager.Instance.Root.transform, file, animationExperiences);
                }
                if (pmiExperiences.Count > 0)
                {
                    BasePMIManager.Instance.ManageNewPMIExperience(-1, AssemblyManager.Instance.Root.transform, file, pmiExperiences);
                }
            }
        }
        QRCodeManager.Instance?.SetQRCodeVisibilityState(true);
    }

    /// <summary>
    /// Registered through SetActions in Awake and forwards directly to the model view model.
    /// </summary>
    void ResetScale()
    {
        modelVM.ResetScale();
    }

    void ResetOrientation()
    {
        modelVM.ResetOrientation();
    }

    /// <summary>
    /// Handles a component selection. For the active host the mode decides, in order:
    /// select-to-hide, swap material, then show info. Other users can only show info.
    /// </summary>
    void ModelSelect(Transform item)
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            if (ApplicationManager.Instance.IsSelectToHide)
            {
                // When nothing was hidden before, the lower overlay state is raised because there
                // is now something to show again.
                if (_hideShowManager.CanShow == false)
                {
                    overlayVM.SetLowerState(true);
                }
                _hideShowManager.Hide(item.gameObject, true, true);
                // The hidden component is no longer under the pointer, so its gaze tooltip is
                // cleared.
                ModelGazeExit(GazeManager.Instance.PointerRay);
            }
            else if (ApplicationManager.Instance.IsSwapMaterialMode)
            {
                _swapMaterialManager.SelectComponent(item);
            }
            else if (ApplicationManager.Instance.IsShowInfoMode)
            {
                DetermineShowMetaDataProperties(item);
            }
        }
        else if (ApplicationManager.Instance.IsShowInfoMode)
        {
            DetermineShowMetaDataProperties(item);
        }
    }

    /// <summary>
    /// Chooses the model id used for metadata. In a layout, a parent scenery assembly's file id
    /// wins, then a parent component instance's model id; otherwise, and outside layouts, the
    /// loaded assembly id is used, or the current base file's id when none is loaded. The instance
    /// name is the selected transform's name.
    /// </summary>
    void DetermineShowMetaDataProperties(Transform item)
    {
        // Determine if this is a layout, if not use this guid
        string fullName = item.name;
        if (LayoutBehaviour.Instance != null)
        {
            var assemblyGuid = item.GetComponentInParent<SceneryAssembly>();
            if (assemblyGuid != null)
            {
                ShowMetaData(true, assemblyGuid.CadFile.Id, fullName);
                return;
            }

            var compInstance = item.GetComponentInParent<ComponentInstance>();
            if (compInstance != null)
            {
                ShowMetaData(true, compInstance.ModelId, fullName);
                return;
            }

            if (AssemblyManager.Instance.Id != System.Guid.Empty)
            {
                ShowMetaData(true, AssemblyManager.Instance.Id, fullName);
            }
            else
            {
                ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, fullName);
            }
        }
        else
        {
            if (AssemblyManager.Instance.Id != System.Guid.Empty)
            {
                ShowMetaData(true, AssemblyManager.Instance.Id, fullName);
            }
            else
            {
                ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, fullName);
            }
        }
    }

    /// <summary>
    /// Only the active host sees the upper overlay state and the close tooltip; mesh nodes use the
    /// mesh-node tooltip, other handlers show their name.
    /// </summary>
    void ModelGazeEnter(IGazeEnterExitHandler gazeHandler, IGazeRay gazeRayHandler)
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            overlayVM.SetUpperState(true);

            MeshNodeViewModel meshNodeViewModel = gazeHandler as MeshNodeViewModel;
            if (meshNodeViewModel != null)
            {
                GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).ShowTooltipForMNVM(GazeRayTooltipHandler.GazeRayTooltipType.Close, meshNodeViewModel, true);
            }
            else
            {
                GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, gazeHandler.GetName(), true);
            }
        }
    }

    void ModelGazeExit(IGazeRay gazeRayHandler)
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            overlayVM.SetUpperState(false);
            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
        }
    }

    /// <summary>
    /// Bound to the secondary controller's touch up gesture by SetHideShow. It acts only for the
    /// active host when the pointer ray is on a hologram whose focused object's name starts with
    /// "MESH_"; the mesh node view model sits on that object's parent. The gaze tooltip is cleared
    /// even when no mesh node is found.
    /// </summary>
    void HideComponent()
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            if (_pointerRayHandler.IsOnHologram && _pointerRayHandler.FocusedObject.name.StartsWith("MESH_"))
            {

                MeshNodeViewModel meshNodeViewModel = _pointerRayHandler.FocusedObject.transform.parent.GetComponent<MeshNodeViewModel>();
                if (meshNodeViewModel != null)
                {
                    if (_hideShowManager.CanShow == false)
                    {
                        overlayVM.SetLowerState(true);
                    }
                    _hideShowManager.Hide(meshNodeViewModel.gameObject, true, true);

                    // Set the new appearance for mesh node info hiddenness
                    ApplicationManager.Instance.HideShowActionListener.SetInstanceVisibility(false, meshNodeViewModel.InstanceName);
                }
                ModelGazeExit(GazeManager.Instance.PointerRay);
            }
        }
    }

    /// <summary>
    /// The item data is requested lazily through a delegate that asks FileCacheManager for the
    /// model id and instance name.
    /// </summary>
    void ShowMetaData(bool isShowing, System.Guid id, string instance)
    {
        if (isShowing)
        {
            dataPanelManager.ShowData(instance, () => Managers.Get<FileCacheManager>().RequestItemDataAsync(id, instance));
        }
        else
        {
            dataPanelManager.Close();
        }
    }

    /// <summary>
    /// Asks the server for a Layout experience on the current assembly with a new random experience
    /// id and no additive experiences.
    /// </summary>
    void StartAuthoring()
    {
        BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadServerRpc(AssemblyManager.Instance.Id.ToString(), XRServer.ExperienceType.Layout, System.Guid.NewGuid().ToString(), false, null);
    }

    private void ShowMultiUserHostMenu()
    {
        if (_isLayoutExperience)
        {
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserHostLayouts);
        }
        else
        {
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserHost);
        }
    }

    private void ShowMultiUserClientMenu()
    {
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserClient);
    }

    /// <summary>
    /// Progress is completed only after the Startup scene has finished loading.
    /// </summary>
    IEnumerator MonitorStartupSceneLoad()
    {
        AsyncOperation loadOp = SceneManager.LoadSceneAsync("Startup", LoadSceneMode.Single);
        while (!loadOp.isDone)
        {
            yield return null;
        }
        progressPanelVM.SetProgress(1f);
    }

    /// <summary>
    /// Runs the same background save as SaveSession but without the existence check, dialog or
    /// progress display.
    /// </summary>
    IEnumerator AutoSaveSession()
    {
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += SaveSession;
        worker.RunWorkerAsync();
        yield return new WaitWhile(() => worker.IsBusy);
        worker.DoWork -= SaveSession;
    }

    /// <summary>
    /// Installed as the undo-all handler for non-layout experiences. For the presenter it resets
    /// the model, moves it to the given position, restores the host menu, and clears measurements,
    /// material swaps, outlines, hidden components and drawn lines; non-presenters do nothing. The
    /// work is synchronous, so a completed task is returned.
    /// </summary>
    Task ResetToInitialState(Vector3 position)
    {
        if (_isPresenter)
        {
            modelVM.ResetModel();
            modelVM.transform.localPosition = position;
            if (InteractionMenuManager.Instance != null)
            {
                InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserHost);
            }

            if (BaseMeasurementBehaviour.Instance != null)
            {
                BaseMeasurementBehaviour.Instance.RemoveAllMeasurements();
            }

            if (BaseSwapMaterialManager.Instance != null)
            {
                BaseSwapMaterialManager.Instance.ResetAllMaterials(false);
            }
            ActiveOutlineEffects.RemoveAll();
            if (BaseProductStructurePanel.Instance != null)
            {
                BaseProductStructurePanel.Instance.ResetOutlineColours();
            }

            if (BaseHideShowManager.Instance != null)
            {
                BaseHideShowManager.Instance.ShowAll(false);
            }

            if(DrawMeshLineManager.Instance != null)
            {
                DrawMeshLineManager.Instance.EraseLines(false);
            }
        }

        return Task.CompletedTask;
    }

    #region Unity Functions
    /// <summary>
    /// Sets the singleton, resolves the shared view models and subscribes to the select view. The
    /// operation mode is switched to Collaborative and the handlers are registered with
    /// ApplicationManager. The component callbacks mirror host actions on everyone else: only users
    /// who are not the active host apply them, and names missing from _instances are ignored. The
    /// error panel exits the session on close by default.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        selectModelVM = ApplicationManager.Instance.ModelSelectionMenu as SelectModelViewModel;
        progressPanelVM = ApplicationManager.Instance.ProgressIndicator;
        errorPanelVM = ApplicationManager.Instance.ErrorDisplay as ErrorPanelViewModel;
        saveSessionVM = InteractionMenuManager.Instance.SaveSessionVM;
        _audioSource = GetComponent<AudioSource>();

        selectModelVM.ModelSelected += LoadModel;
        selectModelVM.ExitScene += ExitSession;
        selectModelVM.SetCloseAction(SelectModelViewClosed);
        QRCodeManager.Instance?.SetQRCodeSupportedState(true);

        ApplicationManager instance = ApplicationManager.Instance;
        instance.OperationMode = OperationMode.Collaborative;
        instance.SetActions(
            null,
            ShowModelSelection,
            ResetScale,
            ModelSelect,
            ModelGazeEnter,
            ModelGazeExit,
            (ViewDirection direction) => { modelVM.SetView(direction); },
            ShowMetaData,
            ResetOrientation);

        // Set the progress indicator so the host can show in detail how a file is loading for the clients
        instance.SetProgressIndicator(progressPanelVM);

        instance.OnComponentHidden = delegate (string instanceName)
        {
            if (!BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost && _instances.ContainsKey(instanceName))
            {
                _hideShowManager.Hide(_instances[instanceName].gameObject, true, true);
            }
        };

        instance.OnComponentShown = delegate (string instanceName)
        {
            if (!BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost && _instances.ContainsKey(instanceName))
            {
                _hideShowManager.Show(_instances[instanceName].gameObject, true, true);
            }
        };

        instance.OnComponentAllShown = delegate ()
        {
            if (!BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                _hideShowManager.ShowAll(true);
            }
        };

        instance.OnComponentSelected = delegate (string instanceName)
        {
            if (!BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                if (string.IsNullOrEmpty(instanceName))
                {
                    commentsManager.RemoveHighlight();
                }
                else
                {
                    commentsManager.SetHighlight(instanceName);
                }
            }
        };

        // The show-menu callback always chooses the host menu, in its layout or standard variant.
        instance.OnShowMenu = ShowMultiUserHostMenu;
        instance.OnStartAuthoringMode = StartAuthoring;
        overlayVM.SetUpperState(false);
        overlayVM.SetLowerState(false);

        errorPanelVM.SetCloseAction(ExitSession);
    }

    /// <summary>
    /// Reverses Awake and Start: it unsubscribes from the select view, restores Configuration mode,
    /// clears every ApplicationManager callback and presenter event, and resets the panels. It
    /// removes hide/show gesture handlers and tooltips if they were added, and leaves the menu with
    /// no interaction.
    /// </summary>
    private void OnDestroy()
    {
        selectModelVM.ModelSelected -= LoadModel;
        selectModelVM.ExitScene -= ExitSession;
        selectModelVM.SetCloseAction(null);

        ApplicationManager instance = ApplicationManager.Instance;
        instance.OperationMode = OperationMode.Configuration;
        instance.SetProgressIndicator(null);
        instance.SetActions(null, null, null, null, null, null, null, null, null);

        instance.OnShowMenu = null;
        instance.OnStartAuthoringMode = null;
        instance.OnShowComponent = null;
        instance.OnShowAllComponents = null;
        instance.OnComponentShown = null;
        instance.OnComponentHidden = null;
        instance.OnComponentAllShown = null;
        instance.OnComponentSelected = null;

        if(_multiUserManagementPanel != null)
        {
            _multiUserManagementPanel.DestroyPanel();
        }

        BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterStateChanged;
        BaseNetworkClientMain.Instance.ClearOnPresenterStateChangeEvents();

        _swapMaterialManager.ResetMaterialPanel(true);
        BaseProductStructurePanel.Instance.ClearPanel(true);

        instance.MediaCaptureManager.ClearCurrentMediaCaptureManagers();
        QRCodeManager.Instance?.SetQRCodeSupportedState(false);

        if (_hasHideShowEvents)
        {
            _hasHideShowEvents = false;
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed -= HideComponent;
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed -= ApplicationManager.Instance.ComponentShow;
            GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed -= ApplicationManager.Instance.ComponentShowAll;
            ApplicationManager.Instance.OnShowComponent = null;
            ApplicationManager.Instance.OnShowAllComponents = null;

            // Reset controller tooltip message back to default
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip);
        }

        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.NoInteraction);
    }

    /// <summary>
    /// Caches the material and pointer-ray managers, starts the shared model refresh or marks it
    /// complete when paged listing is used, and handles a pending share link. It then subscribes to
    /// presenter changes before MonitorStart begins waiting for the first one, sets up the
    /// management panel, the skybox and navigation.
    /// </summary>
    void Start()
    {
        _swapMaterialManager = BaseSwapMaterialManager.Instance;
        _pointerRayHandler = GazeManager.Instance.PointerRay;

        QRCodeManager.Instance?.SetQRCodeVisibilityState(false);
        if (!PreferenceManager.Instance.UsePagedModelListing)
        {
            StartCoroutine(MonitorInitialModelRefresh());
        }
        else
        {
            _initialModelRefreshComplete = true;
        }

        // Check link - if it was found we need to attempt to connect and load the data
        if(BaseBootFilesManager.Instance.StartAsShareLink == true)
        {
            BaseBootFilesManager.Instance.OnShareLinkSuccessfullyOpened();
        }

        BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterStateChanged;

        if(_multiUserManagementPanel != null)
        {
            _multiUserManagementPanel.Initialise();
        }

        Camera.main.clearFlags = CameraClearFlags.Skybox;

        NavigationBehaviour.Instance.StartNavigation();

        StartCoroutine(MonitorStart());
    }
    #endregion
}
