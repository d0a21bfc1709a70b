using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ModelLoadAssembly;
using Solrelia.BootFiles;
using Solrelia.DissonanceVOIP;
using Solrelia.InputSplines;
using Solrelia.InteractionMenu;
using Solrelia.Localisation;
using Solrelia.OpenXR;
using Solrelia.Projection;
using Solrelia.Projection.CMR;
using Solrelia.Projector;
using Solrelia.SceneMenu;
using Solrelia.Snapdragon;
using Ionic.Zip;
using System.Runtime.InteropServices.ComTypes;
using Solrelia;
using Solrelia.Utility.Model;
using TMPro;
using UnityEngine;
using UnityEngine.XR.OpenXR.NativeTypes;
using XR;
using XR.Animation;
using XR.Assembly;
using XR.CADModel;
using XR.Collaboration;
using XR.Comments;
using XR.External;
using XR.General;
using XR.Keyboard;
using XR.Measurement;
using XR.MediaCapture;
using XR.MetaData;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.SnapshotSequence;
using XR.Snipping;
using XR.Swapper;
using XR.Utility;
using ActionType = XR.MultiUserClient.ActionType;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using Logger = XR.Utility.Logger;
using Vector3 = UnityEngine.Vector3;

// Application Manager
/// <summary>
/// Singleton class which contains all configuration / cross scene information and settings
/// </summary>
public class ApplicationManager : IUserConfiguration
{
    private const string CUSTOM_URL = "CustomURL";
    private const string DOUBLE_SIDED = "DoubleSided";
    private const string GROUP_PROJECT = "GroupByProject";
    private const string LOCAL_MODE = "LocalMode";
    private const string CONFIG_FILE_OVERRIDE = "ConfigFileOverride";
    private const string SHOW_COMMON = "ShowCommon";
    private const string TRANSITION_CLIP = "TransClip";
    private const string SHOW_CACHED_FILES_ONLY = "ShowCachedFilesOnly";
    private const string LAYOUTS_LOAD_AS_COMPONENT_ON_BY_DEFAULT = "LayoutsLoadAsComponentOnByDefault";
    private const string LAYOUTS_GROUP_BY_PROJECT_ON_BY_DEFAULT = "LayoutsGroupByProjectOnByDefault";
    private const string SHOW_AVATARS = "ShowAvatars";
    private const string CONTROLLER_TOOLTIPS = "ControllerTooltips";
    private const string POINTER_SMOOTHING_SETTING = "PointerSmoothingSetting";
    private SinglePanelManager _experienceUIManager;

    private Action<IGazeEnterExitHandler, IGazeRay> _modelGazeEnter;
    private Action<IGazeRay> _modelGazeExit;
    private Action<Transform> _modelSelect;
    private Action _resetScaleAction;
    private Action<bool, Guid, string> _showMetaData;
    private Action _showSelectMenuAction;
    private Action<ViewDirection> _viewAction;
    private Action _resetOrientation;
    private bool _controllerTooltipsEnabled;

    public enum PointerSmoothingValue
    {
        off,
        low,
        medium,
        high
    }

    private GrabManager.GrabMode _previousGrabMode;
    private Dictionary<int, PointerSmoothingValue> pointerSmoothingValuesDictionary = new Dictionary<int, PointerSmoothingValue>
    {
        { 0, PointerSmoothingValue.off },
        { 1, PointerSmoothingValue.low },
        { 2, PointerSmoothingValue.medium },
        { 3, PointerSmoothingValue.high }
    };

    private static string _commonXRFolderPath = null;

    public static string XR_PRODUCT_GROUP_NAME
    {
        get { return "SpinFire XR"; }
    }

    public static string XR_COMMON_FOLDER_NAME //This is the startup path for downloading files and previews
    {
        get { return "SpinFire XR Common"; }
    }

    public static string XR_COMMON_FOLDER_PATH
    {
        get
        {
            if (String.IsNullOrEmpty(_commonXRFolderPath))
            {
                // Resolved once and cached; the common folder sits beside the app's persistent
                // data folder, in its parent directory, so it lies outside any one app's data
                // folder.
                _commonXRFolderPath = Path.Combine(Directory.GetParent(Application.persistentDataPath).FullName, XR_COMMON_FOLDER_NAME);
            }

            return _commonXRFolderPath;
        }
    }

    /// <summary>
    /// The one and only instance of this guy
    /// </summary>
    private static ApplicationManager _instance = new ApplicationManager();
    private List<Transform> _worldCursors = new List<Transform>();
    private Color _defaultHighlightColor = Color.cyan;

    #region Events

    ///<summary>
    /// Handles the occurrence of changing the poolingmode to partselect
    ///</summary>
    public Action<bool> OnChangeCommentsPartSelectMode;

    /// <summary>
    /// Event that invokes when the comments part attach mode is enabled or disabled
    /// </summary>
    public Action<bool> OnChangeCommentsPartAttachMode;

    /// <summary>
    /// Event that invokes when the comments sticky note mode is enabled or disabled
    /// </summary>
    public Action<bool> OnChangeCommentsStickyNoteMode;

    /// <summary>
    /// Event that invokes when the section mode is enabled or disabled
    /// </summary>
    public Action<bool> OnChangeSectionMode;

    /// <summary>
    /// Event that invokes when the shrinkwrap mode is enabled or disabled
    /// </summary>
    public Action<bool> OnChangeShrinkwrapMode;

    /// <summary>
    /// Event that invokes when the swap material mode is enabled or disabled
    /// </summary>
    public Action<bool> OnChangeSwapMaterialMode;
    /// <summary>
    /// New: 1.89.0 Event that triggers on TVP connect/disconnect
    /// </summary>
    public event Action TVPConnectionChanged;

