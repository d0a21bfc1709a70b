/*
 * Presents the waypoints list as pooled rows, switches between a selection view and an edit view,
 * and drives the save, reset and visibility buttons plus a timed overlay message. The panel links
 * to the manager only through WaypointsManagerBase.Instance inside Initialise. Initialise does
 * nothing until that singleton exists, so Start, EditWaypoint and
 * EnsureCorrectWaypointIdentifierRows each call it again. The manager pushes data in through
 * EnsureCorrectWaypointIdentifierRows, HasUnsavedChanges and the CanEditStatusChange event. Button
 * callbacks forward to the manager. The current interface state, the unsaved flag and the
 * manager's CanEdit together decide which management buttons show and whether they can be pressed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.Waypoints
{
    public class WaypointsPanelBase : BasePanelBehaviour, IWaypointsPanel
    {
        [Header("Waypoint Selection")]
        [SerializeField] private GameObject _waypointSelectionPanel;
        [SerializeField] private Transform _rowParent;
        [SerializeField] private Scrollbar _verticalScrollbar;
        [SerializeField] private WaypointIdentifierRow _waypointIdentifierRowPrefab;
        [SerializeField] private GameObject _noWaypointsIndicator;
        [SerializeField] GameObject _addButtonsContainer;

        [Header("Waypoint Visibility")]
        [SerializeField] private Button _waypointVisibilityButton;
        [SerializeField] private TextMeshProUGUI _waypointVisibilityButtonLabel;
        [SerializeField] private Image _waypointVisibilityButtonImage;
        [SerializeField] private Sprite _waypointVisibilityHideIcon;
        [SerializeField] private Sprite _waypointVisibilityShowIcon;

        [Header("Waypoint Editing")]
        [SerializeField] private WaypointEditPanel _waypointEditPanel;
        [SerializeField] private ButtonBehaviour _saveButton;
        [SerializeField] private ButtonBehaviour _resetButton;


        [Header("Overlay Panels")]
        [SerializeField] private ProgressPanelViewModel _progressVM;
        [SerializeField] private ErrorPanelViewModel _errorVM;
        [SerializeField] private CanvasGroup _mainUICanvasGroup;
        [SerializeField] private GameObject _blockingPanel;
        [SerializeField] private TextMeshProUGUI _blockingPanelMessageText;

        [Header("Blocking Panel")] [SerializeField]
        private float _savedMessageDisplayTime = 1.25f;

        /// <summary>
        /// Row pool: this class only ever adds to it, and rows not needed for the current list are
        /// deactivated rather than destroyed.
        /// </summary>
        private readonly List<WaypointIdentifierRow> _spawnedWaypointIdentifierRows = new List<WaypointIdentifierRow>();

        private IWaypointsManager _waypointsManager;
        private bool _hasUnsavedChanges;
        private bool _hasInitialised;

        /// <summary>
        /// Handle of the pending hide timer, kept so a new message can cancel it and restart the
        /// countdown.
        /// </summary>
        private Coroutine _showMessageCoroutine;

        /// <summary>
        /// Decides which sub-panel is active and whether the save and reset buttons are shown.
        /// </summary>
        private InterfaceState _currentInterfaceState;


        /// <summary>
        /// The manager sets this after loading, editing, adding, deleting, saving and resetting.
        /// The setter refreshes the buttons so save and reset become pressable at once.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get { return _hasUnsavedChanges; }
            set { _hasUnsavedChanges = value; UpdateManagementButtons(); }
        }

        public Transform Transform
        {
            get { return base.transform; }
        }

        public ProgressPanelViewModel ProgressVM
        {
            get { return _progressVM; }
        }

        public ErrorPanelViewModel ErrorVM
        {
            get { return _errorVM; }
        }


        /// <summary>
        /// Pairs the i-th waypoint with the i-th pooled row and instantiates only when the list
        /// outgrows the pool. For example, with 5 pooled rows and 3 waypoints, rows 0 to 2 are
        /// relinked and shown and rows 3 and 4 are hidden; with 6 waypoints, one new row is added.
        /// </summary>
        public void EnsureCorrectWaypointIdentifierRows(List<Waypoint> waypoints)
        {
            // Initialise must run first so _waypointsManager is linked before CanEdit is read
            // below.
            Initialise();

            int i = 0;
            foreach (var waypoint in waypoints)
            {
                if (i >= _spawnedWaypointIdentifierRows.Count)
                {
                    WaypointIdentifierRow newRow =
                        Instantiate(_waypointIdentifierRowPrefab, _rowParent);
                    _spawnedWaypointIdentifierRows.Add(newRow);
                }

                _spawnedWaypointIdentifierRows[i].SetLinkedDefinition(waypoint);
                _spawnedWaypointIdentifierRows[i].SetAuthoringModeState(_waypointsManager.CanEdit);
                _spawnedWaypointIdentifierRows[i].gameObject.SetActive(true);
                i++;
            }

            for (int j = i; j < _spawnedWaypointIdentifierRows.Count; j++)
            {
                Debug.LogWarning("Disabling waypoint indicator that is not needed");
                _spawnedWaypointIdentifierRows[j].gameObject.SetActive(false);
            }

            // The visibility button appears only when at least one waypoint exists; otherwise the
            // empty-list indicator shows. Moving both the indicator and the add buttons to the
            // last sibling keeps them below every row, including rows just instantiated at the end
            // of _rowParent.
            _waypointVisibilityButton.gameObject.SetActive(waypoints.Count > 0);
            _noWaypointsIndicator.SetActive(waypoints.Count < 1);
            _noWaypointsIndicator.transform.SetAsLastSibling();

            _addButtonsContainer.transform.SetAsLastSibling();
            _addButtonsContainer.SetActive(_waypointsManager.CanEdit);
        }


        public void EditWaypoint(Waypoint waypointToEdit)
        {
            Initialise();

            // Switching to Edit also hides save and reset through UpdateManagementButtons.
            SetInterfaceState(InterfaceState.Edit);
            _waypointEditPanel.EditWaypoint(waypointToEdit);
        }

        public void ExitWaypointEdit()
        {
            SetInterfaceState(InterfaceState.Selection);
        }

#region UI Callback Methods

        public void OnWaypointsSaveButtonPressed()
        {
            // The message appears only if the manager invokes the callback, which it does only
            // after a successful save.
            _waypointsManager.SaveWaypointsExperience(() =>
                {
                    ShowMessage("Waypoints Saved");
                }
            );
        }

        public void OnWaypointsResetButtonPressed()
        {
            // The manager restores the last saved definition and then calls back straight away, so
            // the message follows immediately.
            _waypointsManager.ResetWaypointsExperience(() =>
                {
                    ShowMessage("Waypoints Reset");
                }
            );

        }

        public void OnWaypointsVisibilityButtonPressed()
        {
            // Toggles from the manager's current flag and then relabels, so the label always names
            // the action the next press will take.
            _waypointsManager.SetWaypointsVisibility(!_waypointsManager.WaypointsVisible);
            UpdateVisibilityButtonState();
        }


        public void OnAddNewWaypointViewButtonPressed()
        {
            _waypointsManager.AddNewWaypoint(WaypointType.ViewPosition);
            // New rows are appended at the bottom of the list, so the view scrolls there once
            // layout has caught up.
            StartCoroutine(ScrollToBottomAfterDelay());

        }

        public void OnAddNewWaypointFeetButtonPressed()
        {
            _waypointsManager.AddNewWaypoint(WaypointType.FeetPosition);
            StartCoroutine(ScrollToBottomAfterDelay());
        }


        /// <summary>
        /// Waits a couple of frames for the new row to be laid out before returning the Scrollbar to the bottom.
        /// </summary>
        IEnumerator ScrollToBottomAfterDelay()
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            _verticalScrollbar.value = 0f;
        }

        public void DeleteWaypoint(Waypoint waypointToDelete)
        {
            _waypointsManager.DeleteWaypoint(waypointToDelete);

            // Returns to the selection view so the edit panel is not left open on a waypoint that
            // is no longer listed.
            if (_currentInterfaceState != InterfaceState.Selection)
            {
                SetInterfaceState(InterfaceState.Selection);
            }
        }
#endregion
        #region Unity Life Cycle Methods

        private void Start()
        {
            Initialise();
        }
        /// <summary>
        /// Clearing the block on both enable and disable means a panel switched off while a message
        /// was showing comes back interactive and at full alpha.
        /// </summary>
        private void OnEnable()
        {
            SetBlockingUIState(false);
        }

        private void OnDisable()
        {
            SetBlockingUIState(false);
        }
#endregion
        private void Initialise()
        {
            // Subscribes to CanEditStatusChange only once. It then applies the current CanEdit at
            // once, because the event fires only on later changes.
            if (!_hasInitialised && WaypointsManagerBase.Instance != null)
            {
                InitialisePanel();
                _waypointsManager = WaypointsManagerBase.Instance;
                _waypointsManager.CanEditStatusChange += OnCanEditStatusChanged;
                OnCanEditStatusChanged(_waypointsManager.CanEdit);

                _waypointEditPanel.LinkWaypointsPanel(this);

                SetInterfaceState(InterfaceState.Selection);
                UpdateVisibilityButtonState();

                _hasInitialised = true;
            }
        }



        /// <summary>
        /// Refreshes each row's authoring state and forces the panel back to the selection view.
        /// Once this returns, the add buttons are active exactly when canEdit is true.
        /// </summary>
        protected virtual void OnCanEditStatusChanged(bool canEdit)
        {
            foreach (var spawnedWaypointIdentifierRow in _spawnedWaypointIdentifierRows)
            {
                spawnedWaypointIdentifierRow.SetAuthoringModeState(canEdit);
            }


            _addButtonsContainer.SetActive(false);
            if (_currentInterfaceState != InterfaceState.Selection)
            {
                SetInterfaceState(InterfaceState.Selection);
            }
            UpdateManagementButtons();
            _addButtonsContainer.SetActive(canEdit);
        }

        /// <summary>
        /// The selection panel is active only in Selection and the edit panel only in Edit; any
        /// other state leaves both off.
        /// </summary>
        protected virtual void SetInterfaceState(InterfaceState state)
        {
            _currentInterfaceState = state;

            _waypointSelectionPanel.SetActive(state == InterfaceState.Selection);
            _waypointEditPanel.SetActiveState(state == InterfaceState.Edit);
            UpdateManagementButtons();
        }

        /// <summary>
        /// Save needs an online session, the selection view and CanEdit, while Reset needs only the
        /// last two. Both become pressable only when there are unsaved changes. For example, an
        /// offline host with edits sees only Reset, and it is enabled.
        /// </summary>
        private void UpdateManagementButtons()
        {
            bool isOnline = !BaseLicensingManager.Instance.IsWorkingOffline;

            if (isOnline)
            {
                _saveButton.gameObject.SetActive(_currentInterfaceState == InterfaceState.Selection && _waypointsManager.CanEdit);
                _saveButton.interactable = _hasUnsavedChanges;
            }
            else
            {
                _saveButton.gameObject.SetActive(false);
            }

            _resetButton.gameObject.SetActive(_currentInterfaceState == InterfaceState.Selection && _waypointsManager.CanEdit);
            _resetButton.interactable = _hasUnsavedChanges;
        }

        private void UpdateVisibilityButtonState()
        {
            _waypointVisibilityButtonLabel.text = _waypointsManager.WaypointsVisible ? "Hide Waypoints" : "Display Waypoints";
            _waypointVisibilityButtonImage.sprite = _waypointsManager.WaypointsVisible ? _waypointVisibilityHideIcon : _waypointVisibilityShowIcon;
        }

        /// <summary>
        /// Displays a message over the background UI that quickly vanished after a period of time.
        /// Used for Saved / Reset messages
        /// </summary>
        /// <param name="message">the message to be displayed</param>
        private void ShowMessage(string message)
        {
            SetBlockingUIState(true);
            _blockingPanelMessageText.text = message;

            // Stopping the old timer gives each message its full duration. For example, Saved at
            // 0s followed by Reset at 1s keeps the UI blocked until 2.25s, not 1.25s.
            if (_showMessageCoroutine != null) StopCoroutine(_showMessageCoroutine);
            _showMessageCoroutine = StartCoroutine(HideMessageAfterDelay(_savedMessageDisplayTime));
        }

        IEnumerator HideMessageAfterDelay(float delayInSeconds)
        {
            yield return new WaitForSeconds(delayInSeconds);
            SetBlockingUIState(false);
            _showMessageCoroutine = null;
        }

        /// <summary>
        /// If true: Displays a blockling UI, preventing interactions and greying out the UI.
        /// If false: Only hides the blocking panel whilst re-enabling interactions
        /// </summary>
        private void SetBlockingUIState(bool blocking)
        {
            _blockingPanel.SetActive(blocking);
            _mainUICanvasGroup.interactable = !blocking;
            // An alpha of 0.3 greys out the main UI while the block is up.
            _mainUICanvasGroup.alpha = blocking ? 0.3f : 1f;
        }
    }
}
