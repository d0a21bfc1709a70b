/*
 * Places a world-space menu in front of the camera, fades it in and out, and switches what it
 * shows according to a mode enum. Awake runs Initialise, which publishes the static instance,
 * hooks the secondary controller trigger and the overlay event, and collects the rows already
 * under the grid container. LateStart then applies the stored mode once the child panels exist.
 * Every show or hide goes through SetMenuActive, which stops any running fade and starts FadeIn or
 * FadeOut on the shared canvas group; _currentFadeState lets a new fade resume from the current
 * alpha. Named toggle groups keep one toggle on at a time, and the row list receives size and
 * colour updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.Keyboard;
using XR.ProductionLayout;
using XR.UI;
using XR.ModelSelect;
using InteractionMenu = Solrelia.InteractionMenu;
using XR.MultiUserClient;
using Solrelia.Panels;

/// <summary>
/// Menu Modes govern what set of actions/button layout should be displayed in the current Interaction Menu.
/// Each Mode should map to a high-level task in the app, and will require different single-panel icons to be enabled.
/// Individual rows handle whether they should be active for the current Menu Mode, or hidden instead.
/// </summary>
/// <summary>
/// Singleton that places, fades and fills the floating menu. It keeps the current mode, the list of
/// rows and the named exclusive toggle groups.
/// </summary>
public class InteractionMenuManager : MonoBehaviour
{
    /// <summary>
    /// Set in Initialise, so the last instance to initialise is the one returned.
    /// </summary>
    public static InteractionMenuManager Instance { get; private set; }

    public IModelSelection SelectModelPanel => _selectModelVM;
    public SelectModelViewModel SelectModelViewModel => _selectModelVM;
    public IProgressIndicator ProgressIndicatorInterface => _progressPanelVM;
    public IErrorDisplay ErrorDisplayInterface => _errorPanelVM;
    public SaveSessionViewModel SaveSessionVM => _saveSessionVM;
    public SinglePanelManager SinglePanelManager => _singlePanelManager;
    public Vector2 GridCellSize => _gridCellSize;
    public ColorPalette CurrentColorPalette => _currentColorPalette;

    public float SelectableDisabledAlpha => _selectableDisabledAlpha;
    public float RowDisabledAlpha => _rowDisabledAlpha;

    public AnimationCurve FadeInCurve => _fadeInCurve;
    public float FadeInTime => _fadeInTime;
    public AnimationCurve FadeOutCurve => _fadeOutCurve;
    public float FadeOutTime => _fadeOutTime;

    public InteractionMenuMode InteractionMenuMode => _currentMenuMode;
    public InteractionMenuOverrideState MenuOverrideState => _currentMenuOverrideState;

    /// <summary>
    /// True only while the grid container is active in the hierarchy, so the select-model view
    /// reads as inactive even while the canvas shows; a missing container logs an error and reads
    /// as false.
    /// </summary>
    public bool InteractionMenuActive
    {
        get
        {
            if (_gridContainer == null)
            {
                Debug.LogError("Grid Container null");
                return false;
            }
            else return _gridContainer.gameObject.activeInHierarchy;
        }
    }

    public FadeState CurrentFadeState => _currentFadeState;
    public Transform CanvasTransform => _interactionMenuCanvasGO.transform;

    // Interaction Menu Views
    [HeaderAttribute("View Models")]
    [SerializeField] private SelectModelViewModel _selectModelVM;
    [SerializeField] private ProgressPanelViewModel _progressPanelVM;
    [SerializeField] private ErrorPanelViewModel _errorPanelVM;
    [SerializeField] private SaveSessionViewModel _saveSessionVM;
    [SerializeField] private KeyboardViewModel _keyboardVM;
    [SerializeField] private SinglePanelManager _singlePanelManager;
    [SerializeField] private Transform _singlePanelAnchor;


    [SerializeField] private GameObject _interactionMenuCanvasGO;

    [SerializeField] private Transform _gridContainer;
    [SerializeField] private Transform overlayPanelContainer;

    public QuestionDialogViewModel QuestionDlg => _questionDialogVM;
    public ToastPopup ToastPopup => _toastPopup;

    [SerializeField] private float _menuDistanceFromCamera = 1f;

    [SerializeField] private float _selectableDisabledAlpha = 0.3f;
    [SerializeField] private float _rowDisabledAlpha = 0.3f;

    [HeaderAttribute("Single Panel Settings")]
    [SerializeField] private bool _useAutoRotate =  true;
    [SerializeField] [Range(0f,90f)] private float _staticRotation = 20;

    [HeaderAttribute("Fade Animation Settings")]
    [SerializeField] private AnimationCurve _fadeInCurve = new AnimationCurve();
    [SerializeField] private float _fadeInTime = 1f;
    [SerializeField] private AnimationCurve _fadeOutCurve = new AnimationCurve();
    [SerializeField] private float _fadeOutTime = .25f;

    [SerializeField] private float _menuSpeedMultiplier = 1.5f;

    [HeaderAttribute("Menu Sizes")]
    
    [SerializeField] private bool _overrideCellSizeOnStart;
    [SerializeField] private Vector2 _gridCellSize = new Vector2(100f, 100f);
    [SerializeField] private float _gridCellSpacing = 10;

    [HeaderAttribute("Menu Colors")]
    [SerializeField] private bool _overrideColorsOnStart;
    [SerializeField] private ColorPalette _currentColorPalette;

    // Question Dialogue
    [HeaderAttribute("Question Dialogue View Model")]
    [SerializeField] private QuestionDialogViewModel _questionDialogVM;

    // Toast Popup
    [HeaderAttribute("Toast Popup")]
    [SerializeField] private ToastPopup _toastPopup;

    /// <summary>
    /// Starts as NoInteraction, so on the first frame LateStart enters that mode, and the menu
    /// begins hidden with the trigger blocked.
    /// </summary>
    private InteractionMenuMode _currentMenuMode = InteractionMenuMode.NoInteraction;
    private InteractionMenuOverrideState _currentMenuOverrideState = InteractionMenuOverrideState.None;

    /// <summary>
    /// Changed only by FadeIn and FadeOut; ToggleMenuActiveState reads it to choose between show
    /// and hide, and each fade reads it to resume from a half-finished opposite fade.
    /// </summary>
    private FadeState _currentFadeState = FadeState.FullyHidden;
    private CanvasGroup _allCanvasGroup;
    private VerticalLayoutGroup _gridContainerVerticalLG;

    /// <summary>
    /// Gate for the controller trigger; EnterNewMenuMode sets it true for every mode except
    /// NoInteraction.
    /// </summary>
    private bool _canShowMenu = false;

    private bool _hasInitialised;

    private Transform _cameraTransform;

    /// <summary>
    /// Filled in Initialise from the grid container's children and extended by
    /// AddMenuRowAtPosition; size and colour updates reach only the rows in this list.
    /// </summary>
    private List<InteractionMenuRow> _menuRows;
    private InteractionMenuRow _currentDisplayedPanelRow;

    // Store menu active state so hiding menu can enable it again after the overlay is done
    bool _wasActiveBeforeOverlayMenuWasTurnedOn = true;

    // Toggle Group Management
    private Dictionary<string, List<InteractionMenuToggle>> _toggleGroupsDict = new Dictionary<string, List<InteractionMenuToggle>>();

    // Single Panel
    private CameraFacingBillboard _billboard;

    /// <summary>
    /// Handle of the fade that is running, kept so SetMenuActive can stop it before starting
    /// another.
    /// </summary>
    private Coroutine _currentFadeCoroutine;

    /// <summary>
    /// Raised at the end of Start, after any optional cell-size and colour overrides have been
    /// applied.
    /// </summary>
    public Action OnReady;

    /// <summary>
    /// Raised in EnterNewMenuMode before the mode's panels are switched, so listeners see the new
    /// mode while the old layout is still showing.
    /// </summary>
    public Action<InteractionMenuMode> MenuModeChanged;

    public Action<ExclusiveMenuRowType, bool> ExclusiveMenuRowStateChanged;

    /// <summary>
    /// Raised with the new override state each time one is entered, including the stored state
    /// during LateStart.
    /// </summary>
    public Action<InteractionMenuOverrideState> MenuOverrideStateChanged;

    private void Awake()
    {
        Initialise();
    }

    /// <summary>
    /// The _hasInitialised guard makes the work run once, whether Awake or another caller gets here
    /// first. The gesture, overlay, tooltip, application and canvas managers and Camera.main must
    /// already exist, since each is used without a null check.
    /// </summary>
    public void Initialise()
    {
        if (_hasInitialised)
        {
            return;
        }

        Instance = this;

        // The camera transform is cached here and used for every summon and for the orientation
        // maths in LateUpdate.
        _cameraTransform = Camera.main.transform;

        Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.TriggerPressed += ToggleMenuActiveState;

        OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
        ControllerTooltipsManager.Instance.LinkInteractionMenuManager(this);

        ApplicationManager.Instance.KeyboardVM = _keyboardVM;

        _allCanvasGroup = _interactionMenuCanvasGO.GetComponent<CanvasGroup>();
        _gridContainerVerticalLG = _gridContainer.GetComponent<VerticalLayoutGroup>();

        _billboard = this.GetComponent<CameraFacingBillboard>();

        UpdateMenuRowList();

        ControllerCanvasManager.Instance.DebugPanel.SetInteractionMenuManager(this);

        // The flag is set last, so if any earlier line throws, it stays false and a later call
        // runs the whole setup again.
        _hasInitialised = true;
    }

    private void Start()
    {
        // The optional overrides run before OnReady so listeners observe the final sizes and
        // colours.
        if (_overrideCellSizeOnStart)
        {
            UpdateCellSizes();
        }
        if (_overrideColorsOnStart)
        {
            UpdateMenuColors();
        }
        OnReady?.Invoke();

        // Mode setup is deferred to the end of the first frame; see LateStart.
        StartCoroutine(LateStart());
    }

    private void LateUpdate()
    {
        // Runs only while the grid is shown; in SelectModel mode the grid is inactive and the
        // single panel is not repositioned.
        if (_gridContainer.gameObject.activeInHierarchy)
        {
            // update the menu orientation, but clamp it to only the y axis or it'll point at people's feet

            if (_useAutoRotate)
            {
                Vector3 NoVerticalCameraPos = new Vector3(_cameraTransform.position.x, 0f, _cameraTransform.position.z);
                Quaternion lookRotation = Quaternion.LookRotation((new Vector3(_singlePanelAnchor.position.x, 0f, _singlePanelAnchor.position.z) - NoVerticalCameraPos), Vector3.up);

                Vector3 rotation = lookRotation.eulerAngles;
            }
            else
            {
                // Without auto-rotate, the single panel copies the anchor's pose and the anchor is
                // then turned by minus the static angle about y (20 gives a local yaw of -20
                // degrees). Because the copy comes first, a changed angle reaches the panel on the
                // following frame.
                _singlePanelManager.transform.position = _singlePanelAnchor.position;
                _singlePanelManager.transform.rotation = _singlePanelAnchor.rotation;
                _singlePanelAnchor.transform.localEulerAngles = new Vector3(0f, -_staticRotation, 0f); 
            }

        }
    }


    private void OnDestroy()
    {
        // Removes the same two handlers that Initialise added, so the gesture and overlay managers
        // stop calling into a destroyed menu.
        Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.TriggerPressed -= ToggleMenuActiveState;

        OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
    }

    IEnumerator LateStart()
    {
        // We need to wait for first frame before all child objects for the panels have been created (Which happens onf OnStart for the panels)
        yield return new WaitForEndOfFrame();
        // Re-entering the stored mode and override state raises both events and applies the
        // default mode's activation, which for NoInteraction hides the menu and resets the listing
        // manager.
        EnterNewMenuMode(_currentMenuMode);
        EnterNewMenuOverrideState(_currentMenuOverrideState);
    }

    #region Row Cell Management

    /// <summary>
    /// The index is taken before reparenting. With 5 children and rowsFromBottom 1, a new row goes
    /// to index 4 and ends up with one row beneath it; a row already in the container goes to index
    /// 4 of 5, which is the bottom.
    /// </summary>
    public void AddMenuRowRelativeToBottom(InteractionMenuRow newRow, int rowsFromBottom)
    {
        AddMenuRowAtPosition(newRow, _gridContainer.childCount - rowsFromBottom);
    }

    public void AddMenuRowRelativeToTop(InteractionMenuRow newRow, int rowsFromTop)
    {
        // rowsFromTop is used directly as the sibling index, so 0 puts the row first.
        AddMenuRowAtPosition(newRow, rowsFromTop);
    }

    public void AddGameObjectAtBottom(GameObject objectToAdd)
    {
        // Can be called by "Add Component pressed" in ModelBag. We want it at the bottom of the layout
        objectToAdd.transform.SetParent(_gridContainer, false);
    }

    /// <summary>
    /// Reparents with worldPositionStays false so the row takes the layout's local space, then
    /// applies the current palette, registers the row once in _menuRows and initialises it.
    /// Initialise runs again on every call, even for a row already listed. _menuRows must already
    /// have been built by Initialise.
    /// </summary>
    private void AddMenuRowAtPosition(InteractionMenuRow newRow, int siblingIndex)
    {
        newRow.transform.SetParent(_gridContainer, false);
        newRow.transform.SetSiblingIndex(siblingIndex);

        newRow.SetRowColors(_currentColorPalette);

        if (!_menuRows.Contains(newRow))
        {
            _menuRows.Add(newRow);
        }

        newRow.Initialise();
    }


    // Go through existing menu to find matching row, and set it to desired row position
    public void SetMenuRowRelativeToBottom(InteractionMenuRow newRow, int rowsFromBottom)
    {
        // Uses the same index rule as AddMenuRowRelativeToBottom but only moves the row; it is not
        // coloured, initialised or added to _menuRows.
        SetMenuRowAtPosition(newRow, _gridContainer.childCount - rowsFromBottom);
    }

    public void SetMenuRowRelativeToTop(InteractionMenuRow newRow, int rowsFromTop)
    {
        SetMenuRowAtPosition(newRow, rowsFromTop);
    }

    private void SetMenuRowAtPosition(InteractionMenuRow newRow, int siblingIndex)
    {
        newRow.transform.SetParent(_gridContainer, false);
        newRow.transform.SetSiblingIndex(siblingIndex);
    }

    /// <summary>
    /// Replaces the list with the direct children that carry an InteractionMenuRow and initialises
    /// each one; children without the component are skipped.
    /// </summary>
    private void UpdateMenuRowList()
    {
        _menuRows = new List<InteractionMenuRow>();
        foreach (Transform child in _gridContainer)
        {
            InteractionMenuRow newRow = child.GetComponent<InteractionMenuRow>();
            if (newRow != null)
            {
                _menuRows.Add(newRow);
                newRow.Initialise();
            }
        }
    }

    #endregion

    #region Interaction Toggle Group Management

    /// <summary>
    /// The caller's list object itself becomes the group, so later adds and removes change that
    /// list. Passing null starts an empty group, and a duplicate key logs an error and leaves the
    /// existing group untouched.
    /// </summary>
    public void CreateInteractionToggleGroup(string groupKey, List<InteractionMenuToggle> interactionToggles = null)
    {
        if (_toggleGroupsDict == null)
        {
            _toggleGroupsDict = new Dictionary<string, List<InteractionMenuToggle>>();
        }

        // if toggle group dict already has an entry for this key, log warning and do not add it again
        if (_toggleGroupsDict.ContainsKey(groupKey))
        {
            Debug.LogErrorFormat("Key {0} already exists in dictionary of Interaction Toggle Groups, not adding {1} element", groupKey, interactionToggles?.Count ?? 0);
            return;
        }

        if (interactionToggles == null)
        {
            interactionToggles = new List<InteractionMenuToggle>();
        }

        _toggleGroupsDict.Add(groupKey, interactionToggles);
    }

    public void AddToInteractionToggleGroup(string groupKey, InteractionMenuToggle interactionToggle)
    {
        // Wraps the single toggle in a new list, so the stored group never aliases a caller's list
        // here.
        AddToInteractionToggleGroup(groupKey, new List<InteractionMenuToggle> { interactionToggle });
    }

    /// <summary>
    /// An unknown key stores the passed list as a new group; a known key appends its items without
    /// checking for toggles already present.
    /// </summary>
    public void AddToInteractionToggleGroup(string groupKey, List<InteractionMenuToggle> interactionToggles)
    {
        if (_toggleGroupsDict == null)
        {
            _toggleGroupsDict = new Dictionary<string, List<InteractionMenuToggle>>();
        }
        // if the group doesn't exist, just create with this one

        if (!_toggleGroupsDict.ContainsKey(groupKey))
        {
            _toggleGroupsDict.Add(groupKey, interactionToggles);
        }
        else
        {
            _toggleGroupsDict[groupKey].AddRange(interactionToggles);
        }
    }

    /// <summary>
    /// Drops the whole group; the toggles themselves keep whatever state they have.
    /// </summary>
    public void RemoveInteractionToggleGroup(string groupKey)
    {
        if (_toggleGroupsDict.ContainsKey(groupKey))
        {
            _toggleGroupsDict.Remove(groupKey);
        }
        else
        {
            Debug.LogErrorFormat("Attempting to remove toggle group with key \"{0}\", but this key does not exist", groupKey);
        }
    }

    public void RemoveFromInteractionToggleGroup(string groupKey, InteractionMenuToggle interactionToggle)
    {
        RemoveFromInteractionToggleGroup(groupKey, new List<InteractionMenuToggle> { interactionToggle });
    }
    /// <summary>
    /// Toggles not in the group are ignored by List.Remove. Once the last toggle is gone, the key
    /// is deleted too, so a later add for that key starts a fresh group.
    /// </summary>
    public void RemoveFromInteractionToggleGroup(string groupKey, List<InteractionMenuToggle> interactionToggles)
    {
        if (_toggleGroupsDict.ContainsKey(groupKey))
        {
            foreach(InteractionMenuToggle tog in interactionToggles)
            {
                _toggleGroupsDict[groupKey].Remove(tog);
            }
            if (_toggleGroupsDict[groupKey].Count == 0)
            {
                // remove the dict entry if its empty
                _toggleGroupsDict.Remove(groupKey);
            }
        }
        else
        {
            Debug.LogErrorFormat("Attempting to remove toggle group with key \"{0}\", but this key does not exist", groupKey);
        }
    }

    /// <summary>
    /// Only a toggle turning on affects the group: every other non-null member is switched off.
    /// Turning a toggle off changes nothing else, so a group may end with none on. Unknown keys are
    /// ignored silently.
    /// </summary>
    public void OnGroupedTogglePressed(string groupKey, InteractionMenuToggle pressedToggle, bool toggleState)
    {
        if (!_toggleGroupsDict.ContainsKey(groupKey))
        {
            return;
        }

        if (toggleState)
        {
            // if newly selected toggle move value to true, turn off all others in the group
            foreach (InteractionMenuToggle tog in _toggleGroupsDict[groupKey])
            {
                if (tog != null && tog != pressedToggle)
                {
                    tog.SetToggleState(false, false);
                }
            }
        }
    }

    /// <summary>
    /// Switches every non-null member off with the same call that OnGroupedTogglePressed uses;
    /// unknown keys are ignored.
    /// </summary>
    public void TurnOffAllInInteractionToggleGroup(string groupKey)
    {
        if (!_toggleGroupsDict.ContainsKey(groupKey)) { return; }

        foreach (InteractionMenuToggle tog in _toggleGroupsDict[groupKey])
        {
            if (tog == null) { continue; }
            tog.SetToggleState(false, false);
        }
    }

    public void OnExclusiveMenuRowPressed(InteractionMenuRow interactionMenuRow)
    {
    }
    #endregion

    #region Menu Modes
    public void SetInteractionMenuMode(InteractionMenuMode newMenuMode)
    {
        // Any visible tooltip is hidden before the mode switch, if a tooltip manager exists.
        if (TooltipManager.Instance != null)
        {
            TooltipManager.Instance.HideTooltip();
        }

        EnterNewMenuMode(newMenuMode);
    }

    /// <summary>
    /// Apply whatever panel / canvas activations/deactivations we need for a given mode
    /// </summary>
    /// <param name="newMenuMode"></param>
    private void EnterNewMenuMode(InteractionMenuMode newMenuMode)
    {
        // Set true first, so every mode except NoInteraction lets the trigger show the menu.
        _canShowMenu = true;
        _currentMenuMode = newMenuMode;
        MenuModeChanged?.Invoke(_currentMenuMode);

        // The cases differ in whether the menu is shown and re-summoned, whether the grid is
        // shown, and whether an existing Add Component panel is destroyed, closed or shown again.
        switch (_currentMenuMode)
        {
            case InteractionMenuMode.NoInteraction:
                _canShowMenu = false;
                SetMenuActive(false, true);
                if (AddComponentPanel.Instance != null)
                {
                    Destroy(AddComponentPanel.Instance.gameObject);
                }
                ListingManager.Instance.ResetListingManagerState();
                break;
            case InteractionMenuMode.SelectModel:
                // SetMenuActive(true) in SelectModel mode hides the grid and shows the
                // select-model panel in its place.
                SetInteractionMenuActiveState(false);
                SetMenuActive(true, true);
                break;
            case InteractionMenuMode.SingleUserGuides:
                // The menu fades out, but _canShowMenu stays true; ToggleMenuActiveState blocks
                // this mode by name instead.
                SetMenuActive(false, true);
                SetInteractionMenuActiveState(false);
                if (AddComponentPanel.Instance != null)
                {
                    Destroy(AddComponentPanel.Instance.gameObject);
                }
                break;
            case InteractionMenuMode.MultiUserHostLayouts:
            case InteractionMenuMode.SingleUserLayouts:
                // If there is an Add Component Panel, we assume we have returned from Layout Positioning after a Component is added
                // We show the panel in this case so it looks like we went back to the Add Component Panel
                // Otherwise we don't open the add component panel, and just show the Interaction Menu
                if (AddComponentPanel.Instance != null)
                {
                    AddComponentPanel.Instance.SetPanelIsShowing(true);
                    AddComponentPanel.Instance.SetPanelIsAvailable(true);
                }
                SetMenuActive(true, true);
                break;
            case InteractionMenuMode.MultiUserClient:
            case InteractionMenuMode.PanoramicImages:
                // Closing the Add Component Panel in these cases because we wont return from Layout Positioning after we're done
                if ( AddComponentPanel.Instance != null)
                {
                    AddComponentPanel.Instance.ClosePanel();
                }
                SetMenuActive(true, true);
                break;
            case InteractionMenuMode.MultiUserConnecting:
                SetMenuActive(true, true);
                // The grid is turned off after the show, and the select-model panel stays hidden,
                // because SetMenuActive shows it only in SelectModel mode.
                SetInteractionMenuActiveState(false);
                break;
            default:
                SetMenuActive(true, true);
                if (AddComponentPanel.Instance != null)
                {
                    Destroy(AddComponentPanel.Instance.gameObject);
                }
                break;
        }
    }

    public void SetInteractionMenuModeOverride(InteractionMenuOverrideState newMenuModeOverride)
    {
        EnterNewMenuOverrideState(newMenuModeOverride);
    }

    private void EnterNewMenuOverrideState(InteractionMenuOverrideState newMenuMode)
    {
        // Logs the state, stores it and raises MenuOverrideStateChanged.
        Debug.Log("Entering Interaction Menu Override State: " + newMenuMode.ToString());
        _currentMenuOverrideState = newMenuMode;
        MenuOverrideStateChanged?.Invoke(_currentMenuOverrideState);

        switch (_currentMenuOverrideState)
        {
            case InteractionMenuOverrideState.None:
                break;
            case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                break;
            case InteractionMenuOverrideState.ComponentAnimationSetup:
                break;
        }
    }

    #endregion Menu Modes

    #region Setting Menu Activation States

    /// <summary>
    /// Bound to the secondary controller's trigger in Initialise.
    /// </summary>
    public void ToggleMenuActiveState()
    {
        // don't activate the new old menu if menu mode doesn't allow for it
        if (!_canShowMenu || InteractionMenuMode == InteractionMenuMode.SingleUserGuides)
        {
            return;
        }

        // if the interaction menu is not showing or is in the process of fading out, we ok to show it
        if (!_interactionMenuCanvasGO.activeInHierarchy || _currentFadeState == FadeState.FadingOut || _currentFadeState == FadeState.FullyHidden)
        {
            // A fade-out in progress counts as hidden, so pressing during it turns into a fade-in
            // from the current alpha. The single panel is switched on or off at once, without
            // fading.
            SetMenuActive(true);
            _singlePanelManager.gameObject.SetActive(true);
        }
        else
        {
            SetMenuActive(false);
            _singlePanelManager.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// When the overlay opens, records whether this object was active and fades it out. When the
    /// overlay closes, shows it again only if it was active, without re-summoning, so it reappears
    /// where it was left.
    /// </summary>
    private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
    {
        if (overlayMenuActive)
        {
            _wasActiveBeforeOverlayMenuWasTurnedOn = this.gameObject.activeSelf;
            if (this.gameObject.activeSelf)
            {
                SetMenuActive(false);
            }
        }
        else
        {
            if (_wasActiveBeforeOverlayMenuWasTurnedOn)
            {
                SetMenuActive(true, false);
            }
        }
    }

    public void SetMenuActive(bool active, bool summonMenu = true)
    {
        // The running fade is stopped, but its state is left as it was, so the next fade can pick
        // up from the current alpha.
        if (_currentFadeCoroutine != null)
        {
            StopCoroutine(_currentFadeCoroutine);
        }

        if (active)
        {
            // With summonMenu false the menu keeps its previous position.
            if (summonMenu)
            {
                SummonMenuInFrontOfUser();
            }

            if (_currentMenuMode == InteractionMenuMode.SelectModel)
            {
                SetInteractionMenuActiveState(false);
                SetSelectModelPanelActiveState(true);
            }
            else
            {
                SetSelectModelPanelActiveState(false);
                SetInteractionMenuActiveState(true);
            }

            // Both objects are activated before StartCoroutine, because Unity cannot start a
            // coroutine on an inactive GameObject.
            _interactionMenuCanvasGO.SetActive(true);
            gameObject.SetActive(true);

            _currentFadeCoroutine = StartCoroutine(FadeIn());
        }
        else
        {
            // fade out then disable everything
            if (this != null && this.gameObject.activeInHierarchy)
            {
                // If the object is already inactive, nothing happens and the fade state is left
                // unchanged.
                _currentFadeCoroutine = StartCoroutine(FadeOut());
            }
        }
    }

    /// <summary>
    /// Places the menu _menuDistanceFromCamera along the camera's forward, pitch included, so with
    /// distance 1 it sits 1 unit ahead and lower when the user looks down. Rotation is not changed
    /// here.
    /// </summary>
    public void SummonMenuInFrontOfUser()
    {
        {
            this.transform.position = _cameraTransform.position + _cameraTransform.forward * _menuDistanceFromCamera;
        }
    }

    /// <summary>
    /// Shows or hides only the grid of rows; the canvas and its fade are untouched.
    /// </summary>
    public void SetInteractionMenuActiveState(bool active)
    {
        _gridContainer.gameObject.SetActive(active);
    }
    
    public void SetPanelsDisplayActiveState(bool active)
    {
        PanelsManager.Instance.SetPanelsDisplayActiveState(active);
    }

    /// <summary>
    /// When shown, the progress panel is registered with the application manager and the
    /// select-model panel syncs its listing state.
    /// </summary>
    public void SetSelectModelPanelActiveState(bool active)
    {
        _selectModelVM.gameObject.SetActive(active);
        if (active)
        {
            ApplicationManager.Instance.SetProgressIndicator(_progressPanelVM);
            _selectModelVM.SetListingManagerState();
        }
    }

    #endregion

    #region Exclusive Toggles, Panel Hiding/Showing

    /// <summary>
    /// Clears the exclusive toggle of the row shown before, then records the new row for
    /// HideCurrentDisplayedPanelRow.
    /// </summary>
    public void SetCurrentDisplayedPanelRow(InteractionMenuRow currentPanelRow)
    {
        if (_currentDisplayedPanelRow != null)
        {
            _currentDisplayedPanelRow.LinkedQuickSelectable.SetExclusiveToggleState(false);
        }

        _currentDisplayedPanelRow = currentPanelRow;
    }

    /// <summary>
    /// The row stays recorded after hiding, so a later SetCurrentDisplayedPanelRow still clears its
    /// toggle.
    /// </summary>
    public void HideCurrentDisplayedPanelRow()
    {
        if (_currentDisplayedPanelRow != null)
        {
            _currentDisplayedPanelRow.HideMenuRow(false);

            // Hack to make the add component select-ability appear as deselected if pressed to close its panel
            if (_currentDisplayedPanelRow == MenuRowLayoutAdd.Instance)
            {
                MenuRowLayoutAdd.Instance.LinkedQuickSelectable.SetExclusiveToggleState(false);
            }
        }

    }

    public void LinkNewOverlayPanel(Transform panel)
    {
        // Parents with worldPositionStays false, so overlay panels keep their local layout under
        // the overlay container.
        panel.SetParent(overlayPanelContainer, false);
    }

    /// <summary>
    /// Resuming from a fade-out maps the current alpha onto elapsed time: alpha 0.4 with a 1 s
    /// fade-in starts the timer at 0.4 s. The speed multiplier shortens the run, so at 1.5 a 1 s
    /// fade takes about 0.67 s.
    /// </summary>
    IEnumerator FadeIn()
    {
        float currentVal = _allCanvasGroup.alpha;
        float elapsedTime = 0f;
        float maxTime = _fadeInTime;

        if (_currentFadeState == FadeState.FadingOut)
        {
            //change the elapsed time to 'resume' the previous coroutine and 'match' the already shown alpha percentage we have in our menu
            elapsedTime = Mathf.Lerp(0f, maxTime, currentVal);
        }
        _currentFadeState = FadeState.FadingIn;
        do
        {
            // A later fade changing the state ends this loop early.
            if (_currentFadeState != FadeState.FadingIn)
            {
                yield break;
            }
            elapsedTime += Time.deltaTime * _menuSpeedMultiplier;

            _allCanvasGroup.alpha = Mathf.Lerp(0f, 1f, _fadeInCurve.Evaluate(elapsedTime / maxTime));
            yield return null;
        } while (elapsedTime < maxTime);

        // Alpha is forced to exactly 1 at the end, so the final value does not depend on the
        // curve's last key.
        _allCanvasGroup.alpha = 1f;
        _currentFadeState = FadeState.FullyVisible;
    }

    /// <summary>
    /// Resuming from a fade-in uses the reverse mapping: alpha 0.4 with a 0.25 s fade-out starts
    /// the timer at 0.15 s. Each frame's alpha is the fade-out curve's value at that point of
    /// progress, so the curve's shape alone sets the drop.
    /// </summary>
    IEnumerator FadeOut()
    {
        float currentVal = _allCanvasGroup.alpha;
        float elapsedTime = 0f;
        float maxTime = _fadeOutTime;

        if (_currentFadeState == FadeState.FadingIn)
        {
            elapsedTime = Mathf.Lerp(maxTime, 0f, currentVal);
        }
        _currentFadeState = FadeState.FadingOut;
        do
        {
            if (_currentFadeState != FadeState.FadingOut)
            {
                yield break;
            }
            elapsedTime += Time.deltaTime * _menuSpeedMultiplier;
            _allCanvasGroup.alpha = Mathf.Lerp(0f, 1f, _fadeOutCurve.Evaluate(elapsedTime / maxTime));
            yield return null;
        } while (elapsedTime < maxTime);
        _currentFadeState = FadeState.FullyHidden;

        // No final alpha is forced here; instead the canvas and this object are deactivated once
        // the timer runs out.
        _interactionMenuCanvasGO.SetActive(false);
        gameObject.SetActive(false);
    }

    #endregion


    #region Update Appearance


    /// <summary>
    /// Applies the serialized spacing to the vertical layout and passes size and spacing to every
    /// listed row; rows outside _menuRows keep their old size.
    /// </summary>
    public void UpdateCellSizes()
    {
        _gridContainerVerticalLG.spacing = _gridCellSpacing;
        foreach (InteractionMenuRow child in _menuRows)
        {
            child.SetDimensions(_gridCellSize, _gridCellSpacing);
        }
    }

    public void UpdateMenuColors()
    {
        Debug.Log("UpdateMenuColors");
        foreach (InteractionMenuRow child in _menuRows)
        {
            child.SetRowColors(_currentColorPalette);
        }
    }

    public void SetCurrentColorPalette(ColorPalette newPalette)
    {
        // Rows added later through AddMenuRowAtPosition also receive this palette.
        _currentColorPalette = newPalette;
        UpdateMenuColors();
    }

    #endregion update appearance
}