    /// <summary>
    /// Event that invokes before choosing a model to load. This changes the experience type on exit of the configurator class.
    /// </summary>
    public Action<Action> OnChooseModel;

    /// <summary>
    /// Event that invokes when all components have been shown
    /// </summary>
    public Action OnComponentAllShown;

    /// <summary>
    /// Event that invokes when a component has been hidden
    /// </summary>
    public Action<string> OnComponentHidden;

    /// <summary>
    /// Event that invokes when a component has been selected
    /// </summary>
    public Action<string> OnComponentSelected;

    /// <summary>
    /// Event that invokes when a component has been shown
    /// </summary>
    public Action<string> OnComponentShown;

    /// <summary>
    /// This event is invoked when the gaze enters a model node
    /// </summary>
    public Action<MeshNodeViewModel, IGazeRay> OnGazeEnterMeshNode;

    /// <summary>
    /// This event is invoked when the gaze exits a model node
    /// </summary>
    public Action OnGazeExitMeshNode;

    /// <summary>
    ///     Get an external component from the current assembly
    /// </summary>
    public Func<string, MeshNodeViewModel> OnGetExternalComponent;

    /// <summary>
    /// Event that invokes on hiding the menu
    /// </summary>
    public Action OnHideMenu;

    /// <summary>
    /// Invokes when a component is isolated
    /// </summary>
    public Action OnIsolate;

    /// <summary>
    /// Model loaded event
    /// </summary>
    public Action<float> OnModelLoaded;

    ///<summary>
    /// Occurs when the LocalPlayerManager object is awake and ready
    ///</summary>
    public Action<PlayerManager> OnPlayerManagerReady;

    /// <summary>
    /// Event that invokes when a node has been selected
    /// </summary>
    public Action<MeshNodeViewModel> OnSelectMeshNode;

    /// <summary>
    /// Event that invokes when a node is attached to
    /// </summary>
    public Action<MeshNodeViewModel> OnAttachMeshNode;

    /// <summary>
    /// Event that invokes when a node is toggled in sticky note mode
    /// </summary>
    public Action<MeshNodeViewModel> OnStickyNoteMeshNode;

    /// <summary>
    /// Event that invokes when the settings have changed
    /// </summary>
    public Action OnSettingsChanged;

    /// <summary>
    /// Event that invokes when the show all button is pressed
    /// </summary>
    public Action OnShowAllComponents;

    /// <summary>
    /// Event that invokes when the show button is pressed
    /// </summary>
    public Action OnShowComponent;

    /// <summary>
    /// Event that invokes after showing the menu
    /// </summary>
    public Action OnShowMenu;

    /// <summary>
    /// Event that invokes when authoring mode is started
    /// </summary>
    public Action OnStartAuthoringMode;

    #endregion

