/*
 * Drives the comment panel's pages, tabs and placement toggles for the interaction menu.
 * Initialise subscribes to menu mode changes, so the panel is available only in compound, plant
 * and integrated modes when a comments license exists, and then opens the comment listing.
 * SetInterfaceState is the hub: it suppresses selections, shows one page and the matching tab
 * image, records whether the review tab is current, and then calls the base version. The three
 * placement toggles map onto the application's part-select, part-attach and sticky-note modes, and
 * can share an interaction toggle group by key. DestroyPanel undoes the menu subscription.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.UI;
using XR.ProductionLayout;
using Solrelia;
using Solrelia.InteractionMenu;

namespace XR.Comments
{
    public class CommentsPanel : BaseCommentsPanel
    {
        [SerializeField]
        private Image _reviewPageTabImage;

        [SerializeField]
        private Image _recordPageTabImage;

        [SerializeField]
        private ButtonBehaviour _reviewPageTabButton;

        [SerializeField]
        private ButtonBehaviour _videoCommentRecordButton;

        [SerializeField]
        private InteractionMenuToggle _partSelectToggle;

        [SerializeField]
        private InteractionMenuToggle _partAttachToggle;

        [SerializeField]
        private InteractionMenuToggle _stickyNoteToggle;

        [SerializeField]
        private CommentsSettingsPanel _commentsSettingsPanel;

        [SerializeField]
        private QuestionDialogViewModel _questionDialog;

        [SerializeField] 
        private ProgressPanelViewModel _progressPanel;

        [SerializeField] 
        private ErrorPanelViewModel _errorPanel;

        [Header("Audio Comment Button")]
        [SerializeField]
        private Image _audioButtonIconImage;

        [SerializeField]
        private Sprite _audioCommentAvailableSprite;

        [SerializeField]
        private Sprite _audioCommentUnavailableSprite;

        /// <summary>
        /// True while a comment is being listed or viewed. Tab presses and the blocking panel read
        /// it, and SetInterfaceState keeps it current.
        /// </summary>
        private bool _inReviewTab = true;

        // Public Properties
        protected override ITSToggle PartAttachTSToggle => _partAttachToggle;
        /// <summary>
        /// The attach and select properties each return their own toggle, so PartAttachTSToggle is
        /// the part-attach toggle and PartSelectTSToggle is the part-select toggle.
        /// </summary>
        protected override ITSToggle PartSelectTSToggle => _partSelectToggle;
        protected override ITSToggle StickyNoteTSToggle => _stickyNoteToggle;
        public ProgressPanelViewModel ProgressPanel => _progressPanel;
        public ErrorPanelViewModel ErrorPanel => _errorPanel;
        /// <summary>
        /// Read from the linked Unity toggle, so it reports that toggle's current on state.
        /// </summary>
        public bool PartAttachToggleOn => _partAttachToggle.LinkedToggle.isOn;
        public bool StickyNoteToggleOn => _stickyNoteToggle.LinkedToggle.isOn;
        /// <summary>
        /// Write-only; a true value makes the next switch to the comment listing refresh it.
        /// </summary>
        public bool ShouldRefreshCommentsListing { set => _shouldRefreshCommentsListing = value; }

        #region Public Method Calls

        public override void Initialise(CommentsViewModel commentsVM)
        {
            // A repeat call returns before subscribing, so this method never subscribes to
            // MenuModeChanged twice.
            if (_hasInitialised)
            {
                return;
            }

            base.Initialise(commentsVM);

            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            // Applies the current menu mode at once, because the event only reports later changes.
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
            
            SetInterfaceState(InterfaceState.CommentListing);
            
            //Set the Error Panel close action for custom behaviour
            _errorPanel.SetCloseAction(() =>
            {
                // Closing the error panel also switches the placement toggles off.
                ClearMenuToggles();
            });
        }

        public override void DestroyPanel()
        {
            // Only an initialised panel has subscribed, so only it unsubscribes.
            if (_hasInitialised)
            {
                InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            }

            base.DestroyPanel();
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _partSelectToggle.SetInteractionToggleGroupKey(activeActionKey);
            _partAttachToggle.SetInteractionToggleGroupKey(activeActionKey);
            _stickyNoteToggle.SetInteractionToggleGroupKey(activeActionKey);
            // The same key is set on each toggle and then used to register all three in one group
            // with the interaction menu manager.
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(activeActionKey, new System.Collections.Generic.List<InteractionMenuToggle>() { _partSelectToggle, _partAttachToggle, _stickyNoteToggle });
        }
        
        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // The key must match the one passed to EstablishActionGroupLinking for the three
            // toggles to leave that group.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, new System.Collections.Generic.List<InteractionMenuToggle>() { _partSelectToggle, _partAttachToggle, _stickyNoteToggle });
        }

        #endregion

        #region Event Calls

        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            bool enableMenu = false;
            
            // Any other mode leaves enableMenu false; the three listed modes take the comments
            // license flag.
            switch (newMenuMode)
            {
                case InteractionMenuMode.COMPOUND:
                case InteractionMenuMode.PLANT:
                case InteractionMenuMode.INTEGRATED: enableMenu = BaseLicensingManager.Instance.CommentsLicense; break;
            }
            
            SetPanelIsAvailable(enableMenu);
        }
        
        #endregion
        
        protected override void SetCommentsBlockingPanel(bool canWriteComments)
        {
            // Warns only when write permission is lost while a comment is still unfinished.
            if (!canWriteComments && HasIncompleteComment)
            {
                _errorPanel.ShowError("Comments Permissions", "Permission to write comments has been revoked.", true);
            }
            
            //Review tab is displayed in place of bar with blocking icon so it makes more sense if you can select it
            base.SetCommentsBlockingPanel(_inReviewTab | canWriteComments);
        }
        
        public override void SetInterfaceStateForCommentCreation(CommentType type)
        {
            // Starting comment creation opens the panel first if it is hidden.
            if (!IsShowing)
            {
                SetPanelIsShowing(true);
            }
            
            base.SetInterfaceStateForCommentCreation(type);
        }
    
        public override void RequestComment(SessionComment comment)
        {
            // The settings panel is closed so it does not stay over the requested comment.
            _commentsSettingsPanel.SetPanelIsShowing(false);
            base.RequestComment(comment);
        }

        public override void SetAudioCommentAvailable(bool isAvailable)
        {
            base.SetAudioCommentAvailable(isAvailable);
            // Reads the field after the base call has updated it, so the icon matches the new
            // availability.
            _audioButtonIconImage.sprite = _audioCommentAvailable ? _audioCommentAvailableSprite : _audioCommentUnavailableSprite;
        }

        public override void SetInterfaceState(InterfaceState state)
        {
            // Selections are ignored on every state change; only SelectRecordType turns them back
            // on below.
            BaseCommentsManager.Instance.IgnoreSelections(true);
            // While the current state is the listing, an active part-select toggle is switched off
            // before any new state is applied.
            if (_currentInterfaceState == InterfaceState.CommentListing && _partSelectToggle.LinkedToggle.isOn)
            {
                _partSelectToggle.SetToggleState(false, false);
            }

            bool tabActive = false;

            switch (state)
            {
                case InterfaceState.SelectRecordType:
                    //Back buttons will always try register some type of selection, so they are briefly ignored here to prevent that
                    BaseCommentsManager.Instance.IgnoreSelections(false);
                    break;
                case InterfaceState.StartRecording:
                    _startRecordingCommentTypeIndicatorImage.sprite = CommentsVM.GetSpriteForCommentType(CommentsVM.CurrentCommentType);
                    _startRecordingHintText.text = CommentsVM.GetStartRecordingHintText(CommentsVM.CurrentCommentType);
                    break;
                case InterfaceState.Recording:
                    _recordingInProgressPage.DisplayProgress(CommentsVM.CurrentCommentType);
                    break;
                case InterfaceState.CommentListing:
                    // The listing is fetched on first display and again whenever a refresh was
                    // requested.
                    if (!_initialCommentsListingAcquired || _shouldRefreshCommentsListing)
                    {
                        RefreshCommentsListing(true);
                    }
                    tabActive = true;
                    break;
                
                case InterfaceState.ViewingComment:
                    tabActive = true;
                    break;
            }
            
            // One page is shown per state. ReviewBeforeSubmission uses the review page but leaves
            // tabActive false, so the record tab image stays shown.
            _commentsListingPage.SetPageActive(state == InterfaceState.CommentListing);
            _selectRecordTypePage.SetActive(state == InterfaceState.SelectRecordType);
            _startRecordingPage.SetActive(state == InterfaceState.StartRecording);
            _recordingInProgressPage.gameObject.SetActive(state == InterfaceState.Recording);
            _reviewCommentPage.SetPageActive(state == InterfaceState.ViewingComment || state == InterfaceState.ReviewBeforeSubmission);
            _reviewPageTabImage.enabled = tabActive;
            _recordPageTabImage.enabled = !tabActive;
            // The review tab cannot be pressed while a recording is in progress.
            _reviewPageTabButton.interactable = state != InterfaceState.Recording;
            
            // Stored before calling the base version, so _inReviewTab already matches the new
            // state during that call.
            _inReviewTab = tabActive;
            
            base.SetInterfaceState(state);
        }

        public void SpectateCommentRequested()
        {
        }

        public void StopSpectatingCommentRequested()
        {
        }

        protected override void PresentLeavingRecordingQuestion(Action leaveRecordingAction)
        {
            // Only Yes runs leaveRecordingAction; No is given no action.
            _questionDialog.Show("Do you want to discard this Comment?", EDialogButtons.YesNo, leaveRecordingAction, null, null);
        }
        
        public override void OnReviewPageTabButtonPressed()
        {
            // A press on the tab that is already current does nothing.
            if (_inReviewTab)
            {
                return;
            }

            base.OnReviewPageTabButtonPressed();
        }

        public override void OnRecordPageTabButtonPressed()
        {
            if (!_inReviewTab)
            {
                return;
            }
            
            // Leaving the review tab also closes the settings panel.
            _commentsSettingsPanel.SetPanelIsShowing(false);

            base.OnRecordPageTabButtonPressed();
        }

        // Methods
        protected override void SetRecordMode(RecordMode mode, bool isOn)
        {
            // Any mode value not listed here is ignored.
            switch (mode)
            {
                case RecordMode.Select:
                    ApplicationManager.Instance.SetCommentsPartSelectMode(isOn);
                    break;
                case RecordMode.Attach:
                    ApplicationManager.Instance.SetCommentsPartAttachMode(isOn);
                    break;
                case RecordMode.StickyNote:
                    ApplicationManager.Instance.SetCommentsStickyNoteMode(isOn);
                    break;
            }
        }

        #region Button Calls
        
        public override void ListingPanelCommentSelected(SessionComment comment)
        {
            // As in RequestComment, the settings panel is closed before the base handles the
            // selection.
            _commentsSettingsPanel.SetPanelIsShowing(false);
            base.ListingPanelCommentSelected(comment);
        }

        public void OnSettingsButtonPressed()
        {
            _commentsSettingsPanel.SetPanelIsShowing(true);
        }
        
        #endregion
    }
}
