/*
 * Runs the details tab. It shows the step's summary and description as read-only text, or, when
 * adhoc creation mode is on and this client is host, an editable summary group and description
 * field. Host changes and adhoc changes both lead to OnAdhocCreationModeChanged, which switches
 * between the two groups. Edits go straight to the step: the summary when its edit is accepted,
 * the description on end edit or when dictation completes. Each text change is followed by forced
 * layout rebuilds.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.UI;

namespace Solrelia.Checklists
{
    public class ChecklistStepPanelDetails : ChecklistStepPanelPage
    {
        [Header("Step Review Elements")]
        [SerializeField] GameObject _stepReviewGroup = null;
        [SerializeField] RectTransform _textParent = null;
        [SerializeField] TextMeshProUGUI _summaryText = null;
        [SerializeField] TextMeshProUGUI _descriptionText = null;

        [Header("Step Edit Elements")]
        [SerializeField] GameObject _stepEditGroup = null;
        [SerializeField] HorizontalLayoutGroup _editDescriptionLayoutGroup = null;
        [SerializeField] InputFieldEditGroup _stepSummaryEditGroup = null;
        [SerializeField] TMP_InputField _stepDescriptionInputField = null;

        public string DescriptionInputText => _stepDescriptionInputField.text;

        /// <summary>
        /// Subscribes once to both manager events and the summary edit group; the base call sets
        /// _hasInitialised.
        /// </summary>
        public override void Initialise(ChecklistStepPanel stepPanel)
        {
            if (!_hasInitialised)
            {
                base.Initialise(stepPanel);
                _checklistsManager.AdhocCreationModeChanged += OnAdhocCreationModeChanged;
                _checklistsManager.HostStatusChanged += OnHostStatusChanged;
                _stepSummaryEditGroup.ValueEditAccepted += OnStepSummaryChangeApplied;
            }
        }

        void OnEnable()
        {
            FixLayout();
        }

        /// <summary>
        /// Unsubscribes the same three handlers that Initialise added.
        /// </summary>
        private void OnDestroy()
        {
            _checklistsManager.AdhocCreationModeChanged -= OnAdhocCreationModeChanged;
            _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
            _stepSummaryEditGroup.ValueEditAccepted -= OnStepSummaryChangeApplied;
        }

        public override void UpdateInterfaceForStep(ChecklistStep step)
        {
            // The base call sets _currentStep, which the lines below read.
            base.UpdateInterfaceForStep(step);

            // Old layout text
            _summaryText.text = _currentStep.Summary;
            _descriptionText.text = _currentStep.Description;

            // Edit text
            _stepSummaryEditGroup.Text = _currentStep.Summary;
            _stepDescriptionInputField.text = _currentStep.Description;
            // Rebuilds now so the text parent fits the new text in this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_textParent);

            // Horizontal layout groups do not update visually until the next frame as they do not rebuild the layout immediately when the text changes
            // so force a rebuild at the end of the frame while this object is active
            if (this.gameObject.activeInHierarchy)
            {
                StartCoroutine(FixTextDisplayNextFrame());
            }
        }

        #region StepSummaryDescription

        /// <summary>
        /// Runs when the summary edit group accepts a value and writes it to the displayed step.
        /// </summary>
        private void OnStepSummaryChangeApplied(string summaryText)
        {
            _currentStep.SetSummary(summaryText);
        }

        // Called from base class event for when Adhoc Master/Viewer mode is changed
        public void OnAdhocCreationModeChanged(bool isAdhoc)
        {
            // Edit mode needs both adhoc mode and host status, so it is re-evaluated when either
            // changes.
            bool showEditMode = isAdhoc && _checklistsManager.IsHost;

            _stepReviewGroup.SetActive(!showEditMode);
            _stepEditGroup.SetActive(showEditMode);
        }

        /// <summary>
        /// The isHost argument is unused; OnAdhocCreationModeChanged reads host status from the
        /// manager.
        /// </summary>
        private void OnHostStatusChanged(bool isHost)
        {
            OnAdhocCreationModeChanged(_checklistsManager.IsAdhocCreationMode);
        }

        /// <summary>
        /// Passes ForceStepDescriptionWrite as the completion callback, so dictated text goes
        /// through the host check there.
        /// </summary>
        public void OnStepDescriptionDictateButtonPressed()
        {
            _stepPanel.DictationPanel.StartDictationForInputField(_stepDescriptionInputField.GetComponent<BaseTSInputField>(),
                _stepPanel.ForceStepDescriptionWrite);
        }

        /// <summary>
        /// Writes the field text straight to the step with no host check here; the field sits in
        /// the edit group, which is shown only for an adhoc host.
        /// </summary>
        public void OnStepDescriptionInputFieldEndEdit(string text)
        {
            _currentStep.SetDescription(text);
        }

        #endregion StepSummaryDescription

        public void FixLayout()
        {
            StartCoroutine(FixStepDescriptionDisplay());
        }

        /// <summary>
        /// Waits for the end of the frame so the horizontal layout groups have updated, then
        /// rebuilds the text parent again.
        /// </summary>
        IEnumerator FixTextDisplayNextFrame()
        {
            yield return new WaitForEndOfFrame();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_textParent);
        }

        /// <summary>
        /// Dropping spacing to 0 and restoring 5 after the frame makes the description row lay out
        /// again.
        /// </summary>
        IEnumerator FixStepDescriptionDisplay()
        {
            _editDescriptionLayoutGroup.spacing = 0;
            yield return new WaitForEndOfFrame();
            _editDescriptionLayoutGroup.spacing = 5;
        }
    }
}