    private ApplicationManager()
    {
        // A missing or unparsable key yields false from TryParse, so each setting falls back to
        // the default written here, true for this one, rather than to false.
        if (!bool.TryParse(PlayerPrefs.GetString(DOUBLE_SIDED), out bool tempBool))
            tempBool = true;
        IsDoubleSided = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(GROUP_PROJECT), out tempBool))
            tempBool = true;
        IsGroupedByProject = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(SHOW_COMMON), out tempBool))
            tempBool = true;
        IsShowingCommonFiles = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(TRANSITION_CLIP), out tempBool))
            tempBool = true;
        IsTransitionMode = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(SHOW_CACHED_FILES_ONLY), out tempBool))
            tempBool = false;
        IsShowingCachedFilesOnly = tempBool;
        
        if (!bool.TryParse(PlayerPrefs.GetString(CONTROLLER_TOOLTIPS), out tempBool))
            tempBool = false;
        ControllerTooltipsEnabled = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(LAYOUTS_LOAD_AS_COMPONENT_ON_BY_DEFAULT), out tempBool))
            tempBool = false;
        IsLayoutsLoadAsComponentOnByDefault = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(LAYOUTS_GROUP_BY_PROJECT_ON_BY_DEFAULT), out tempBool))
            tempBool = false;
        IsLayoutsGroupByProjectOnByDefault = tempBool;

        if (!bool.TryParse(PlayerPrefs.GetString(SHOW_AVATARS), out tempBool))
            tempBool = true;
        IsShowingAvatars = tempBool;

        CustomUrl = PlayerPrefs.GetString(CUSTOM_URL);

        CanChangeHost = true;
        OperationMode = OperationMode.Configuration;

        // A missing key returns 2, which ConvertPointerSmoothingIntToEnum maps to medium. The
        // stored value is not range checked here, so an index outside 0-3 would later throw
        // KeyNotFoundException in the dictionary lookup.
        PointerSmoothingSettingIndex = PlayerPrefs.GetInt(POINTER_SMOOTHING_SETTING, 2);//starts at index 2, medium setting
        DeviceModel = "VR-Windows";
    }

    /// <summary>
    /// Singleton Instance
    /// </summary>
    public static ApplicationManager Instance => _instance;

    /// <summary>
    /// Unlike XR_COMMON_FOLDER_PATH, this recomputes the path on every read; both give the same
    /// result.
    /// </summary>
    public string CommonXRFolderPath => Path.Combine(Directory.GetParent(Application.persistentDataPath).FullName, XR_COMMON_FOLDER_NAME);

    /// <summary>
    /// A connection has started and we can now choose a model, this boolean controls if a new one can be created
    /// </summary>
    public bool CanChangeHost { get; set; }

    /// <summary>
    ///     Set to true if the player is currently in the 360 view.
    /// </summary>
    public bool IsInPanoramic { get; set; }

    /// <summary>
    ///     Set to true if the player is currently in a panoramic route in kiosk mode, false otherwise.
    /// </summary>
    public bool IsInPanoramicKioskMode { get; set; }

    /// <summary>
    ///     Returns true if the 360 image has been found.
    /// </summary>
    public bool FoundPanoramaInCache { get; set; }

    public string TransitionClip => TRANSITION_CLIP;
    public string DoubleSided => DOUBLE_SIDED;
    public string PointerSmoothing => POINTER_SMOOTHING_SETTING;

    public string EnableControllerTooltips => CONTROLLER_TOOLTIPS;

    public string ConfigFileOverride => CONFIG_FILE_OVERRIDE;

    /// <summary>
    /// Keys of settings this client does not keep; UpdateSettingsProperty reports them as not handled.
    /// </summary>
    public string PlayerHeightString => "PlayerHeight";
    public string UsingMetricString => "UsingMetric";

    /// <summary>
    /// The set of pre defined URLs, can be null
    /// </summary>
    public ConfigurationFileURL[] PreDefinedURLs { get; set; }

    /// <summary>
    /// The title of the Pre defined URLs, can be null
    /// </summary>
    public string PreDefinedURLsTitle { get; set; }

    private CommentsViewModel _commentsVM = null;
    public CommentsViewModel CommentsVM { get { return _commentsVM; } set { _commentsVM = value; } }

    public GridSceneryBehaviour GridSceneryBehaviour;

    public UnityEngine.Sprite CompanyLogo { get; set; }

    public string DefaultLayoutModelID { get; private set; }

    public string DefaultLayoutExperienceName { get; private set; }

    public bool HasDefaultLayout
    {
        // A default layout needs both a model ID and an experience name; either one alone counts
        // as none.
        get { return !String.IsNullOrEmpty(DefaultLayoutModelID) && !String.IsNullOrEmpty(DefaultLayoutExperienceName); }
    }

    /// <summary>
    /// The CADFile we are currently using
    /// </summary>
    public CADFile CurrentBaseCADFile
    {
        get;
        private set;
    }

    /// <summary>
    ///     Specific URL overriding the default FDEC WebService url
    /// </summary>
    public string CustomUrl { get; private set; }

    /// <summary>
    /// Allows unity to potentially bypass the proxy server
    /// </summary>
    public bool UseNullProxy { get; set; }

    public string DeviceModel { get; }

    /// <summary>
    /// Interface for the error display
    /// </summary>
    public IErrorDisplay ErrorDisplay { get; private set; }

    public bool HasChooseModelCheck
    {
        get { return OnChooseModel != null; }
    }

    public bool AnimationAvailable { get; private set; }

    public bool IsAnimationMode { get; private set; }

    /// <summary>
    ///     Is PMI data available (or a corresponding file)
    /// </summary>
    public bool PMIAvailable { get; private set; }

    /// <summary>
    /// Are we showing all the cached files
    /// </summary>
    public bool IsShowingCachedFilesOnly { get; private set; }

    /// <summary>
    /// Check if we are using double sided mode
    /// </summary>
    public bool IsDoubleSided { get; private set; }

    /// <summary>
    /// Is the whole model and all it's files done with loading
    /// </summary>
    public bool IsEverythingLoaded { get; private set; }

    public bool IsFixedOrigin
    {
        get;
        private set;
    }

    /// <summary>
    /// Returns the app running in full scale mode
    /// </summary>
    public bool IsFullScale
    {
        get { return true; }
    }

    /// <summary>
    /// Are we grouping our projects under titles
    /// </summary>
    public bool IsGroupedByProject { get; private set; }

    /// <summary>
    /// Is this a Local only app that doesn't connect to the internet
    /// </summary>
    public bool IsLocalMode { get; private set; }

    /// <summary>
    /// Is this app running in PRO mode
    /// </summary>
    public bool IsProApp
    {
        get { return true; }
    }

    /// <summary>
    /// Is the section toggle on
    /// </summary>
    public bool IsSectioningMode { get; private set; }

    /// <summary>
    /// Gets changed by the select to hide button
    /// </summary>
    public bool IsSelectToHide { get; private set; }

    /// <summary>
    /// Will I be adding common files
    /// </summary>
    public bool IsShowingCommonFiles { get; private set; }

    /// <summary>
    /// Check if we don't need to recalculate the transparency for snapshots
    /// </summary>
    public bool IsSnapshotTransparencyOff { get; set; }

    /// <summary>
    /// Is swap material on
    /// </summary>
    public bool IsSwapMaterialMode { get; private set; }

    /// <summary>
    /// In Transition Mode
    /// </summary>
    public bool IsTransitionMode { get; private set; }

    public bool DesktopMirrors { get; set; }

    public bool IsShowInfoMode { get; set; }

    public bool IsLayoutsLoadAsComponentOnByDefault { get; private set; }
    public bool IsLayoutsGroupByProjectOnByDefault { get; private set; }

    /// <summary>
    /// Contains the details of the keyboard for entering text strings
    /// </summary>
    public KeyboardViewModel KeyboardVM
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for production layout
    /// </summary>
    public ILayoutActionListener LayoutActionListener
    {
        get;
        set;
    }

    public string Machine => "VR";

    public GazeRayTooltipHandler PointerTooltip { get; set; }

    public GazeRayTooltipHandler MenuTooltip { get; set; }

    public MetaDataPanelViewModel MetaDataDisplay
    {
        get;
        private set;
    }

    /// <summary>
    /// The root transform of the downloaded model
    /// </summary>
    public Transform ModelRoot
    {
        get;
        set;
    }

    /// <summary>
    /// Reference to the multiple model selection menu
    /// </summary>
    public IModelSelection ModelSelectionMenu
    {
        get;
        private set;
    }

    public OperationMode OperationMode
    {
        get;
        set;
    }

    public bool IsInSingleUser
    {
        get { return OperationMode == OperationMode.SingleUser; }
    }

    public bool IsInCollaboration
    {
        get { return OperationMode == OperationMode.Collaborative; }
    }

    public bool IsVisualisationMode
    {
        // With no experience loaded, the app counts as visualisation mode.
        get { return ExperienceData.Experience == null || ExperienceData.Experience.ExperienceType == EExperienceType.Visualization; }
    }

    public bool PlayerManagerReady { get; set; }

    /// <summary>
    ///     The current player transform.
    /// </summary>
    public Transform PlayerTransform => IRManager.Instance.CurrentVRPlayer;

    /// <summary>
    /// Interface for displaying progress indicator
    /// </summary>
    public IProgressIndicator ProgressIndicator { get; private set; }

    public bool ShowMultiUserLobby { get; set; }

    /// <summary>
    /// Are the shrinkwrap functions available
    /// </summary>
    public bool ShrinkwrapAvailable { get; private set; }

    /// <summary>
    /// Is the required data for the product structure view available?
    /// </summary>
    public bool ProductStructureViewAvailable { get; private set; }

    /// <summary>
    /// Action manager for snapshot sequencing
    /// </summary>
    public ISnapshotActionListener SnapshotActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// The rigid transform that operates like a cursor in the world
    /// </summary>
    public Transform WorldCursor => GazeManager.Instance.PointerRay.RayInteractor.WorldCursor.transform;
    /// <summary>
    /// New List of each player's controller cursor: 1.90.20
    /// </summary>
    public List<Transform> WorldCursors { get { return _worldCursors; } }

    /// <summary>
    /// If the controller tooltips are enabled... whether it is from holding in a menu or the profile has been created
    /// </summary>
    public bool ControllerTooltipsEnabled
    {
        get { return _controllerTooltipsEnabled; }
        set
        {
            _controllerTooltipsEnabled = value;
            // Saved on every set, including the one made by the constructor at startup. The
            // manager may not exist yet at that point, hence the null check.
            PlayerPrefs.SetString(CONTROLLER_TOOLTIPS, _controllerTooltipsEnabled.ToString());
            if (ControllerTooltipsManager.Instance != null)
            {
                ControllerTooltipsManager.Instance.SetControllerTooltipsEnabled(_controllerTooltipsEnabled);
            }
        }
    }

    /// <summary>
    /// The current pointer smoothing setting (off, low, medium, high) - saved between app starts
    /// </summary>
    public int PointerSmoothingSettingIndex { get; private set; }

    public bool IsHideSceneryBounds { get; private set; }
    public MediaCaptureManager MediaCaptureManager { get; set; }

    /// <summary>
    /// Default highlight color
    /// </summary>
    public Color DefaultHighlightColour
    {
        get { return _defaultHighlightColor; }
    }

    public bool IsShowingAvatars { get; private set; }

    public GrabManager.GrabMode PreviousGrabMode
    {
        get => _previousGrabMode;
        set => _previousGrabMode = value;
    }

    /// <summary>
    /// Both checks read the last stored grab mode; the names say "currently", but the code only
    /// checks the stored value.
    /// </summary>
    public bool CurrentlyInTwoHandedGrabMode => _previousGrabMode == GrabManager.GrabMode.LaserDouble || 
        _previousGrabMode == GrabManager.GrabMode.ProximityDouble;

    public bool CurrentlyInProximityGrabMode => _previousGrabMode == GrabManager.GrabMode.ProximitySingle || 
        _previousGrabMode == GrabManager.GrabMode.ProximityDouble;

    #region IAction Managers

    /// <summary>
    /// Action manager for measurements
    /// </summary>
    public IMeasurementActionListener MeasurementActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for hide/show
    /// </summary>
    public IHideShowActionListener HideShowActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for animation
    /// </summary>
    public IAnimationActionListener AnimationActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for manipulations
    /// </summary>
    public IManipulationActionListener ManipulationActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for swap materials
    /// </summary>
    public ISwapMaterialActionListener SwapMaterialActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for waypoints
    /// </summary>
    public IWaypointsActionListener WaypointsActionListener
    {
        get;
        set;
    }

    /// <summary>
    /// Action manager for undo
    /// </summary>
    public IUndoActionListener UndoActionListener
    {
        get;
        set;
    }

    // New: 1.89.0
    /// <summary>
    /// Action manager for swap component 
    /// </summary>
    ///
    public ISwapComponentActionListener SwapComponentActionListener
    {
        get;
        set;
    }

    // New: 1.90.0
    /// <summary>
    /// Action manager for product structure view 
    /// </summary>
    public IProductStructureActionListener ProductStructureActionListener
    {
        get;
        set;
    }

    #endregion IAction Managers

    /// <summary>
    /// New: 1.89.0 - Notifies any listeners that the TVP has connected or disconnected
    /// </summary>
    public void NotifyTVPConnectionChanged()
    {
        if (TVPConnectionChanged != null)
        {
            // Handlers run later on the main thread. The null check above is done on the calling
            // thread, so a handler removed in between can still make the queued call see null.
            MainThreadInvoker.Invoke(() => {
                TVPConnectionChanged();
            });
        }
    }

    /// <summary>
    /// Add a UI element relating to the experience
    /// </summary>
    public void AddExperienceUI(GameObject uiPanel)
    {
        if (_experienceUIManager != null)
        {
            _experienceUIManager.AddPanel(uiPanel);
        }
    }

    /// <summary>
    /// Should be called before choosing a model to load, the action param is for choosing the model regardless of the check result
    /// </summary>
    public void ChooseModelCheck(Action closeAction)
    {
        // Unlike most wrappers here, this has no null check. Check HasChooseModelCheck first, or a
        // missing subscriber throws NullReferenceException.
        OnChooseModel(closeAction);
    }

    /// <summary>
    /// Called when a hide or show action is done for all components
    /// </summary>
    public void ComponentAllShown()
    {
        if (OnComponentAllShown != null)
        {
            OnComponentAllShown();
        }
    }

    public void ComponentHidden(string instanceName)
    {
        if (OnComponentHidden != null)
        {
            OnComponentHidden(instanceName);
        }
    }

    /// <summary>
    /// Called when pressing the select to hide button
    /// </summary>
    public void ComponentHide(bool state)
    {
        IsSelectToHide = state;
    }

    public void ComponentSelected(string instanceName)
    {
        if (OnComponentSelected != null)
        {
            OnComponentSelected(instanceName);
        }
    }

    /// <summary>
    /// Called when the wand show action is done - happens on pointer forward
    /// </summary>
    public void ComponentShow()
    {
        // No null check; this throws if nothing is subscribed to OnShowComponent.
        OnShowComponent();
    }

    /// <summary>
    /// Called when the show all action is done
    /// </summary>
    public void ComponentShowAll()
    {
        // No null check; this throws if nothing is subscribed to OnShowAllComponents.
        OnShowAllComponents();
    }

    public void ComponentShown(string instanceName)
    {
        if (OnComponentShown != null)
        {
            OnComponentShown(instanceName);
        }
    }

    /// <summary>
    /// Called when exiting. This lets anything with important file to do clean up and exit cleanly
    /// </summary>
    public void Exit()
    {
        //sign out of OAuth, if necessary
        var web = WebClientManager.Instance;
        // Signs out before quitting so the web session is closed. In the Unity editor,
        // Application.Quit does nothing.
        if (web != null && web.IsSignedIn)
        {
            web.SignOut();
        }
        
        Application.Quit();
    }

    public MeshNodeViewModel GetExternalComponent(string componentId)
    {
        if (OnGetExternalComponent != null)
        {
            return OnGetExternalComponent(componentId);
        }

        return null;
    }

    public void HideMenu()
    {
        if (OnHideMenu != null)
        {
            OnHideMenu();
        }
    }

    /// <summary>
    /// Hide a panel from the experience
    /// </summary>
    public void HidePanel(GameObject uiPanel)
    {
        if (_experienceUIManager != null)
        {
            _experienceUIManager.HidePanel(uiPanel);
        }
    }

    /// <summary>
    /// Returns the app to the state it was in before it was loaded
    /// </summary>
    public void Home()
    {
        // Rulers and the measure row are cleared before the scene reload, because these singletons
        // outlive the scene change.
        BaseMeasurementBehaviour.Instance.ForceClearAllRulers();
        Instance.ShowMultiUserLobby = false;
        MenuRowMeasure.Instance.ResetRow(false, true);
        UnityEngine.SceneManagement.SceneManager.LoadScene("StartUp");
    }

    /// <summary>
    /// Return true if experience has a panel in the UI
    /// </summary>
    public bool IsExperienceInUI(GameObject uiPanel)
    {
        return _experienceUIManager != null && _experienceUIManager.HasPanel(uiPanel);
    }

    /// <summary>
    /// Called when a another action has anchored (changed) the selected component
    /// </summary>
    public void Isolate()
    {
        if (OnIsolate != null)
        {
            OnIsolate();
        }
    }

    /// <summary>
    /// The public event wins. The callbacks from SetActions run only while no OnGazeEnterMeshNode
    /// handler is subscribed, so the two paths never both fire for one gaze.
    /// </summary>
    public void ModelGazeEnter(MeshNodeViewModel meshNode, IGazeRay gazeRayHandler)
    {
        if (OnGazeEnterMeshNode != null)
        {
            OnGazeEnterMeshNode(meshNode, gazeRayHandler);
        }
        else if (_modelGazeEnter != null)
        {
            _modelGazeEnter(meshNode, gazeRayHandler);
        }
    }

    /// <summary>
    /// Same precedence as gaze enter. The public event takes no ray, so only the SetActions
    /// fallback receives gazeRayHandler.
    /// </summary>
    public void ModelGazeExit(IGazeRay gazeRayHandler)
    {
        if (OnGazeExitMeshNode != null)
        {
            OnGazeExitMeshNode();
        }
        else if (_modelGazeExit != null)
        {
            _modelGazeExit(gazeRayHandler);
        }
    }

    public void ModelLoaded(float modelDiameter)
    {
        if (OnModelLoaded != null)
        {
            OnModelLoaded(modelDiameter);
        }
    }

    /// <summary>
    /// Called when a model part has been selected
    /// </summary>
    public void ModelTap(MeshNodeViewModel meshNode)
    {
        // Same precedence. The fallback gets only the node's transform, so meshNode must be
        // non-null on that path.
        if (OnSelectMeshNode != null)
        {
            OnSelectMeshNode(meshNode);
        }
        else
        if (_modelSelect != null)
        {
            _modelSelect(meshNode.transform);
        }
    }

    /// <summary>
    /// Remove a UI element relating to the experience
    /// </summary>
    public void RemoveExperienceUI(GameObject uiPanel)
    {
        if (_experienceUIManager != null)
        {
            _experienceUIManager.RemovePanel(uiPanel);
        }
        else
        {
            // uiPanel.name is read here, so a null panel throws on this path only.
            Debug.LogWarningFormat("RemoveExperienceUI({0}) - no experience manager!", uiPanel.name);
        }
    }

    public void ResetScale()
    {
        if (_resetScaleAction != null)
        {
            _resetScaleAction();
        }
    }

    public void ResetOrientation()
    {
        if (_resetOrientation != null)
        {
            _resetOrientation();
        }
    }

    /// <summary>
    /// changeMode is accepted but not stored. Each call replaces every stored callback, so passing
    /// null clears that callback and its public wrapper becomes a no-op.
    /// </summary>
    public void SetActions(Action changeMode,
        Action showSelectMenuAction,
        Action resetScaleAction,
        Action<Transform> modelSelect,
        Action<IGazeEnterExitHandler, IGazeRay> gazeEnter,
        Action<IGazeRay> gazeExit,
        Action<ViewDirection> viewAction,
        Action<bool, Guid, string> showMetaData,
        Action resetOrientation)
    {
        _showSelectMenuAction = showSelectMenuAction;
        _resetScaleAction = resetScaleAction;
        _modelSelect = modelSelect;
        _modelGazeEnter = gazeEnter;
        _modelGazeExit = gazeExit;
        _viewAction = viewAction;
        _showMetaData = showMetaData;
        _resetOrientation = resetOrientation;
    }

    public void SetAnimationAvailable(bool animationAvailable)
    {
        AnimationAvailable = animationAvailable;
        BaseAnimationManager.Instance.SetAnimationAvailable(animationAvailable);
    }

    /// <summary>
    ///     Flag to expose presence of PMI data in an assembly
    /// </summary>
    /// <param name="pmiAvailable"></param>
    public void SetPMIAvailable(bool pmiAvailable)
    {
        PMIAvailable = pmiAvailable;
        SELVOTIA.BasePMIManager.Instance.SetPMIAvailable(pmiAvailable);
    }

    public void SetShrinkwrapAvailable(bool shrinkwrapAvailable)
    {
        ShrinkwrapAvailable = shrinkwrapAvailable;
    }

    public void SetProductStructureViewAvailable(bool available)
    {
        ProductStructureViewAvailable = available;
    }

    public void SetShrinkwrapMode(bool state)
    {
        // No null check; this throws if nothing is subscribed to OnChangeShrinkwrapMode.
        OnChangeShrinkwrapMode(state);
    }

    ///<summary>
    ///Calling procedures are responsible for setting and clearing this mode.
    ///</summary>
    public void SetCommentsPartSelectMode(bool state)
    {
        if (this.OnChangeCommentsPartSelectMode != null)
        {
            this.OnChangeCommentsPartSelectMode(state);
        }
    }

    public void SetCommentsPartAttachMode(bool state)
    {
        if (this.OnChangeCommentsPartAttachMode != null)
        {
            this.OnChangeCommentsPartAttachMode(state);
        }
    }

    public void SetCommentsStickyNoteMode(bool state)
    {
        if (this.OnChangeCommentsStickyNoteMode != null)
        {
            this.OnChangeCommentsStickyNoteMode(state);
        }
    }

    public void SetDoubleSided(bool isDoubleSided)
    {
        // Writes to PlayerPrefs only on a real change; repeating the same value does nothing.
        if (IsDoubleSided != isDoubleSided)
        {
            IsDoubleSided = isDoubleSided;
            PlayerPrefs.SetString(DOUBLE_SIDED, isDoubleSided.ToString());
        }
    }

    public void SetEverythingLoaded(bool isLoaded)
    {
        if (IsEverythingLoaded != isLoaded)
        {
            IsEverythingLoaded = isLoaded;
        }
    }

    public void SetCurrentBaseCADFile(CADFile cadFile)
    {
        CurrentBaseCADFile = cadFile;
        // SetMetaDataPanel must have run first, or this throws NullReferenceException.
        MetaDataDisplay.ClearMetaData();
    }

    public void SetErrorDisplay(IErrorDisplay errorDisplay)
    {
        ErrorDisplay = errorDisplay;
    }

    public SinglePanelManager SetExperienceUIManager(SinglePanelManager uiManager)
    {
        var oldSinglePanelManager = _experienceUIManager;
        _experienceUIManager = uiManager;

        // The previous manager, which may be null, is handed back so the caller can restore it
        // later.
        return oldSinglePanelManager;
    }

    public void SetFixedModelOrigin(bool isFixed)
    {
        if (IsFixedOrigin != isFixed)
        {
            IsFixedOrigin = isFixed;
        }
    }

    public void SetInteractionMenuActive(bool isActive)
    {
        InteractionMenuManager.Instance.SetInteractionMenuActiveState(isActive);
    }

    public void SetIsGroupedByProject(bool isOn)
    {
        if (IsGroupedByProject != isOn)
        {
            IsGroupedByProject = isOn;
            PlayerPrefs.SetString(GROUP_PROJECT, IsGroupedByProject.ToString());
        }
    }

    public void SetIsShowingCommonFiles(bool isOn)
    {
        if (IsShowingCommonFiles != isOn)
        {
            IsShowingCommonFiles = isOn;
            PlayerPrefs.SetString(SHOW_COMMON, IsShowingCommonFiles.ToString());
        }
    }

    public void SetIsShowingCachedFilesOnly(bool isOn)
    {
        if (IsShowingCachedFilesOnly != isOn)
        {
            IsShowingCachedFilesOnly = isOn;
            PlayerPrefs.SetString(SHOW_CACHED_FILES_ONLY, IsShowingCachedFilesOnly.ToString());
        }
    }

    public void SetMenus(IModelSelection modelSelection)
    {
        ModelSelectionMenu = modelSelection;
    }

    public void SetMetaDataPanel(MetaDataPanelViewModel metaDataDisplay)
    {
        MetaDataDisplay = metaDataDisplay;
    }

    public void SetPointerSmoothingSetting(int newPointerSmoothingSettingIndex)
    {
        PointerSmoothingSettingIndex = newPointerSmoothingSettingIndex;
        PlayerPrefs.SetInt(POINTER_SMOOTHING_SETTING, newPointerSmoothingSettingIndex);
        SmoothPointerManager.Instance.SetPointerSmoothingSetting(newPointerSmoothingSettingIndex);
    }

    public void SetProgressIndicator(IProgressIndicator progressIndicator)
    {
        ProgressIndicator = progressIndicator;
    }

    public void SetSectioningMode(bool state)
    {
        IsSectioningMode = state;
        // The flag is set before the event is raised, so handlers already see the new state. There
        // is no null check, so this throws if nothing is subscribed.
        OnChangeSectionMode(state);
    }

    public void SetSwapMaterialVisibility(bool state)
    {
        if (OnChangeSwapMaterialMode != null)
        {
            OnChangeSwapMaterialMode(state);
        }
    }

    public void SetSwapMaterialMode(bool state)
    {
        IsSwapMaterialMode = state;
    }

    /// <summary>
    ///     Controls flag for transition manager
    /// </summary>
    /// <param name="state">Off/On flag</param>
    public void SetTransitionMode(bool state)
    {
        if (IsTransitionMode != state)
        {
            IsTransitionMode = state;
            PlayerPrefs.SetString(TRANSITION_CLIP, IsTransitionMode.ToString());
        }
    }

    public void SetLayoutsLoadAsComponentOnByDefault(bool state)
    {
        if (IsLayoutsLoadAsComponentOnByDefault != state)
        {
            IsLayoutsLoadAsComponentOnByDefault = state;
            PlayerPrefs.SetString(LAYOUTS_LOAD_AS_COMPONENT_ON_BY_DEFAULT, IsLayoutsLoadAsComponentOnByDefault.ToString());
        }
    }

    public void SetLayoutsGroupByProjectOnByDefault(bool state)
    {
        if (IsLayoutsGroupByProjectOnByDefault != state)
        {
            IsLayoutsGroupByProjectOnByDefault = state;
            PlayerPrefs.SetString(LAYOUTS_GROUP_BY_PROJECT_ON_BY_DEFAULT, IsLayoutsGroupByProjectOnByDefault.ToString());
        }
    }

    public void SetView(ViewDirection direction)
    {
        if (_viewAction != null)
        {
            _viewAction(direction);
        }
    }

    /// <summary>
    /// Shows the menu
    /// </summary>
    public void ShowMenu()
    {
        if (OnShowMenu != null)
        {
            OnShowMenu();
        }
    }

    public void ShowMetaData(Guid id, string instance)
    {
        if (_showMetaData != null)
        {
            _showMetaData(true, id, instance);
        }
    }

    /// <summary>
    ///     Sets data appropriate for currently loaded assembly
    /// </summary>
    public void SetShowMetaDataVisibility(bool isShowing = true)
    {
        if (_showMetaData != null)
        {
            // Shows or hides metadata for the whole loaded assembly rather than one instance.
            _showMetaData(isShowing, AssemblyManager.Instance.Id, AssemblyManager.Instance.Name);
        }
    }

    public void SetShowMetaDataMode(bool state)
    {
        IsShowInfoMode = state;
    }

    /// <summary>
    /// Displays the select model:
    ///     InteractionMenuManager with this MenuMode: SelectModel
    ///     MenuRowSceneEditor with MenuMode: OldFile - then displays other files AND recentfiles
    ///     otherwise displays all configuration files normally
    /// </summary>
    public void ShowModelSelection()
    {
        if (_showSelectMenuAction != null)
        {
            // The menu mode is switched only when a select-menu callback was registered through
            // SetActions.
            _showSelectMenuAction();
            //show the select model menu
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SelectModel);
        }
    }

    /// <summary>
    /// Show a panel from the experience
    /// </summary>
    public void ShowPanel(GameObject uiPanel)
    {
        if (_experienceUIManager != null)
        {
            _experienceUIManager.ShowPanel(uiPanel);
        }
    }

    public void StartAuthoringMode()
    {
        // No null check; this throws if nothing is subscribed to OnStartAuthoringMode.
        OnStartAuthoringMode();
    }

    /// <summary>
    ///     Use custom url - overriding the default url provided by the docker container
    /// </summary>
    /// <param name="url"></param>
    public void UseCustomWebService(string url)
    {
        bool hasChanged = false;
        {
            // Choosing any web service also leaves local mode. The change is saved so it persists
            // to the next session.
            if (IsLocalMode)
            {
                hasChanged = true;
                IsLocalMode = false;
                PlayerPrefs.SetString(LOCAL_MODE, bool.FalseString);
            }

            if (CustomUrl != url)
            {
                hasChanged = true;
                CustomUrl = url;
                PlayerPrefs.SetString(CUSTOM_URL, url);
            }
        }

        // Subscribers hear only real changes; setting the same URL again raises nothing.
        if (hasChanged && OnSettingsChanged != null)
        {
            OnSettingsChanged();
        }
    }

    /// <summary>
    ///     Switch back to our default web host with no custom url
    /// </summary>
    public void UseDefaultWebService()
    {
        bool hasChanged = false;
        {
            if (IsLocalMode)
            {
                hasChanged = true;
                IsLocalMode = false;
                PlayerPrefs.SetString(LOCAL_MODE, bool.FalseString);
            }

            // Null and empty both count as no custom URL, so there is nothing to clear.
            if (!string.IsNullOrEmpty(CustomUrl))
            {
                hasChanged = true;
                CustomUrl = string.Empty;
                // The key is deleted rather than set empty, so the next start reads the default
                // empty string.
                PlayerPrefs.DeleteKey(CUSTOM_URL);
            }
        }

        if (hasChanged && OnSettingsChanged != null)
        {
            OnSettingsChanged();
        }
    }

    public void SetDefaultLayoutDetails(string modelID, string experienceName)
    {
        DefaultLayoutModelID = modelID;
        DefaultLayoutExperienceName = experienceName;
    }

    public void HideSceneryBounds(bool isHidden)
    {
        IsHideSceneryBounds = isHidden;
    }

    public void SetPlayerTransform(Vector3 position, Vector3 rotation)
    {
        // Both values are converted to world space first, and the rotation is treated as Euler
        // angles in degrees.
        PlayerTransform.SetPositionAndRotation(position.ToWorldSpace(), Quaternion.Euler(rotation.RotationToWorldSpace()));
    }

    public void SetPlayerManagerReadyStatus(bool ready, PlayerManager playerManager = null)
    {
        PlayerManagerReady = ready;

        // Listeners hear a ready call only when a manager is supplied. A not-ready call is always
        // forwarded, and then the argument may be null.
        if (playerManager != null || !ready)
        {
            if (OnPlayerManagerReady != null)
            {
                OnPlayerManagerReady(playerManager);
            }
        }
    }

    public PointerSmoothingValue ConvertPointerSmoothingIntToEnum(int pointerSmoothingInt)
    {
        // Throws KeyNotFoundException for any int outside 0-3, for example a value read from
        // PlayerPrefs or passed to SetPointerSmoothingSetting.
        return pointerSmoothingValuesDictionary[pointerSmoothingInt];
    }

    public int ConvertPointerSmoothingEnumToInt(PointerSmoothingValue pointerSmoothingValue)
    {
        // Reverse lookup by scanning the map; with the four fixed entries, medium gives 2. A value
        // not in the map falls through to 0, the off index.
        foreach (int key in pointerSmoothingValuesDictionary.Keys)
        {
            if (pointerSmoothingValuesDictionary[key] == pointerSmoothingValue)
            {
                return key;
            }
        }

        return 0;
    }

    /// <summary>
    /// Updates the sets of values in plyer settings when a player clicks LetMeDecide vs not 
    /// </summary>
    /// <param name="pref">Compares pref to hard coded values</param>
    /// <param name="value">Boolean for addse setting</param>
    public void UpdateSettingsProperty(string pref, bool value)
    {
        switch (pref)
        {
            case TRANSITION_CLIP:
                IsTransitionMode = value;
                break;

            case DOUBLE_SIDED:
                IsDoubleSided = value;
                break;

            case CONTROLLER_TOOLTIPS:
                // Goes through the property setter, which also persists the key and updates
                // ControllerTooltipsManager, so the write below repeats the same save.
                ControllerTooltipsEnabled = value;
                break;

            default:
            {
                Debug.LogError("PlayerPref " + pref + " isn't handled in UpdateSettingsProperty");
                return;
            }
        }

        // Reached only for the three handled keys; unknown keys return early and are neither
        // applied nor persisted. Unlike the Set methods, this writes even when the value is
        // unchanged.
        PlayerPrefs.SetString(pref, value.ToString());
    }

    /// <summary>
    /// Updates the sets of values in plyer settings when a player clicks LetMeDecide vs not 
    /// </summary>
    /// <param name="pref">Compares pref to hard coded values</param>
    /// <param name="value">Boolean for addse setting</param>
    public void UpdateSettingsProperty(string pref, int value)
    {
        if (pref == POINTER_SMOOTHING_SETTING)
        {
            // This updates and saves the index but, unlike SetPointerSmoothingSetting, does not
            // push it to SmoothPointerManager.
            PointerSmoothingSettingIndex = value;
        }
        else
        {
            Debug.LogError("PlayerPref " + pref + " isn't handled in UpdateSettingsProperty");
            return;
        }

        PlayerPrefs.SetInt(pref, value);
    }

    /// <summary>
    /// No setting of this client is stored as a float, so every key is reported as not handled.
    /// </summary>
    public void UpdateSettingsProperty(string pref, float value)
    {
        Debug.LogError("PlayerPref " + pref + " isn't handled in UpdateSettingsProperty");
    }

    /// <summary>
    /// Switches between exclusive fullscreen and windowed implementations
    /// </summary>
    public void ToggleFullscreenMode()
    {
        // Any mode other than exclusive fullscreen, including borderless fullscreen, switches to
        // exclusive, so the toggle moves only between exclusive and windowed.
        if (Screen.fullScreenMode == UnityEngine.FullScreenMode.ExclusiveFullScreen)
        {
            Screen.fullScreenMode = UnityEngine.FullScreenMode.Windowed;
        }
        else
        {
            Screen.fullScreenMode = UnityEngine.FullScreenMode.ExclusiveFullScreen;
        }
    }

    public void SetDefaultHighlightColour(Color color, bool recordValue)
    {
        _defaultHighlightColor = color;

        //If we can input a value, we'll do so here
        if (recordValue)
        {
            // Stored as "#RRGGBB" with no alpha, so pure red is saved as "#FF0000". Only this path
            // persists the colour.
            string htmlStringValue = "#" + ColorUtility.ToHtmlStringRGB(color);
            PlayerPrefs.SetString("DefaultHighlightColor", htmlStringValue);
        }
    }

    public void ClearDefaultHighlightColor(Color color)
    {
        _defaultHighlightColor = color;

        // The colour passed in is applied only for this session; with the saved key removed,
        // nothing is restored on the next start.
        if (PlayerPrefs.HasKey("DefaultHighlightColor"))
        {
            PlayerPrefs.DeleteKey("DefaultHighlightColor");
        }
    }

    public void SetIsShowingAvatars(bool isOn)
    {
        if (IsShowingAvatars != isOn)
        {
            IsShowingAvatars = isOn;
            PlayerPrefs.SetString(SHOW_AVATARS, IsShowingAvatars.ToString());
        }
    }
}
