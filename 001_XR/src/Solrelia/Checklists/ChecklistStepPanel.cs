/*
 * Drives the view of a single checklist step: three tab pages for details, comments and linked
 * parts, back and forward navigation, four status toggles and the adhoc add-step buttons.
 * Initialise runs once, hands this panel to each page and subscribes to the checklists manager's
 * events. SetCurrentStep also calls Initialise, so DisplayChecklist may run before Start. Every
 * step change goes through SetCurrentStep, which refreshes each page, the toggles and the buttons,
 * then notifies the manager. Status and text writes reach the step only while this client is host,
 * and a finished comment upload is stored and attached to the step one frame later in Update.
 */
using System;
using TMPro;
using Solrelia.Checklists;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UI;

namespace Solrelia.Checklists
{
    public class ChecklistStepPanel : MonoBehaviour
    {
        [Header("Step Interface Groups")]
        [SerializeField] ChecklistStepPanelDetails _stepDetailsPanel = null;
        [SerializeField] ChecklistStepPanelComments _stepCommentsPanel = null;
        [SerializeField] ChecklistStepPanelSelectedParts _stepPartsPanel = null;

        [Header("Top Bar")]
        [SerializeField] Button _stepBackButton = null;
        [SerializeField] Button _stepForwardButton = null;
        [SerializeField] GameObject _addNextStepButton = null;
        [SerializeField] TextMeshProUGUI _currentStepText = null;

        [Header("Step Status")]
        [SerializeField] Toggle _statusToggleRed = null;
        [SerializeField] Toggle _statusToggleOrange = null;
        [SerializeField] Toggle _statusToggleGreen = null;
        [SerializeField] Toggle _statusToggleUndefined = null;
        [SerializeField] ToggleGroup _statusToggleGroup = null;

        [SerializeField] GameObject _statusBlockingPanel = null;
        [SerializeField] TextMeshProUGUI _statusBlockingText = null;

        [Header("Dictation")]
        [SerializeField] XR.Dictation.DictationPanel _dictationPanel = null;
        [SerializeField] ButtonBehaviour _dictationButtonStepDescription = null;
        [SerializeField] ButtonBehaviour _dictationButtonTextComment = null;

        /// <summary>
        /// Records which page is shown, so the tab graphics can follow it.
        /// </summary>
        StepInterfaceMode _currentInterfaceMode;
        Checklist _checklist;
        ChecklistStep _currentStep;
        /// <summary>
        /// SetCurrentStep keeps this in step with _currentStep; navigation bounds and button states
        /// use this index, not the step's own StepIndex.
        /// </summary>
        int _currentStepIndex;
        ChecklistsManager _checklistsManager;

        bool _hasInitialised;
        /// <summary>
        /// Starts true and is replaced with the manager's value during Initialise.
        /// </summary>
        bool _isHost = true;

        /// <summary>
        /// Set by CommentUploadCompleted and cleared by the next Update; _uploadedCommentGUID holds
        /// the GUID to attach.
        /// </summary>
        bool _updateStepNextFrame;
        Guid _uploadedCommentGUID = Guid.Empty;

        public XR.Dictation.DictationPanel DictationPanel => _dictationPanel;

        private enum StepInterfaceMode { Details, Comments, Parts}

        void Start()
        {
            Initialise();
        }

        /// <summary>
        /// The _hasInitialised guard makes repeat calls harmless. _checklistsManager must be
        /// assigned before OnHostStatusChanged runs, because that method reads the adhoc flag from
        /// it. The pages are initialised first so they hold this panel before any step is shown.
        /// </summary>
        public void Initialise()
        {
            if (!_hasInitialised)
            {
                _checklistsManager = ChecklistsManager.Instance;
                _stepDetailsPanel.Initialise(this);
                _stepCommentsPanel.Initialise(this);
                _stepPartsPanel.Initialise(this);

                _checklistsManager.StepEdited += OnStepEdited;
                _checklistsManager.HostStatusChanged += OnHostStatusChanged;
                _checklistsManager.AdhocCreationModeChanged += OnAdhocCreationModeChanged;
                _checklistsManager.StepAdded += OnChecklistStepAdded;
                _checklistsManager.StepRemoved += OnChecklistStepRemoved;

                // The dictation buttons follow the preference as it is read here, once; this panel
                // does not pick up later preference changes.
                _dictationButtonStepDescription.gameObject.SetActive(XR.External.PreferenceManager.Instance.EnableTextDictation);
                _dictationButtonTextComment.gameObject.SetActive(XR.External.PreferenceManager.Instance.EnableTextDictation);

                // The event only reports later changes, so the current host status is applied
                // directly.
                OnHostStatusChanged(_checklistsManager.IsHost);
                SetStepInterfaceMode(StepInterfaceMode.Details);
                _hasInitialised = true;
            }
        }

