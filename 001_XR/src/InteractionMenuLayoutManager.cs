/*
 * Builds the layout-specific part of the shared interaction menu and tears it down again.
 * Initialise runs once: it registers the singleton, subscribes to menu mode changes, inserts the
 * manipulate, measure, alignment and manage rows, moves the misc selectables into the
 * miscellaneous row, links one toggle group key across several panels, and makes its own progress
 * panel the application's progress indicator. OnMenuModeChanged then moves the progress panels
 * between the component select view and the layout panel container. OnDestroy relies on the
 * manager cached by Initialise to unsubscribe, remove rows, selectables and the toggle group, and
 * restore the previous indicator.
 */
using System;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using DalriRa;
using UnityEngine;
using XR;
using XR.Assembly;
using XR.Comments;
using XR.General;
using XR.MetaData;
using XR.ModelSelect;
using XR.ProductionLayout;
using XR.SwapMaterial;

/// <summary>
/// Interaction Menu Layout UI manager for all behaviour when in a Layout, be it in either single-user or multi-user session
/// </summary>
public class InteractionMenuLayoutManager : MonoBehaviour
{
    // Inspector fields
    [Header("Interaction Menu Rows")]
    [SerializeField]
    MenuRowLayoutManipulate _manipulateMenuRow;
    [SerializeField]
    MenuRowLayoutAlignment _alignmentMenuRow;

    [Header("Miscellaneous Selectables")]
    [SerializeField]
    GameObject _miscRow;
    [SerializeField]
    Transform _miscRowSelectablesParent;
    [SerializeField]
    MenuRowLayoutManage _manageMenuRow;
    [SerializeField]
    InteractionMenuButton _leaveLayoutButton;

    [SerializeField]
    GameObject _layoutPanelContainer;

    [Header("Active Action Group")]
    [SerializeField]
    string _activeActionKey;   // key string to register toggles to

    /// <summary>
    /// Each toggle in this list is given _activeActionKey in Initialise and then registered under
    /// that key as one group.
    /// </summary>
    [SerializeField]
    List<InteractionMenuToggle> _activeActionToggles = new List<InteractionMenuToggle>();

    [Header("Layouts")]
    [SerializeField]
    SelectModelViewModel _componentSelectVM;
    [SerializeField]
    ProgressPanelViewModel _progressPanelVM;
    [SerializeField]
    ErrorPanelViewModel _errorPanelVM;
    [SerializeField]
    MessagePanelViewModel _messagePanelVM;
    [SerializeField]
    QuestionDialogViewModel _interactionMenuQuestionDialogVM;
    [SerializeField]
    QuestionDialogViewModel _addPanelQuestionDialogVM;
    [SerializeField]
    LayoutSaveQuestionPanel _layoutSaveQuestionPanel;
    [SerializeField]
    LayoutSaveCustomNamePanel _saveCustomNamePanel;

    [Header("Cintoo Progress Panel")]
    [SerializeField]
    private ProgressPanelViewModel _cintooProgressPanelVM;

    // Private members
    ApplicationManager _applicationManager;
    InteractionMenuManager _interactionMenuManager;
    CommentsViewModel _commentsVM;

    bool _isMultiUser;

    InteractionMenuSelectable[] _miscSelectables;
    /// <summary>
    /// Holds the application's progress indicator from before this manager replaced it, so
    /// OnDestroy can put it back.
    /// </summary>
    IProgressIndicator _previousProgressPanelVM;
    bool _hasInitialised = false;
    
    /// <summary>
    /// Instance of InteractionMenuLayoutManager
    /// </summary>
    public static InteractionMenuLayoutManager Instance { get; private set; }

