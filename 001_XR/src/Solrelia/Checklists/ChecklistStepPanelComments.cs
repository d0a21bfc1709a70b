/*
 * Runs the comments tab of a step. It covers the step's text comment, buttons that start picture,
 * video or audio session comments through the comments view model, a button that opens the
 * attached session comment, and a list of predefined responses. Starting a recording subscribes to
 * the view model's upload completion; when that fires, the GUID goes to the step panel, which
 * attaches it to the step a frame later and calls OnCommentGUIDSavedToStep. Comment text reaches
 * the step only through the step panel's ForceStepCommentWrite. Response buttons are pooled and
 * reused across steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Solrelia.Checklists;
using UnityEngine;
using UnityEngine.UI;
using XR.Comments;
using XR.External;
using XR.MultiUserClient;
using static TMPro.TMP_InputField;

namespace Solrelia.Checklists
{
    public class ChecklistStepPanelComments : ChecklistStepPanelPage
    {
        [Header("Step Comment")]
        [SerializeField] GameObject _textCommentInputGroup = null;
        [SerializeField] TMP_InputField _commentInputField = null;
        [SerializeField] Button _viewCommentButton = null;
        [SerializeField] TextMeshProUGUI _viewCommentButtonText = null;
        [SerializeField] HorizontalLayoutGroup _stepCommentLayoutGroup = null;

        [Header("Predefined Comment Responses")]
        [SerializeField] GameObject _predefinedCommentResponsesGroup = null;
        [SerializeField] GameObject _predefinedResponsesToggle = null;
        [SerializeField] GameObject _predefinedResponsesToggleOnGraphic = null;
        [SerializeField] Transform _predefinedResponseButtonParent = null;
        [SerializeField] StepPredefinedCommentResponseButton _predefinedResponseButtonPrefab = null;
        /// <summary>
        /// The responses shown as buttons for every step.
        /// </summary>
        [SerializeField] List<string> _exampleResponses = null;

        [Header("Debug")]
        [SerializeField] bool _debugHasResponses = true;

        /// <summary>
        /// Grows to the largest response count seen and never shrinks; unused buttons are only
        /// deactivated.
        /// </summary>
        private List<StepPredefinedCommentResponseButton> _instantiatedPredefinedResponseButtons = new List<StepPredefinedCommentResponseButton>();

        CommentsViewModel _commentsVM;

        bool _showingPredefinedResponses;
        public string CommentText => _commentInputField.text;

        /// <summary>
        /// base.Initialise sets _hasInitialised, so later calls skip everything. The starting input
        /// state comes from the network client's presenter flag, while later changes come from the
        /// manager's HostStatusChanged event.
        /// </summary>
        public override void Initialise(ChecklistStepPanel stepPanel)
        {
            if (!_hasInitialised)
            {
                base.Initialise(stepPanel);
                _commentsVM = ApplicationManager.Instance.CommentsVM;

                _checklistsManager.HostStatusChanged += OnHostStatusChanged;

                OnHostStatusChanged(BaseNetworkClientMain.Instance.IsPresenter);
                SetShowingPredefinedResponsesState(false);
            }
        }

        /// <summary>
        /// Restarts the layout fix each time the tab is shown; coroutines can only start on an
        /// active object.
        /// </summary>
        void OnEnable()
        {
            FixLayout();
        }

        // Called from the Checklists Manager event for when the host status changes
        public void OnHostStatusChanged(bool isHost)
        {
            // Both flags are set so that a non-host can neither type into nor select the field.
            _commentInputField.readOnly = !isHost;
            _commentInputField.interactable = isHost;
        }
        public override void UpdateInterfaceForStep(ChecklistStep step)
        {
            // The base call sets _currentStep first, and SetCommentButtonState and the response
            // rows read it.
            base.UpdateInterfaceForStep(step);
            _commentInputField.text = step.Comment;
            SetCommentButtonState();
            EnsureCorrectStepPredefinedResponseRows(_exampleResponses);
        }

        public void ResetInterface()
        {
            SetShowingPredefinedResponsesState(false);
        }

        #region Comments

        /// <summary>
        /// The passed text is not used; ForceStepCommentWrite reads the field itself and only
        /// writes for the host.
        /// </summary>
        public void OnChecklistCommentInputFieldEndEdit(string commentText)
        {
            _stepPanel.ForceStepCommentWrite();
        }

        /// <summary>
        /// The comments panel opens even when a recording or save is already running; in that case
        /// nothing else happens. A review in progress is ended by turning playback off before
        /// entering record mode, and host changes are then blocked through ApplicationManager.
        /// </summary>
        public void CommentsScreenshot()
        {
            ShowCommentsPanel();

            if(_commentsVM.CurrentCommentingState == CommentingState.Recording || _commentsVM.CurrentCommentingState == CommentingState.Saving)
            {
                return;
            }

            if (_commentsVM.CurrentCommentingState == CommentingState.Reviewing)
            {
                _commentsVM.PlaybackMode(false);
            }

            OnEnterCommentRecordMode();
            _commentsVM.PictureComment();

            ApplicationManager.Instance.CanChangeHost = false;
        }

        /// <summary>
        /// Same sequence as CommentsScreenshot, but starts a video comment.
        /// </summary>
        public void CommentsVideo()
        {
            ShowCommentsPanel();

            if (_commentsVM.CurrentCommentingState == CommentingState.Recording || _commentsVM.CurrentCommentingState == CommentingState.Saving)
            {
                return;
            }

            if (_commentsVM.CurrentCommentingState == CommentingState.Reviewing)
            {
                _commentsVM.PlaybackMode(false);
            }

            OnEnterCommentRecordMode();
            _commentsVM.VideoComment();

            ApplicationManager.Instance.CanChangeHost = false;
        }

        /// <summary>
        /// Same sequence, but starts an audio comment.
        /// </summary>
        public void CommentsAudio()
        {
            ShowCommentsPanel();

            if (_commentsVM.CurrentCommentingState == CommentingState.Recording || _commentsVM.CurrentCommentingState == CommentingState.Saving)
            {
                return;
            }

            if (_commentsVM.CurrentCommentingState == CommentingState.Reviewing)
            {
                _commentsVM.PlaybackMode(false);
            }

            OnEnterCommentRecordMode();
            _commentsVM.AudioComment();

            ApplicationManager.Instance.CanChangeHost = false;
        }

        /// <summary>
        /// The step panel's ForceStepCommentWrite is passed to the dictation panel as the callback
        /// for this field.
        /// </summary>
        public void OnTextCommentDictateButtonPressed()
        {
            _stepPanel.DictationPanel.StartDictationForInputField(_commentInputField.GetComponent<XR.UI.BaseTSInputField>(), _stepPanel.ForceStepCommentWrite);
        }

        private void ShowCommentsPanel()
        {
            if(BaseCommentsPanel.Instance.gameObject.activeInHierarchy == false)
            {
                BaseCommentsPanel.Instance.SetPanelIsShowing(true);
            }
        }

        /// <summary>
        /// Each call adds one more subscription; OnSessionCommentUploadCompleted removes one when
        /// an upload finishes.
        /// </summary>
        private void OnEnterCommentRecordMode()
        {
            Debug.LogWarning("Entered comment record mode from Checklist Step Panel");
            _commentsVM.SetRecordModeState(true);
            _commentsVM.CommentUploadCompleted += OnSessionCommentUploadCompleted;
        }

        /// <summary>
        /// Refuses while recording or saving. Only the comment in the first tuple item is used, and
        /// it is handed to the view model for viewing; because this is async void, callers cannot
        /// await it.
        /// </summary>
        public async void OnViewAttachedSessionCommentButtonPressed()
        {
            if (_commentsVM.CurrentCommentingState == CommentingState.Recording || _commentsVM.CurrentCommentingState == CommentingState.Saving)
            {
                return;
            }
            Debug.LogWarning("Requesting view of session comment with GUID " + _currentStep.AttachedSessionCommentGUID);
            // Awaits the async fetch, so the frame is not blocked while the comment
            // arrives.
            var returnTup = await WebClientManager.Instance.GetCommentAsync(_currentStep.AttachedSessionCommentGUID);
            SessionComment commentToView = returnTup.Item1;
            Debug.LogWarningFormat("Got comment with author = {0}, sessionName = {1}", commentToView.Author, commentToView.SessionName);
            Debug.LogError("ChecklistsStepPanelComments was doing some call to MenuRowComments here");
            _commentsVM.AcquireCommentToView(commentToView);
        }

        /// <summary>
        /// Unsubscribes itself, so each record session forwards one upload.
        /// </summary>
        private void OnSessionCommentUploadCompleted(Guid commentGUID)
        {
            Debug.LogWarning("In OnSessionCommentCompleted with comment GUID = " + commentGUID.ToString());
            _stepPanel.CommentUploadCompleted(commentGUID);
            _commentsVM.CommentUploadCompleted -= OnSessionCommentUploadCompleted;
        }

        /// <summary>
        /// The step panel calls this after the GUID is stored, so the button now sees the attached
        /// comment.
        /// </summary>
        public void OnCommentGUIDSavedToStep()
        {
            _commentsVM.CloseAfterUploadFinished();
            SetCommentButtonState();
        }

        // Check whether currentStep has a session comment GUID
        private void SetCommentButtonState()
        {
            // Null, empty and the string form of Guid.Empty all count as no attached comment.
            bool hasComment = !string.IsNullOrEmpty(_currentStep.AttachedSessionCommentGUID) && _currentStep.AttachedSessionCommentGUID != Guid.Empty.ToString();

            _viewCommentButton.interactable = hasComment;
            _viewCommentButtonText.text = hasComment ? "View Attached Comment" : "No Attached Comment"; 
        }
        #endregion Comments

        #region PredefinedResponses

        public void OnPredefinedResponsesButtonPressed()
        {
            SetShowingPredefinedResponsesState(!_showingPredefinedResponses);
        }

        /// <summary>
        /// The text input and the response list are never shown together. Rows are rebuilt only
        /// when the list opens, and only if _debugHasResponses is set.
        /// </summary>
        private void SetShowingPredefinedResponsesState(bool showPredefinedResponses)
        {
            if(showPredefinedResponses && _debugHasResponses)
            {
                EnsureCorrectStepPredefinedResponseRows(_exampleResponses);
            }
            _showingPredefinedResponses = showPredefinedResponses;

            _predefinedResponsesToggleOnGraphic.SetActive(showPredefinedResponses);
            _textCommentInputGroup.SetActive(!showPredefinedResponses);
            _predefinedCommentResponsesGroup.SetActive(showPredefinedResponses);
        }

        /// <summary>
        /// responses must not be null. Example: with 3 responses and 5 pooled buttons, buttons 0 to
        /// 2 are configured and shown and buttons 3 and 4 are hidden; with only 2 pooled buttons,
        /// one more is first instantiated under the parent. Each button receives the step's current
        /// comment along with its response.
        /// </summary>
        private void EnsureCorrectStepPredefinedResponseRows(List<string> responses)
        {
            // Debug
            _predefinedResponsesToggle.SetActive(_debugHasResponses);
            int counter = 0;
            foreach (string response in responses)
            {
                if(counter >= _instantiatedPredefinedResponseButtons.Count)
                {
                    _instantiatedPredefinedResponseButtons.Add(Instantiate(_predefinedResponseButtonPrefab, _predefinedResponseButtonParent));
                }
                _instantiatedPredefinedResponseButtons[counter].SetLinkedResponse(response, this, _currentStep.Comment);
                _instantiatedPredefinedResponseButtons[counter].gameObject.SetActive(true);
                counter++;
            }

            if(counter < _instantiatedPredefinedResponseButtons.Count)
            {
                for (int i = counter; i <= _instantiatedPredefinedResponseButtons.Count-1; i++)
                {
                    _instantiatedPredefinedResponseButtons[i].gameObject.SetActive(false);
                }
            }

        }

        /// <summary>
        /// The field is set before ForceStepCommentWrite because that method reads the field. On a
        /// non-host the step's comment stays unchanged, so the selected states still reflect the
        /// old comment.
        /// </summary>
        public void PredefinedResponseSelected(string response)
        {
            _commentInputField.text = response;
            _stepPanel.ForceStepCommentWrite();
            UpdatePredefinedResponseRowSelectedStates();
        }

        private void UpdatePredefinedResponseRowSelectedStates()
        {
            foreach (var responseButton in _instantiatedPredefinedResponseButtons)
            {
                responseButton.EvaluateSelectedState(_currentStep.Comment);
            }
        }

        #endregion PredefinedResponses 

        public void FixLayout()
        {
            StartCoroutine(FixStepCommentDisplay());
        }

        /// <summary>
        /// Setting spacing to 0, then back to 5 after the frame ends, makes the layout group lay
        /// out the comment row again.
        /// </summary>
        IEnumerator FixStepCommentDisplay()
        {
            _stepCommentLayoutGroup.spacing = 0;
            yield return new WaitForEndOfFrame();
            _stepCommentLayoutGroup.spacing = 5;
        }  
    }
}
