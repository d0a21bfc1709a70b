using UnityEngine;
using System;
using Solrelia.OpenXR;
using XR.Utility;

/// <summary>
/// Controls the Overlay Menu that is toggled by the Menu button on the secondary controller
/// </summary>
public class OverlayMenuManager : MonoBehaviour
{
    [SerializeField]
    private ControllerTooltipMessage _toggleOverlayMenuTooltipMessage;    // the string contents for the Left Controller Menu Button tooltip message

    [SerializeField]
    private SceneSelectionPanel _sceneSelectionPanel;    // A reference to the Scene Selection Panel, which contain all controls relating to switching scene

    [SerializeField]
    private DissonanceMicrophonePickerPanel _microphonePickerPanel;    // A reference to the Microphone Picker Panel, which contain all controls relating to selecting the voice input device

    [SerializeField]
    private Solrelia.MixedReality.MixedRealitySettingsViewModel _mixedRealitySettingsViewModel;    // A reference to Mixed Reality Settings Panel, which contain all controls relating to MRC

    [Header("Overlay Content UI")]
    [SerializeField]
    private GameObject _overlayContent;    // container object for all elements of Overlay Menu that can be shown/hidden as desired

    [Header("Graphics Settings UI")]
    [SerializeField]
    private Solrelia.GraphicsSettings.GraphicsSettingsPanel _graphicsSettings;    // Reference to Graphics Settings panel for scene graphics

    /// <summary>
    /// Public event for notifying of Overlay Menu active state changes
    /// </summary>
    public Action<bool> OverlayMenuActiveStateChanged;

    private PlayerManager _playerManager;
    private GazeManager _gazeManager;
    private GestureManager _gestureManager;
    private bool _hasInitialised;
    private bool _menuActive;
    private bool _graphicsSettingsPanelActive = false;

    public static OverlayMenuManager Instance { get; private set; } // Singleton access to this component

    /// <summary>
    /// Returns whether this instance of Overlay Menu is currently active or not
    /// </summary>
    public bool MenuActive { get { return _menuActive; } }

    #region Monobehaviours
    private void Awake()
    {
        Initialise();
    }

    /// <summary>
    /// Used to explicitly Initialise OverlayMenuManager when not automatically via Awake
    /// </summary>
    public void Initialise()
    {
        // The guard makes a second Initialise call a no-op, so the button and player-ready
        // handlers are not subscribed twice.
        if (!_hasInitialised)
        {
            Instance = this;
            
            _gazeManager = GazeManager.Instance;
            _gestureManager = GestureManager.Instance;
            _gestureManager.LinkOverlayMenuManager(this);

            _gestureManager.SecondaryControllerGestureHandler.MenuPressed += OnOverlayMenuButtonPressed;

            ApplicationManager.Instance.OnPlayerManagerReady += OnPlayerManagerReadyStatusChanged;

            SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Right).GrabBehaviour.SubscribeToOverlayMenuActiveStateChangedAction();
            SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Left).GrabBehaviour.SubscribeToOverlayMenuActiveStateChangedAction();

            _sceneSelectionPanel.Initialise();
            _microphonePickerPanel.Initialise();

            ControllerTooltipsManager.Instance.LinkOverlayMenuManager(this);

            // Hide runs before OnGraphicsSettingsPanelClosed is assigned, and it calls
            // _graphicsSettings.CloseUI.
            Hide();

            _graphicsSettings.OnGraphicsSettingsPanelClosed = OnGraphicsSettingsClosed;

            _hasInitialised = true;
        }
    }

    public void OnDestroy()
    {
        if (GestureManager.Instance != null)
        {
            GestureManager.Instance.SecondaryControllerGestureHandler.MenuPressed -= OnOverlayMenuButtonPressed;
        }

        if (ApplicationManager.Instance != null)
        {
            ApplicationManager.Instance.OnPlayerManagerReady -= OnPlayerManagerReadyStatusChanged;
        }
    }

    void OnPlayerManagerReadyStatusChanged(PlayerManager playerManager)
    {
        _playerManager = playerManager;

        if (_playerManager != null)
        {
            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.MenuButton, _toggleOverlayMenuTooltipMessage);
        }
        else
        {
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.MenuButton);
        }
    }

    /// <summary>
    /// Invoked when the Menu button has been pressed on the controller
    /// </summary>
    void OnOverlayMenuButtonPressed()
    {
        // The menu button does nothing until a PlayerManager has been reported ready; a null
        // report switches it off again.
        if (_playerManager == null)
        {
            return;
        }

        if (_menuActive)
        {
            // Close graphics panel, or close menu
            if (_graphicsSettingsPanelActive && _graphicsSettings.PendingChanges)
            {
                // don't close if there are pending changes, ask whether to Apply or Discard
                _graphicsSettings.RequirePendingChangesAction(() => { Hide(); });
                ShowGraphicsSettingsPanel();
            }
            else
            {
                Hide();
            }
        }
        else
        {
            Show();
        }
    }

    void Show()
    {
        _menuActive = true;
        UpdateMenuPosition();

        // EnsureActive is called because the menu may sit under parents that Hide deactivated.
        // SetActive on this object alone would not make it visible.
        if (!gameObject.activeInHierarchy)
        {
            GameObjectExtensions.EnsureActive(gameObject);
        }

        if (OverlayMenuActiveStateChanged != null)
        {
            OverlayMenuActiveStateChanged(true);
        }

        // If possible then show the MRC Calibration panel
        if (Solrelia.MixedReality.MixedRealityManager.Instance.MixedRealityPossible)
        {
            _mixedRealitySettingsViewModel.Show();
        }
    }

    void Hide()
    {
        _menuActive = false;
        // Hide deactivates the parent hierarchy, not just this object; Show relies on EnsureActive
        // to undo that.
        gameObject.DeactivateParentHierarchy();

        _graphicsSettings.CloseUI();

        if (OverlayMenuActiveStateChanged != null)
        {
            OverlayMenuActiveStateChanged(false);
        }
    }

    /// <summary>
    /// Updates the position and rotation of the Overlay Menu based on the current camera pose, to be called when overlay menu gains focus
    /// </summary>
    public void UpdateMenuPosition()
    {
        // position at the camera
        transform.position = _gazeManager.PlayerCamera.transform.position;

        // Only take the camera's Y-axis rotation to keep the menu running along the ground
        transform.eulerAngles = new Vector3(0, _gazeManager.PlayerCamera.transform.eulerAngles.y, 0);
    }
    #endregion // Monobehaviours

    #region Public Methods
    public void OnCloseMenuButtonPressed()
    {
        Hide();
    }

    public void OnGraphicsSettingsButtonPressed()
    {
        ShowGraphicsSettingsPanel();
    }
    #endregion // Public Methods

    #region Private Methods
    void ShowGraphicsSettingsPanel()
    {
        if (_graphicsSettingsPanelActive)
        {
            return;
        }

        // Showing the graphics panel hides the overlay content; closing the panel turns that content
        // back on.
        _graphicsSettings.gameObject.SetActive(true);
        _graphicsSettingsPanelActive = true;
        _overlayContent.SetActive(false);
    }

    void OnGraphicsSettingsClosed()
    {
        _graphicsSettingsPanelActive = false;
        _overlayContent.SetActive(true);
    }
    #endregion // Private Methods
}