    #region Public Resources Properties
    public SelectModelViewModel ComponentVM { get { return _componentSelectVM; } }
    public ProgressPanelViewModel ProgressVM { get { return _progressPanelVM; } }
    public ProgressPanelViewModel CintooProgressVM { get { return _cintooProgressPanelVM; } }
    public ErrorPanelViewModel ErrorVM { get { return _errorPanelVM; } }
    public MessagePanelViewModel MessageVM { get { return _messagePanelVM; } }
    public QuestionDialogViewModel InteractionMenuQuestionDlg { get { return _interactionMenuQuestionDialogVM; } }
    public QuestionDialogViewModel AddPanelQuestionDlg { get { return _addPanelQuestionDialogVM; } }
    public LayoutSaveQuestionPanel LayoutSaveQuestionPanel { get { return _layoutSaveQuestionPanel; } }
    public LayoutSaveCustomNamePanel LayoutSaveCustomNamePanel { get { return _saveCustomNamePanel; } }
    public IProgressIndicator PreviousProgressIndicator { get { return _previousProgressPanelVM; } }
    public string LayoutActiveActionToggleGroupKey { get { return _activeActionKey; } }
    #endregion // Public Resources Properties

    #region Monobehaviours
    void Awake()
    {
        Initialise();
    }

    public void Initialise()
    {
        // Repeat calls, such as Awake after an explicit Initialise, return here; the flag is only
        // set once every step below has run.
        if (_hasInitialised)
        {
            return;
        }
        Instance = this;

        _interactionMenuManager = InteractionMenuManager.Instance;

        _interactionMenuManager.MenuModeChanged += OnMenuModeChanged;

        _applicationManager = ApplicationManager.Instance;

        // This must be read before SetProgressIndicator below overwrites it, or the original
        // indicator could not be restored.
        _previousProgressPanelVM = _applicationManager.ProgressIndicator;

        // The two save panels are linked as overlay panels; OnDestroy destroys their GameObjects.
        _interactionMenuManager.LinkNewOverlayPanel(_layoutSaveQuestionPanel.transform);
        _interactionMenuManager.LinkNewOverlayPanel(_saveCustomNamePanel.transform);

        _manipulateMenuRow.Initialise();
        _alignmentMenuRow.Initialise();
        _manageMenuRow.Initialise();

        // Take a reference to all the selectables within the Misc Row before we add the new selectables the the Misc Row
        _miscSelectables = _miscRowSelectablesParent.GetComponentsInChildren<InteractionMenuSelectable>();

        // Each captured selectable is initialised, coloured and added to MenuRowMiscellaneous
        // before _miscRow is destroyed further down.
        RelocateAllMiscSelectables();

        // Add all the Layout rows to the Interaction Menu
        _interactionMenuManager.AddMenuRowRelativeToTop(_manipulateMenuRow, 0);
        // Indices 0, 1 and 2 put the manipulate, measure and alignment rows at the top in that
        // order.
        _interactionMenuManager.AddMenuRowRelativeToTop(MenuRowMeasure.Instance, 1);
        _interactionMenuManager.AddMenuRowRelativeToTop(_alignmentMenuRow, 2);

        // The misc row's sibling index is read after the three top rows are added, so the manage
        // row goes into its current position.
        int miscRowIndex = MenuRowMiscellaneous.Instance.transform.GetSiblingIndex();
        _interactionMenuManager.AddMenuRowRelativeToTop(_manageMenuRow, miscRowIndex);

        // The selectables from this row were captured and relocated above.
        Destroy(_miscRow);

        _interactionMenuManager.AddGameObjectAtBottom(_layoutPanelContainer);

        _commentsVM = _applicationManager.CommentsVM;

        // Any operation mode other than SingleUser counts as multi-user; this flag decides what
        // LeaveSession clears and whether OnSelectMeshNode does anything.
        _isMultiUser = _applicationManager.OperationMode != OperationMode.SingleUser;

        _applicationManager.SetProgressIndicator(_progressPanelVM);

        foreach (InteractionMenuToggle activeActionToggle in _activeActionToggles)
        {
            // The key is set on each toggle before the group is registered on the next step.
            activeActionToggle.SetInteractionToggleGroupKey(_activeActionKey);
        }

        // OnDestroy removes the group under the same key.
        _interactionMenuManager.AddToInteractionToggleGroup(_activeActionKey, _activeActionToggles);

        // Establish the toggle group linking for active action, we have to do this here to guarantee MenuRowMiscellaneous has set-up its InteractionMenuToggles
        MenuRowMeasure.Instance.EstablishActionGroupLinking(_activeActionKey);
        MenuRowMiscellaneous.Instance.EstablishActionGroupLinking(_activeActionKey);
        SwapMaterialsViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);
        MetaDataPanelViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);

        // Not available in review mode
        if (BaseCommentsPanel.Instance != null)
        {
            BaseCommentsPanel.Instance.EstablishActionGroupLinking(_activeActionKey);
        }

        // Only reached once every step above has run, so a failed attempt can be retried.
        _hasInitialised = true;
    }
	void OnDestroy()
    {
        // _interactionMenuManager is only assigned in Initialise, so teardown assumes Initialise
        // has run.
        _interactionMenuManager.MenuModeChanged -= OnMenuModeChanged;

        _manipulateMenuRow.RemoveRow();
        _alignmentMenuRow.RemoveRow();
        _manageMenuRow.RemoveRow();

        // Undoes the placement of the measure row at index 1 by Initialise.
        MenuRowMeasure.Instance.RestoreDefaultPosition();

        RemoveAllMiscSelectables();
        _interactionMenuManager.RemoveInteractionToggleGroup(_activeActionKey);

        Destroy(_layoutPanelContainer);

        Destroy(_layoutSaveQuestionPanel.gameObject);
        Destroy(_saveCustomNamePanel.gameObject);

        // The indicator is restored only while this object is still the registered instance, so an
        // instance that has since replaced it keeps its own indicator.
        if (Instance == this)
        {
            Instance = null;
            _applicationManager.SetProgressIndicator(_previousProgressPanelVM);
        }
	}

    /// <summary>
    /// Selectables are added to the right one at a time, so they appear in the order
    /// GetComponentsInChildren returned them.
    /// </summary>
    void RelocateAllMiscSelectables()
    {
        foreach (InteractionMenuSelectable selectable in _miscSelectables)
        {
            selectable.Initialise();
            selectable.SetColors(InteractionMenuManager.Instance.CurrentColorPalette);
            MenuRowMiscellaneous.Instance.AddSelectableRelativeToRight(selectable);
        }
    }

    void RemoveAllMiscSelectables()
    {
        foreach (InteractionMenuSelectable selectable in _miscSelectables)
        {
            selectable.RemoveSelectable();
        }
    }

    // Show/hide all Misc Selectables when the Interaction Menu mode changes
    void SetAllMiscSelectablesActiveState(bool isActive)
    {
        // Called by OnMenuModeChanged to hide all selectables and then show them again for the
        // layout modes.
        foreach (InteractionMenuSelectable selectable in _miscSelectables)
        {
            selectable.SetSelectableActiveState(isActive);
        }
    }
    #endregion // Monobehaviours

    #region InteractionMenu Methods
    /// <summary>
    /// Forwards the toggle state to the manipulate row singleton; the two setters below work the
    /// same way.
    /// </summary>
    public void SetIncrementToggle(bool isOn)
    {
        MenuRowLayoutManipulate.Instance.SetIncrementalMoveToggleState(isOn);
    }

    public void SetGrabModeToggle(bool isOn)
    {
        MenuRowLayoutManipulate.Instance.SetGrabModeToggleState(isOn);
    }
    public void SetMeasureUnitsToggle(bool isOn)
    {
        MenuRowMeasure.Instance.SetMeasureUnitsToggleState(isOn);
    }

    public void SetComponentManipulationModeToggleActive()
    {
        _manipulateMenuRow.SetComponentManipulationModeToggleActive();
    }

    public void SetRootManipulationModeToggleActive()
    {
        _manipulateMenuRow.SetRootManipulationModeToggleActive();
    }

    /// <summary>
    /// While Cintoo is refreshing projects an error is shown and nothing else happens; otherwise
    /// leaving goes through ChooseModelCheck with LeaveSession as its callback when a check exists,
    /// or calls LeaveSession directly.
    /// </summary>
    public void OnLeaveSessionButtonPressed()
    {
        bool isCintooProgressActive = false;

        if (CintooManager.Instance != null && CintooManager.Instance.RefreshingProjects)
        {
            _errorPanelVM.ShowError("Leave Layout", "Unable to leave Layout whilst Cintoo SDK updates Projects listing");
            isCintooProgressActive = true;
        }

        if (!isCintooProgressActive)
        {
            if (ApplicationManager.Instance.HasChooseModelCheck)
            {
                ApplicationManager.Instance.ChooseModelCheck(LeaveSession);
            }
            else
            {
                LeaveSession();
            }
        }
    }

    void LeaveSession()
    {
        // The base CAD file is cleared in single-user mode and for non-presenters in multi-user; a
        // presenter keeps it. Because of short-circuiting, MultiUserManager.Instance is only read
        // in multi-user mode.
        if (!_isMultiUser || !MultiUserManager.Instance.IsPresenter)
        {
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        }

        ApplicationManager.Instance.ShowModelSelection();
    }

    internal void OnSelectMeshNode(MeshNodeViewModel mesh)
    {
        // A mesh selection only reaches the comments view in multi-user sessions while it is in
        // record mode; in every other case it is ignored.
        if (_isMultiUser && _commentsVM != null && _commentsVM.IsRecordMode)
        {
            _commentsVM.SelectComponent(mesh);
        }
    }

    void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        // Selectables are hidden first and shown again only for the two layout modes, so every
        // other mode leaves them hidden.
        SetAllMiscSelectablesActiveState(false);

        if ((newMenuMode == InteractionMenuMode.SingleUserLayouts) ||
            (newMenuMode == InteractionMenuMode.MultiUserHostLayouts))
        {
            SetAllMiscSelectablesActiveState(true);

            // Both progress panels are moved under the component select view and stretched to fill
            // it, and the standard panel becomes the application's indicator again.
            _cintooProgressPanelVM.transform.SetParent(_componentSelectVM.transform, false);
            StretchRectToFit(_cintooProgressPanelVM.GetComponent<RectTransform>());

            _progressPanelVM.transform.SetParent(_componentSelectVM.transform, false);
            StretchRectToFit(_progressPanelVM.GetComponent<RectTransform>());
            _applicationManager.SetProgressIndicator(_progressPanelVM);

            _componentSelectVM.SetListingManagerState();
        }
        else
        {
            if (_cintooProgressPanelVM != null)
            {
                _cintooProgressPanelVM.transform.SetParent(_layoutPanelContainer.transform, false);
                // Sibling index 0 makes the panel the first child of the container, so Unity UI
                // draws it before the container's other children.
                _cintooProgressPanelVM.transform.SetSiblingIndex(0);
                StretchRectToFit(_cintooProgressPanelVM.GetComponent<RectTransform>());
            }
            if (_progressPanelVM != null)
            {
                _progressPanelVM.transform.SetParent(_layoutPanelContainer.transform, false);
                _progressPanelVM.transform.SetSiblingIndex(0);
                StretchRectToFit(_progressPanelVM.GetComponent<RectTransform>());
            }
        }

        // The leave button's text only changes while authoring; this method never resets it.
        if (ProductionLayoutManager.Instance != null && ProductionLayoutManager.Instance.IsAuthoring)
        {
            _leaveLayoutButton.SetTextElements("Authoring - Leave Authoring", "Exit Current Authoring Session", "Leave Authoring");
        }
    }

    /// <summary>
    /// Anchors at 0 and 1 with a zero sizeDelta make the rect fill its parent exactly, so a 400 by
    /// 300 parent gives a 400 by 300 rect centred on it.
    /// </summary>
    void StretchRectToFit(RectTransform rect)
    {
        rect.localPosition = Vector3.zero;
        rect.localRotation = Quaternion.identity;

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;

        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
    }

    #endregion // InteractionMenu Methods
}
