/*
 * Runs the orthogonal animation setup panel: forwards button, toggle and input callbacks to
 * OrthogonalAnimationManager, and redraws the panel when the manager raises its events. Pages are
 * switched only in OnCurrentOrthogonalAnimationStageChanged, based on the state the manager
 * reports, and that state also decides what the back button does. A single preview row,
 * _currentDisplayRow, shows the selected component and is moved onto whichever setup page is
 * active. The edit page instead shows one pooled row per animation, drawn from the base class.
 * Initialise must run first, normally through DisplayInitialView, because it stores the manager
 * and subscribes to its events.
 */
using System.Collections.Generic;

using TMPro;

using Solrelia.InteractionMenu;


using UnityEngine;
using UnityEngine.UI;

using XR.General;
using XR.ProductionLayout;
using XR.ProductStructure;
using XR.UI;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    //handles the interactions across all of the menus in the orthogonal animation mode - source of truth for state of orthog. animation process
    public class PathAnalysisOrthogAnimModeInterface : OrthogonalAnimationDisplayManager
    {
        #region Inspector Properties

        /// <summary>
        /// Last speed text that parsed or was blank. It is written back into the field when a new
        /// entry fails to parse.
        /// </summary>
        string _previousInputFieldValue = "";


        #region Page Panels

        [Header("Pages")]
        [SerializeField]
        private PathAnalysisPanel _mainPanel;
        [SerializeField]
        private GameObject _selectModePage;
        [SerializeField]
        private GameObject _selectComponentPage;
        [SerializeField]
        private GameObject _setStartPositionPage;
        [SerializeField]
        private GameObject _setEndPositionPage;
        [SerializeField]
        private GameObject _otherSettingsPage;
        [SerializeField]
        private GameObject _editListPage;
        [SerializeField]
        private GameObject _endOfSetupPage;
        #endregion

        #region Select Component Objects

        [Header("Select Component Objects")]
        [SerializeField]
        private InteractionMenuToggle _selectComponentToggle;
        [SerializeField]
        private QuestionDialogViewModel _questionDialog;

        #endregion

        #region Start Position Buttons

        [Header("Start Position Buttons")]
        [SerializeField]
        private ButtonBehaviour _resetStartPositionButton;

        #endregion

        #region End Position Buttons

        [Header("End Position Buttons")]
        [SerializeField]
        private ButtonBehaviour _confirmEndPositionButton;
        [SerializeField]
        private ButtonBehaviour _resetEndPositionButton;

        #endregion


        #region Settings Input

        [Header("Settings Input")]
        [SerializeField]
        private TMP_InputField _speedInputField;
        [SerializeField]
        private Toggle _startOnPathToggle;
        [SerializeField]
        private ErrorPanelViewModel _pathErrorPanel;

        #endregion

        #region EditPageContent

        [Header("Edit Page Content")]
        [SerializeField]
        private GameObject _editHintText;
        [SerializeField]
        private GameObject _noComponentsToEditText;

        #endregion

        #region Chosen Part Display

        [Header("Chosen Part Display")]
        [SerializeField]
        private Transform _selectComponentRowContainer;
        [SerializeField]
        private Transform _setStartPositionRowContainer;
        [SerializeField]
        private Transform _setEndPositionRowContainer;
        [SerializeField]
        private Transform _componentSelectionScrollViewContent;


        #endregion

        #region Row Prefab

        [Header("TopBarButtons")]
        [SerializeField]
        private GameObject _backButton;


        #endregion

        [SerializeField]
        private OrthogonalAnimationObjectDetailsRow _rowPrefab;

        #endregion

        #region Internal Variables

        OrthogonalAnimationManager _manager;
        string _layoutsActionKey;
        bool _hasInitialised;
        /// <summary>
        /// Created on first component selection and then reused. It lives outside the base-class
        /// pool, so ClearAnimationRowList never hides it.
        /// </summary>
        OrthogonalAnimationObjectDetailsRow _currentDisplayRow;

        #endregion

        /// <summary>
        /// The _hasInitialised guard keeps repeated DisplayInitialView calls from subscribing
        /// again. base.Initialise creates the row lists.
        /// </summary>
        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                _manager = OrthogonalAnimationManager.Instance;
                _manager.CurrentOrthogonalAnimationEditTargetChanged += OnCurrentAnalysisTargetComponentsChanged;
                _manager.ValidOrthogonalAnimationTargetComponentStateChanged += SetConfirmComponentSelectionAvailability;
                _manager.CurrentOrthogonalAnimationStateChanged += OnCurrentOrthogonalAnimationStageChanged;

                _manager.CurrentComponentPositionMoved += UpdateUIOnPositionMoved;
                _manager.ComponentDeleted += UpdateAnimationsOnDelete;

                // Uses the layout menu's toggle group key, so the select component toggle joins
                // the same toggle group as the layout actions.
                _layoutsActionKey = InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey;
                _selectComponentToggle.SetInteractionToggleGroupKey(_layoutsActionKey);
                InteractionMenuManager.Instance.AddToInteractionToggleGroup(_layoutsActionKey, _selectComponentToggle);

                base.Initialise();
                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Displayed rows are moved to the pool first, so the loop below destroys them along with
        /// the spare rows. The preview row is destroyed separately, then every manager handler is
        /// removed.
        /// </summary>
        protected override void OnDestroy()
        {
            ClearAnimationRowList();

            foreach (OrthogonalAnimationObjectDetailsRow r in _availableRows)
            {
                Destroy(r);
            }
            _availableRows.Clear();
            Destroy(_currentDisplayRow);

            _manager.CurrentOrthogonalAnimationEditTargetChanged -= OnCurrentAnalysisTargetComponentsChanged;
            _manager.ValidOrthogonalAnimationTargetComponentStateChanged -= SetConfirmComponentSelectionAvailability;
            _manager.CurrentOrthogonalAnimationStateChanged -= OnCurrentOrthogonalAnimationStageChanged;

            _manager.CurrentComponentPositionMoved -= UpdateUIOnPositionMoved;
            _manager.ComponentDeleted -= UpdateAnimationsOnDelete;
        }

        #region External Calls

        /// <summary>
        /// Moves the manager back to InitialSelection and hides the preview row. Dropping the
        /// reference means the next selected component gets a newly instantiated row.
        /// </summary>
        public void DisplayInitialView()
        {
            //make sure manager has initialised
            Initialise();

            //make sure on correct state
            _manager.SetCurrentState(OrthogAnimState.InitialSelection);


            //clear out component information
            if (_currentDisplayRow != null)
            {
                _currentDisplayRow.gameObject.SetActive(false);
                _currentDisplayRow = null;
            }

        }
        #endregion


        #region Callbacks from UI

        /// <summary>
        /// What back does depends on the manager's state. SetStartPosition and EndConfirmationMode
        /// have no case, so back does nothing there. The back button itself is shown only in
        /// InitialSelection, SelectComponent and Edit.
        /// </summary>
        public void PageBackPressed()
        {
            switch (_manager.OrthogonalAnimationState)
            {
                case OrthogAnimState.InitialSelection:
                    //return to initial mode select menu
                    _manager.ExitOrthogonalAnimationMode();
                    _mainPanel.SetInterfaceState(InterfaceState.SelectMode);
                    break;
                case OrthogAnimState.SelectComponent:
                    //cleanup side effects from going to this mode - mostly to do with toggle state
                    _selectComponentToggle.SetToggleState(false);

                    //return to initial selection stage
                    _manager.BackToModeSelect();

                    break;
                case OrthogAnimState.SelectEndPosition:
                    _manager.BackToStartSelect();
                    break;
                case OrthogAnimState.OtherSettings:
                    _manager.BackToEndSelect();
                    break;
                // Returns the edit rows to the pool before leaving, so the next DisplayAnimations
                // starts from an empty displayed list.
                case OrthogAnimState.Edit:
                    ClearAnimationRowList();
                    _manager.BackToModeSelect();
                    break;
            }
        }

        public void OnSelectComponentModeButtonPressed()
        {
            _manager.SetCurrentState(OrthogAnimState.SelectComponent);
        }

        public void OnEditButtonPressed()
        {
            _manager.SetCurrentState(OrthogAnimState.Edit);
        }

        public void OnSelectComponentToggleValueChanged(bool isOn)
        {
            _manager.SetLayoutPartSelectEnabled(isOn);
        }

        public void OnClearSelectedComponentButtonPressed()
        {
            _manager.ClearSelectedComponent();
        }


        public void OnResetStartPositionButtonPressed()
        {
            _manager.ResetComponentPositionStartMode();
        }


        public void OnConfirmComponentStartPosition()
        {
            _manager.ConfirmOrthogonalAnimationStartPosition();
        }


        public void OnConfirmEndPositionButtonPressed()
        {
            _manager.ConfirmOrthogonalAnimationEndPosition();
        }

        public void OnResetEndPositionButtonPressed()
        {
            _manager.ResetComponentPositionEndMode();
        }



        /// <summary>
        /// Blank or null text skips parsing but is still remembered. Any exception in the try block
        /// takes the error path, including one thrown by SetComponentSpeed. For example, with "2"
        /// stored and "2a" typed, float.Parse throws, the error panel opens and the field is set
        /// back to "2". Parsing uses the current culture's number format.
        /// </summary>
        public void OnSpeedValueChanged(string valueString)
        {
            try
            {
                if (valueString != null && valueString != "")
                {
                    float newSpeed = float.Parse(valueString);
                    _manager.SetComponentSpeed(newSpeed);
                }
                _previousInputFieldValue = valueString;
            }
            catch
            {
                _pathErrorPanel.ShowError("Animation Setup Error", "Input Field Only Accepts Numbers", true);
                _speedInputField.interactable = false;
                _speedInputField.text = _previousInputFieldValue;
                _speedInputField.interactable = true;
            }
        }

        public void OnStartOnPathStartValueToggled(bool startOnPath)
        {
            _manager.SetComponentToStartOnPathStart(startOnPath);
        }

        public void OnConfirmSettingsButtonPressed()
        {
            _manager.CompleteAnimationSetup();
        }

        /// <summary>
        /// Leaves orthogonal mode before the main panel shows the recording interface.
        /// </summary>
        public void OnRecordPathButtonPressed()
        {
            _manager.ExitOrthogonalAnimationMode();
            _mainPanel.DisplayStartRecordingInterface();
        }

        public void OnExitOrthogModeButtonPressed()
        {
            _manager.ExitOrthogonalAnimationMode();
            _mainPanel.SetInterfaceState(InterfaceState.SelectMode);
        }


        #endregion


        #region Callbacks from Manager

        /// <summary>
        /// Returns any edit rows to the pool, then shows the new component in the preview row, or
        /// hides the row when the component is null. For a component that already has an animation,
        /// a dialog opens with _manager.ClearSelectedComponent as its only non-null callback.
        /// </summary>
        void OnCurrentAnalysisTargetComponentsChanged(OrthogonalAnimationComponent component, bool isExistingComponent)
        {
            Debug.Log("Component Selected Successfully - Orthogonal Move");

            //clear out previous animations
            ClearAnimationRowList();

            if (component != null)
            {
                //display component info
                if (_currentDisplayRow == null)
                {
                    _currentDisplayRow = Instantiate(_rowPrefab);
                }
                _currentDisplayRow.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.ViewOnlyRow);
                _currentDisplayRow.gameObject.SetActive(true);

            }
            else
            {
                if (_currentDisplayRow != null)
                {
                    _currentDisplayRow.gameObject.SetActive(false);
                }
            }

            if (isExistingComponent)
                _questionDialog.Show("This component already has an animation setup. Setting up a new animation will erase the original. Would you like to proceed?", EDialogButtons.YesNo, null, _manager.ClearSelectedComponent, null);
        }

        /// <summary>
        /// Exactly one page is active for each listed state, and the back button appears only in
        /// the three states that PageBackPressed handles as exits or mode changes.
        /// </summary>
        void OnCurrentOrthogonalAnimationStageChanged(OrthogAnimState state)
        {
            //switch content of the panel
            _selectModePage.SetActive(state == OrthogAnimState.InitialSelection);
            _selectComponentPage.SetActive(state == OrthogAnimState.SelectComponent);
            _setStartPositionPage.SetActive(state == OrthogAnimState.SetStartPosition);
            _setEndPositionPage.SetActive(state == OrthogAnimState.SelectEndPosition);
            _otherSettingsPage.SetActive(state == OrthogAnimState.OtherSettings);
            _editListPage.SetActive(state == OrthogAnimState.Edit);
            _endOfSetupPage.SetActive(state == OrthogAnimState.EndConfirmationMode);

            _backButton.SetActive(state == OrthogAnimState.InitialSelection || state == OrthogAnimState.SelectComponent || state == OrthogAnimState.Edit);

            //grab mode toggle is only shown while setting the start position
            PathAnalysisManager.Instance.Panel.SetGrabModeToggleVisibility(state == OrthogAnimState.SetStartPosition);



            switch (state)
            {
                case OrthogAnimState.SelectComponent:

                    //set toggle for component select back on
                    _selectComponentToggle.SetToggleState(true);

                    //set previewed component back to select component page row content is set up as a component
                    if (_currentDisplayRow != null)
                    {
                        // Passing false keeps the row's local layout, so it fits the new container
                        // instead of keeping its world position.
                        _currentDisplayRow.transform.SetParent(_selectComponentRowContainer, false);
                    }

                    break;
                // Reads _manager.CurrentComponent without a null check, so this state needs a
                // selected component; SetConfirmComponentSelectionAvailability enters it only for
                // a valid one. The reset button stays disabled until UpdateUIOnPositionMoved sees
                // the component leave its original position.
                case OrthogAnimState.SetStartPosition:
                    _selectComponentToggle.SetToggleState(false);
                    _manager.CurrentComponent.LinkedComponent.HideBoundingBox();

                    //move preview row onto start position page
                    if (_currentDisplayRow != null)
                    {
                        _currentDisplayRow.transform.SetParent(_setStartPositionRowContainer, false);
                    }

                    _resetStartPositionButton.interactable = false;
                    break;
                case OrthogAnimState.SelectEndPosition:
                    //move preview row onto end position page
                    if (_currentDisplayRow != null)
                    {
                        _currentDisplayRow.transform.SetParent(_setEndPositionRowContainer, false);
                    }

                    // Confirm and reset stay disabled until the component has moved away from its
                    // start position.
                    _confirmEndPositionButton.interactable = false;
                    _resetEndPositionButton.interactable = false;

                    break;
                case OrthogAnimState.OtherSettings:
                    // Every visit to the settings page restores the defaults: start-on-path on and
                    // a blank speed.
                    ResetSettingsPage();
                    break;
                case OrthogAnimState.Edit:
                    DisplayAnimations();
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Appends one pooled row per active animation and does not clear rows already shown, so
        /// callers empty _displayedAnimationRows first, as UpdateAnimationsOnDelete does. With
        /// three animations, three rows are added, and SetAsLastSibling keeps them in list order.
        /// </summary>
        void DisplayAnimations()
        {
            List<OrthogonalAnimationComponent> componentList = _manager.ActiveOrthogonalAnimations;
            bool hasComponents = componentList.Count > 0;
            _editHintText.SetActive(hasComponents);
            _componentSelectionScrollViewContent.gameObject.SetActive(hasComponents);
            _noComponentsToEditText.SetActive(!hasComponents);

            if (hasComponents)
            {
                foreach (OrthogonalAnimationComponent component in componentList)
                {
                    OrthogonalAnimationObjectDetailsRow row = GetDisplayRow(_rowPrefab);
                    row.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.EditRow);
                    row.transform.SetParent(_componentSelectionScrollViewContent, false);
                    row.transform.SetAsLastSibling();
                    _displayedAnimationRows.Add(row);
                }
            }
        }



        #endregion

        /// <summary>
        /// A valid component moves setup straight to SetStartPosition. False changes nothing, so
        /// the select page stays open.
        /// </summary>
        void SetConfirmComponentSelectionAvailability(bool validComponent)
        {
            if(validComponent)
                _manager.SetCurrentState(OrthogAnimState.SetStartPosition);
        }

        void ResetSettingsPage()
        {
            _startOnPathToggle.isOn = true;
            _speedInputField.interactable = false;
            _speedInputField.text = "";
            _speedInputField.interactable = true;
            // Clearing the remembered value means a bad first entry restores a blank field.
            _previousInputFieldValue = "";
        }

        /// <summary>
        /// Events in other states are ignored. Start reset is enabled once the component is off its
        /// original position; end confirm and reset are enabled once it is off its start position.
        /// </summary>
        void UpdateUIOnPositionMoved(OrthogonalAnimationComponent component)
        {
            switch (_manager.OrthogonalAnimationState)
            {
                case OrthogAnimState.SetStartPosition:
                    //enable/disable respective buttons if can be used
                    bool enabled = !component.IsCurrentPositionOriginalPosition;
                    _resetStartPositionButton.interactable = enabled;
                    break;
                case OrthogAnimState.SelectEndPosition:
                    bool endPositionEnabled = !component.IsCurrentPositionStartPosition;
                    _confirmEndPositionButton.interactable = endPositionEnabled;
                    _resetEndPositionButton.interactable = endPositionEnabled;

                    break;
            }
        }

        /// <summary>
        /// Rebuilds the edit list from the manager's current animations after a deletion.
        /// </summary>
        void UpdateAnimationsOnDelete()
        {
            ClearAnimationRowList();
            DisplayAnimations();
        }

    }
}