        void Update()
        {
            // If the Upload Step operation completes successfully this frame, we will receive the comment GUID now
            // So in case subscribed members of OnSuceeded action need to interact with the comment GUID, we want it to exist when they do so, therefore, handle updating this later
            if (_updateStepNextFrame)
            {
                SetCurrentStepAttachedSessionComment(_uploadedCommentGUID);
                _updateStepNextFrame = false;
            }
        }

        /// <summary>
        /// The null check covers a panel destroyed before Initialise ever ran, when nothing was
        /// subscribed.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe from events when destroyed
            if(_checklistsManager != null)
            {
                _checklistsManager.StepEdited -= OnStepEdited;
                _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
                _checklistsManager.AdhocCreationModeChanged -= OnAdhocCreationModeChanged;
                _checklistsManager.StepAdded -= OnChecklistStepAdded;
                _checklistsManager.StepRemoved -= OnChecklistStepRemoved;
            }
        }

        /// <summary>
        /// Returns to the details tab and closes the predefined responses list on the comments
        /// page.
        /// </summary>
        public void ResetInterface()
        {
            SetStepInterfaceMode(StepInterfaceMode.Details);
            _stepCommentsPanel.ResetInterface();
        }

        #region IsHost
        public void OnHostStatusChanged(bool isHost)
        {
            _isHost = isHost;
            OnAdhocCreationModeChanged(_checklistsManager.IsAdhocCreationMode);
        }

        #endregion IsHost

        #region AdhocSteps
        // Subscribed to the Checklists Manager event for when the session creation mode changes
        public void OnAdhocCreationModeChanged(bool isAdhoc)
        {
            // Only the host gets the add-next button, and only in adhoc mode. A host change runs
            // this check again.
            bool showAddNextButton = isAdhoc && _isHost;
            // Adhoc Check In Mode functionality
            _addNextStepButton.SetActive(showAddNextButton);
        }

        // Note: Holding a reference to the step is safer than an index that could go out of date
        public void OnAddPreviousStepButtonPressed()
        {
            // The new step is inserted at the current step's StepIndex, so it lands before the
            // current one; _currentStep is pointed at the new step before the manager is told.
            ChecklistStep previousStep = _currentStep;
            var addedStep = _checklistsManager.GetDefaultAdhocStep();
            _currentStep = addedStep;
            _checklistsManager.AddNewStepAtIndex(addedStep, previousStep.StepIndex);
        }

        public void OnAddNextStepButtonPressed()
        {
            ChecklistStep previousStep = _currentStep;
            // Inserts after the current step: with a current StepIndex of 2, the default step goes
            // in at index 3.
            var addedStep = _checklistsManager.GetDefaultAdhocStep();
            _currentStep = addedStep;
            _checklistsManager.AddNewStepAtIndex(addedStep, previousStep.StepIndex + 1);
        }
        #endregion AdhocSteps


        #region AttachedComments

        /// <summary>
        /// Set the GUID of the session comment that has just been uploaded as the attached comment to the displayed step by calling the appropriate method in ChecklistStep
        /// </summary>
        /// <param name="commentGUID">The GUID of the Session comment to set as this steps attached comment.</param>
        private void SetCurrentStepAttachedSessionComment(Guid commentGUID)
        {
            if(commentGUID != Guid.Empty)
            {
                _currentStep.SetAttachedSessionCommentGUID(commentGUID.ToString());
            }
            else
            {
                Debug.LogWarning("On Session comment complete returned an empty comment GUID");
            }

            // Runs whether or not a GUID was attached, so after every upload the comments UI is
            // closed and its view button re-evaluated.
            _stepCommentsPanel.OnCommentGUIDSavedToStep();
        }

        /// <summary>
        /// Jumps to the newly added step only when this panel's own GameObject is active;
        /// activeSelf ignores whether its parents are shown.
        /// </summary>
        private void OnChecklistStepAdded(ChecklistStep newStep)
        {
            if (this.gameObject.activeSelf)
            {
                SetCurrentStep(newStep.StepIndex);
            }
        }

        private void OnChecklistStepRemoved()
        {
        }

        #endregion AttachedComments 

        #region ChecklistSteps  
        /// <summary>
        /// initialIndex must be a valid index into checklist.Steps. SetCurrentStep sets the step
        /// and index again.
        /// </summary>
        public void DisplayChecklist(Checklist checklist, int initialIndex)
        {
            _checklist = checklist;
            _currentStep = checklist.Steps[initialIndex];
            _currentStepIndex = initialIndex;
            SetCurrentStep(initialIndex);
        }

        private void SetCurrentStep(int index)
        {
            // Ensures the manager and pages exist when a step is shown before Start has run.
            Initialise();

            _currentStepIndex = index;
            _currentStep = _checklist.Steps[index];
            _stepDetailsPanel.UpdateInterfaceForStep(_currentStep);
            _stepCommentsPanel.UpdateInterfaceForStep(_currentStep);
            _stepPartsPanel.UpdateInterfaceForStep(_currentStep);

            _currentStepText.text = _currentStep.GetStepNumberText();
            
            // Only an Undefined step lets the toggle group have every toggle off. This is set
            // before SetTogglesFromStepStatus, which switches all toggles off before turning one
            // on.
            _statusToggleGroup.allowSwitchOff = _currentStep.StepStatus == StepStatus.Undefined;
            SetTogglesFromStepStatus(_currentStep.StepStatus);

            SetStepChangeButtonInteractableStates();

            EvaluateStatusBlockingPanel();

            // The manager is told last, after every part of this panel shows the new step.
            _checklistsManager.NotifyCurrentStepChanged(_currentStep);
        }

        /// <summary>
        /// Only edits to the displayed step matter. The blocking panel, the comments page and the
        /// parts page refresh on every client. A non-host writes no status or text from this panel,
        /// so for it the toggles, the details page and the step number text are also rewritten from
        /// the edited step; the comments page is refreshed a second time in that branch.
        /// </summary>
        private void OnStepEdited(ChecklistStep editedStep)
        {
            if(editedStep == _currentStep)
            {
                EvaluateStatusBlockingPanel();
                _stepCommentsPanel.UpdateInterfaceForStep(editedStep);
                if (!_isHost)
                {
                    SetTogglesFromStepStatus(editedStep.StepStatus);
                    _stepDetailsPanel.UpdateInterfaceForStep(editedStep);
                    _stepCommentsPanel.UpdateInterfaceForStep(editedStep);
                    _currentStepText.text = editedStep.GetStepNumberText();
                }

                _stepPartsPanel.UpdateInterfaceForStep(editedStep);
            }
        }

        /// <summary>
        /// The blocking panel is shown whenever the step has no pin definition; hosts are told to
        /// place one, and others are told none exists.
        /// </summary>
        private void EvaluateStatusBlockingPanel()
        {
            _statusBlockingPanel.gameObject.SetActive(!_currentStep.HasPinDefinition());
            _statusBlockingText.text = _isHost ? "Place a Pin to modify Status" : "No Pin has been placed";
        }

        /// <summary>
        /// Re-derives allowSwitchOff for the new status before writing it to the step, matching
        /// SetCurrentStep.
        /// </summary>
        private void SetStepStatus(StepStatus stepStatus)
        {
            _statusToggleGroup.allowSwitchOff = stepStatus == StepStatus.Undefined;
            _currentStep.SetStepStatus(stepStatus);
        }

        /// <summary>
        /// A status outside the four cases leaves every toggle off.
        /// </summary>
        private void SetTogglesFromStepStatus(StepStatus stepStatus)
        {
            _statusToggleRed.isOn = false;
            _statusToggleOrange.isOn = false;
            _statusToggleGreen.isOn = false;
            _statusToggleUndefined.isOn = false;
            switch (stepStatus)
            {
                case StepStatus.Red:
                    _statusToggleRed.isOn = true;
                    break;
                case StepStatus.Orange:
                    _statusToggleOrange.isOn = true;
                    break;
                case StepStatus.Green:
                    _statusToggleGreen.isOn = true;
                    break;
                case StepStatus.Undefined:
                    _statusToggleUndefined.isOn = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignoring isOn false skips the event a toggle raises when another toggle in the group
        /// turns on; non-hosts never write status.
        /// </summary>
        public void ToggleRedValueChanged(bool isOn)
        {
            if (isOn && _isHost)
            {
                SetStepStatus(StepStatus.Red);
            }
        }

        public void ToggleOrangeValueChanged(bool isOn)
        {
            if (isOn && _isHost)
            {
                SetStepStatus(StepStatus.Orange);
            }
        }

        public void ToggleGreenValueChanged(bool isOn)
        {
            if (isOn && _isHost)
            {
                SetStepStatus(StepStatus.Green);
            }
        }

        public void ToggleUndefinedValueChanged(bool isOn)
        {
            if (isOn && _isHost)
            {
                SetStepStatus(StepStatus.Undefined);
            }
        }

        /// <summary>
        /// Does nothing at the first step.
        /// </summary>
        public void StepBackButtonPressed()
        {
            if (_currentStepIndex > 0)
            {
                SetCurrentStep(_currentStepIndex - 1);
            }
        }

        /// <summary>
        /// Does nothing at the last step; with 4 steps, moving forward stops at index 3.
        /// </summary>
        public void StepForwardButtonPressed()
        {
            if (_currentStepIndex < (_checklist.Steps.Count - 1))
            {
                SetCurrentStep(_currentStepIndex + 1);
            }
        }

        /// <summary>
        /// Example: with 5 steps at index 4, back is interactable and forward is not; if the host
        /// is in adhoc mode, forward is hidden and the add-next button is shown instead.
        /// OnAdhocCreationModeChanged writes the same add-next button, so whichever of the two ran
        /// last decides its visibility.
        /// </summary>
        private void SetStepChangeButtonInteractableStates()
        {
            bool isAtLastStep = _currentStepIndex == (_checklist.Steps.Count - 1);
            bool showAddStepButton = isAtLastStep && _isHost && _checklistsManager.IsAdhocCreationMode;

            _stepBackButton.interactable = _currentStepIndex > 0;
            _stepForwardButton.interactable = _currentStepIndex < (_checklist.Steps.Count - 1);

            _stepForwardButton.gameObject.SetActive(!showAddStepButton);
            _addNextStepButton.gameObject.SetActive(showAddStepButton);
        }

        #endregion ChecklistSteps

        #region StepInterfaceGroups

        public void OnStepDetailsPanelButtonPressed()
        {
            SetStepInterfaceMode(StepInterfaceMode.Details);
        }

        public void OnStepCommentsPanelButtonPressed()
        {
            SetStepInterfaceMode(StepInterfaceMode.Comments);
        }

        public void OnStepPartsPanelButtonPressed()
        {
            SetStepInterfaceMode(StepInterfaceMode.Parts);
        }

        /// <summary>
        /// Exactly one page is active after this; the tab graphics are then matched to the same
        /// mode.
        /// </summary>
        private void SetStepInterfaceMode(StepInterfaceMode interfaceMode)
        {
            _currentInterfaceMode = interfaceMode;
            _stepDetailsPanel.SetActive(interfaceMode == StepInterfaceMode.Details);
            _stepCommentsPanel.SetActive(interfaceMode == StepInterfaceMode.Comments);
            _stepPartsPanel.SetActive(interfaceMode == StepInterfaceMode.Parts);

            FixPanelTabGraphics();
        }

        private void FixPanelTabGraphics()
        {
            _stepDetailsPanel.TabGraphic.SetActive(_currentInterfaceMode == StepInterfaceMode.Details);
            _stepCommentsPanel.TabGraphic.SetActive(_currentInterfaceMode == StepInterfaceMode.Comments);
            _stepPartsPanel.TabGraphic.SetActive(_currentInterfaceMode == StepInterfaceMode.Parts);
        }

        #endregion StepInterfaceGroups

        #region ForcedWrite
        /// <summary>
        /// Writes the details page's description field to the step. It is skipped before any step
        /// is shown and on non-host clients, and it serves as the dictation completion callback.
        /// </summary>
        public void ForceStepDescriptionWrite()
        {
            if (_currentStep != null && _isHost)
            {
                _currentStep.SetDescription(_stepDetailsPanel.DescriptionInputText);
            }
        }

        /// <summary>
        /// Applies the same rule to the comment field; the comments page calls it on end edit, for
        /// dictation and when a predefined response is picked.
        /// </summary>
        public void ForceStepCommentWrite()
        {
            if (_currentStep != null && _isHost)
            {
                _currentStep.SetComment(_stepCommentsPanel.CommentText);
            }
        }
        #endregion ForcedWrite

        /// <summary>
        /// Only records the GUID; if two uploads finish before the next Update, only the later GUID
        /// is attached.
        /// </summary>
        public void CommentUploadCompleted(Guid commentGUID)
        {
            _updateStepNextFrame = true;
            _uploadedCommentGUID = commentGUID;
        }
        public void CancelDictation()
        {
            _dictationPanel.ClosePanel();
        }
    }
}
