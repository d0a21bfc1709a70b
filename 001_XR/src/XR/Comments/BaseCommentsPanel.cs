/*
 * Abstract base for the comments panel, built as a state machine over InterfaceState that routes
 * between the listing, type selection, recording, review and viewing pages. Subclasses decide what
 * each state shows by overriding SetInterfaceState, and they supply the three menu toggles,
 * record-mode handling and the leave-recording prompt. Initialise must run once: it publishes the
 * static Instance, links the view model and child pages, and subscribes to network events, and
 * DestroyPanel undoes those subscriptions. In the creation flow, a type button calls
 * StartCommentCreation, then Review*CommentSubmission shows the result, and accept or reject
 * returns to type selection. In the viewing flow, RequestComment asks the view model for a comment
 * and Display*Comment shows it in the ViewingComment state.
 */
using XR.UI;
using XR.MediaCapture;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Dictation;
using XR.External;
using XR.MultiUserClient;
using XRServer;


namespace XR.Comments
{
    public abstract class BaseCommentsPanel : BasePanelBehaviour
    {
        [Header("Comments Panel Specific Fields")]
        [SerializeField] protected CommentsListingInterface _commentsListingPage;
        [SerializeField] protected GameObject _selectRecordTypePage;
        [SerializeField] protected GameObject _startRecordingPage;
        [SerializeField] protected CommentsRecordingInterface _recordingInProgressPage;
        [SerializeField] protected CommentsReviewInterface _reviewCommentPage;
        [SerializeField] protected Image _startRecordingCommentTypeIndicatorImage;
        [SerializeField] protected TMP_Text _startRecordingHintText;

        [Header("Overlay Panels")]
        [SerializeField] private GameObject _passiveUserRecordBlockingPanel;
        [SerializeField] private DictationPanel _dictationPanel;

        /// <summary>
        /// Set by InitialiseInstance. The cast there throws unless the runtime object is a
        /// CommentsPanel.
        /// </summary>
        public static CommentsPanel Instance { get; private set; }
        public CommentsViewModel CommentsVM => _commentsVM;
        public string CommentInputFieldText => _reviewCommentPage.CommentInputFieldText;
        public SessionComment CurrentViewingComment => _reviewCommentPage.CurrentViewingComment;
        public bool EditingExistingComment => _reviewCommentPage.EditingExistingComment;
        public DictationPanel DictationPanel => _dictationPanel;

        /// <summary>
        /// True only while a new comment is part way through creation: start, recording or review
        /// before submission. Listing, viewing, type selection and None all count as having nothing
        /// pending.
        /// </summary>
        public bool HasIncompleteComment
        {
            get
            {
                switch (_currentInterfaceState)
                {
                    case InterfaceState.StartRecording:
                    case InterfaceState.Recording:
                    case InterfaceState.ReviewBeforeSubmission:
                        return true;
                    default: return false;
                }
            }
        }

        public InterfaceState CurrentInterfaceState
        {
            get => _currentInterfaceState;
            // The setter goes through SetInterfaceState so that subclass overrides and the
            // blocking-panel refresh run on every change.
            set => SetInterfaceState(value);
        }

        /// <summary>
        /// With no network client present, writing is allowed. Otherwise the local user's
        /// permission decides.
        /// </summary>
        public bool CanWriteComments => BaseNetworkClientMain.Instance == null ||
                                        BaseNetworkClientMain.Instance.LocalUserBehaviour.CanWriteComments;

        private CommentsViewModel _commentsVM;
        /// <summary>
        /// Stays false until DisplayCommentsListing first runs. While it is false,
        /// SetPanelIsShowing in the listing state forces a refresh.
        /// </summary>
        protected bool _initialCommentsListingAcquired = false;
        /// <summary>
        /// Marks the listing as stale. SetInterfaceState and DisplayCommentsListing reset it to
        /// false, so callers that need it to survive a state change, such as CommentAccepted, set
        /// it after changing state.
        /// </summary>
        protected bool _shouldRefreshCommentsListing = false;
        protected bool _hasInitialised = false;
        
        protected InterfaceState _currentInterfaceState = InterfaceState.None;
        /// <summary>
        /// Only stored here, through SetAudioCommentAvailable.
        /// </summary>
        protected bool _audioCommentAvailable = true;

        /// <summary>
        /// Passed to the abstract SetRecordMode by the three toggle handlers; None is not passed by
        /// any code here.
        /// </summary>
        protected enum RecordMode
        {
            None,
            Select,
            Attach,
            StickyNote
        }

        public enum InterfaceState
        {
            SelectRecordType,                   // 0 select what type of comment to record
            StartRecording,                     // 1 start recording or create if not media comment type, cancel to select type page
            Recording,                          // 2 recording is in progress, stop to review or close to cancel
            ReviewBeforeSubmission,             // 3 review comment before submitting, accept or reject
            CommentListing,                     // 4 listing of comments for current curriculum item
            ViewingComment,                     // 5 viewing specific comment
            None                                // 6 no overlay shown
        }


        /// <summary>
        /// Starts true. As a result, the first OnPresenterStateChanged call from Initialise with a
        /// false value is treated as losing presenter status: it clears the toggles and destroys
        /// unsubmitted comments.
        /// </summary>
        private bool _isHost = true;

        
        protected abstract ITSToggle PartAttachTSToggle { get; }
        protected abstract ITSToggle StickyNoteTSToggle { get; }
        protected abstract ITSToggle PartSelectTSToggle { get; }
        
        /// <summary>
        /// Called from OnReviewPageTabButtonPressed with the action to run if the user agrees to
        /// leave. Whether and when that action runs is up to the subclass.
        /// </summary>
        protected abstract void PresentLeavingRecordingQuestion(Action leaveRecordingAction);
        protected abstract void SetRecordMode(RecordMode mode, bool isOn);

        public void InitialiseInstance()
        {
            Instance = (CommentsPanel)this;
        }

        /// <summary>
        /// Runs only once, and later calls are ignored even if they pass a different view model.
        /// Instance is set first because the view model and child pages receive it. The presenter
        /// handler is invoked immediately with the current status so the blocking overlay is
        /// correct before any event arrives. Both NotifyCommentsChanged overloads are subscribed,
        /// one for each notification event.
        /// </summary>
        public virtual void Initialise(CommentsViewModel commentsVM)
        {
            if (!_hasInitialised)
            {
                InitialiseInstance();
                InitialisePanel();
                _commentsVM = commentsVM;
                _commentsVM.SetLinkedPanel(Instance);
                
                if (_commentsListingPage != null)
                    _commentsListingPage.Initialise(Instance);
                if (_recordingInProgressPage != null)
                    _recordingInProgressPage.Initialise(Instance);
                if (_reviewCommentPage != null)
                    _reviewCommentPage.Initialise(Instance);

                if (BaseNetworkClientMain.Instance != null)
                {
                    BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
                    OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
                    BaseNetworkClientMain.Instance.OnCommentsPermissionsChanged += OnCommentsPermissionsChanged;
                    BaseNetworkClientMain.Instance.OnNotifyCommentsChanged += NotifyCommentsChanged;
                    BaseNetworkClientMain.Instance.OnNotifyCommentsChangedWithID += NotifyCommentsChanged;
                }
                
                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Showing the panel enables the view model, and hiding it disables the view model and
        /// clears the menu toggles. The listing check runs on both show and hide, so a listing that
        /// has never arrived is requested in either case.
        /// </summary>
        public override void SetPanelIsShowing(bool enabled)
        {
            base.SetPanelIsShowing(enabled);

            if (enabled)
            {
                _commentsVM.Enable();
            }
            else
            { 
                _commentsVM.Disable();
                ClearMenuToggles();
            }
            
            switch(_currentInterfaceState)
            {
                case InterfaceState.CommentListing:
                    if (!_initialCommentsListingAcquired) RefreshCommentsListing();
                    break;
            }
        }

        public override void DestroyPanel()
        {
            // Unsubscribes only if Initialise ran. This must mirror the four subscriptions made
            // there so that a destroyed panel receives no callbacks.
            if (BaseNetworkClientMain.Instance != null && _hasInitialised)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
                BaseNetworkClientMain.Instance.OnCommentsPermissionsChanged -= OnCommentsPermissionsChanged;
                BaseNetworkClientMain.Instance.OnNotifyCommentsChanged -= NotifyCommentsChanged;
                BaseNetworkClientMain.Instance.OnNotifyCommentsChangedWithID -= NotifyCommentsChanged;
            }

            base.DestroyPanel();
        }

        /// <summary>
        /// Compares the incoming value with the stored _isHost before overwriting it, so the
        /// cleanup runs only on a change from presenter to non-presenter. The blocking overlay is
        /// refreshed on every call.
        /// </summary>
        private void OnPresenterStateChanged(bool isHost)
        {
            // Logic to check if user has changed from presenter to default (not the reverse)
            if (_isHost && !isHost)
            {
                ClearMenuToggles();
                // Destroys the GameObject of every unsubmitted placed comment.
                foreach (BasePlacedComment unsubmittedComment in BaseCommentsManager.Instance.UnsubmittedComments)
                {
                    Destroy(unsubmittedComment.gameObject);
                }
            }

            SetCommentsBlockingPanel(CanWriteComments);

            _isHost = isHost;
        }

        private void OnCommentsPermissionsChanged(CommentsPermissions permissions)
        {
            // Any permission other than None lifts the blocking overlay.
            SetCommentsBlockingPanel(permissions != CommentsPermissions.None);
            // Unlike the presenter handler, this uses the permissions argument directly rather
            // than re-reading CanWriteComments.
            _reviewCommentPage.OnCommentsPermissionsChanged(permissions);
        }

        /// <summary>
        /// The overlay is active exactly when writing is not allowed.
        /// </summary>
        protected virtual void SetCommentsBlockingPanel(bool canWriteComments)
        {
            _passiveUserRecordBlockingPanel.SetActive(!canWriteComments);
        }

        public void ReturnToCommentsListing()
        {
            SetInterfaceState(InterfaceState.CommentListing);
            // Guid.Empty clears the manager's comment-in-review marker after the state has been
            // switched.
            BaseCommentsManager.Instance.SetCurrentCommentInReview(Guid.Empty);
        }

        public virtual void ReturnToSelectRecordType() {
            SetInterfaceState(InterfaceState.SelectRecordType);
        }
        
        /// <summary>
        /// Stores the fetched comments, shows the listing, marks the initial listing as received
        /// and clears the stale flag. The flag is cleared again here, after SetInterfaceState has
        /// already reset it.
        /// </summary>
        public void DisplayCommentsListing(SessionComment[] comments, string componentName)
        {
            _commentsListingPage.SetComments(comments, componentName);
            SetInterfaceState(InterfaceState.CommentListing);
            _initialCommentsListingAcquired = true;
            _shouldRefreshCommentsListing = false;
        }
        
        public void OnCommentTextButtonPressed()
        {
            StartCommentCreation(CommentType.Text);
        }

        public void OnCommentPictureButtonPressed()
        {
            StartCommentCreation(CommentType.Picture);
        }

        public void OnCommentVideoButtonPressed()
        {
            StartCommentCreation(CommentType.Video);
        }

        public void OnCommentAudioButtonPressed()
        {
            StartCommentCreation(CommentType.Audio);
        }
        
        /// <summary>
        /// If the current attachment is a CommentAttachment, it first gets an instruction overlay.
        /// When isPhoto is true, the Picture case skips PictureComment, but the button handlers
        /// here always pass the default false. An unknown type is logged and still changes the
        /// interface state.
        /// </summary>
        private void StartCommentCreation(CommentType commentType, bool isPhoto = false)
        {
            var commentAttachment = BaseCommentsManager.Instance.CurrentCommentAttachment as CommentAttachment;
            if (commentAttachment != null)
                commentAttachment.SetOverlayMessage("Follow the steps on the panel to complete and upload comment");

            switch (commentType)
            {
                case CommentType.Picture:
                    if (!isPhoto)
                        _commentsVM.PictureComment();
                    break;
                
                case CommentType.Video:
                    _commentsVM.VideoComment();
                    break;
                
                case CommentType.Audio:
                    _commentsVM.AudioComment();
                    break;
                
                case CommentType.Text:
                    _commentsVM.TextComment();
                    break;
                
                default:
                    Debug.LogError("Unhandled Comment Type");
                    break;
            }
            
            SetInterfaceStateForCommentCreation(commentType);
        }

        public virtual void SetInterfaceStateForCommentCreation(CommentType type)
        {
            // Text comments go straight to review because there is nothing to record; every other
            // type goes to StartRecording. For example, Audio leads to StartRecording and Text
            // leads to ReviewBeforeSubmission.
            SetInterfaceState(type == CommentType.Text ? InterfaceState.ReviewBeforeSubmission : InterfaceState.StartRecording);
        }
        
        /// <summary>
        /// The true argument tells the review page that this is a new comment, which makes the text
        /// editable and shows reject and attach.
        /// </summary>
        public void ReviewPictureCommentSubmission(Texture2D imageTexture)
        {
            _reviewCommentPage.ReviewPicture(imageTexture, true);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }

        public void ReviewTextCommentSubmission()
        {
            // A new text comment starts with empty text, so attach stays disabled until the user
            // types.
            _reviewCommentPage.ReviewText("", true);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }

        public void ReviewAudioCommentSubmission(AudioClip audioClip)
        {
            _reviewCommentPage.ReviewAudio(audioClip, true);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }

        public void ReviewVideoCommentSubmission(string videoFilePath)
        {
            _reviewCommentPage.ReviewVideo(videoFilePath, true);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }




        #region Request and Display Comment        

        /// <summary>
        /// Asks the view model to load the comment and marks it in the manager as the comment under
        /// review. The Display methods below then show the result and switch to ViewingComment.
        /// </summary>
        public virtual void RequestComment(SessionComment comment)
        {
            _commentsVM.AcquireCommentToView(comment);
            BaseCommentsManager.Instance.SetCurrentCommentInReview(comment.Id);
        }

        
        public void DisplayTextComment(SessionComment comment) {
            _reviewCommentPage.ViewTextComment(comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }
        

        public void DisplayPictureComment(SessionComment comment, Texture2D commentTexture)
        {
            _reviewCommentPage.ViewPictureComment(commentTexture, comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }


        public void DisplayAudioComment(SessionComment comment, AudioClip audioClip)
        {
            _reviewCommentPage.ViewAudioComment(audioClip, comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }
        

        public void DisplayVideoComment(SessionComment comment, string fileName)
        {
            _reviewCommentPage.ViewVideoComment(fileName, comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }
        #endregion


        public virtual void SetAudioCommentAvailable(bool isAvailable)
        {
            _audioCommentAvailable = isAvailable;
        }


        #region Interface Panels

        /// <summary>
        /// The base version only clears the stale flag, refreshes the blocking overlay and records
        /// the state, and subclasses override it to show pages. An override that skips the base
        /// call leaves CurrentInterfaceState and HasIncompleteComment out of date.
        /// </summary>
        public virtual void SetInterfaceState(InterfaceState state)
        {
            _shouldRefreshCommentsListing = false;
            SetCommentsBlockingPanel(CanWriteComments);
            _currentInterfaceState = state;
        }

        #endregion

        
        #region Recording
        
        public void DisplayRecordingInProgressInterface()
        {
            SetInterfaceState(InterfaceState.Recording);
        }

        public void StopRecordingRequested()
        {
            _commentsVM.StopRecording();
        }
        #endregion

        
        #region Review Comment Buttons

        /// <summary>
        /// Switches to type selection, releases the attach toggle and then tells the view model to
        /// discard the comment.
        /// </summary>
        public virtual void CommentRejected()
        {
            SetInterfaceState(InterfaceState.SelectRecordType);
            PartAttachTSToggle.SetToggleState(false, false);
            _commentsVM.RejectComment();
        }

        public virtual void CommentAccepted()
        {
            SetInterfaceState(InterfaceState.SelectRecordType);
            // Set after SetInterfaceState because that call resets the flag.
            _shouldRefreshCommentsListing = true;

            // When a comment attachment exists, its repositioning is confirmed before it is passed
            // to the view model; otherwise the comment is accepted with no attachment.
            if (BaseCommentsManager.Instance.CurrentCommentAttachment != null)
            {
                BaseCommentsManager.Instance.CurrentCommentAttachment.OnAcceptDraggableRepositionButtonPressed();
                _commentsVM.AcceptComment(BaseCommentsManager.Instance.CurrentCommentAttachment);
            }
            else
            {
                _commentsVM.AcceptComment(null);
            }
        }

        /// <summary>
        /// Unlike CommentAccepted, this does not change the interface state, and it passes true to
        /// AcceptComment.
        /// </summary>
        public void CommentEditAccepted()
        {
            _shouldRefreshCommentsListing = true;

            if (BaseCommentsManager.Instance.CurrentCommentAttachment != null)
            {
                BaseCommentsManager.Instance.CurrentCommentAttachment.OnAcceptDraggableRepositionButtonPressed();
                _commentsVM.AcceptComment(BaseCommentsManager.Instance.CurrentCommentAttachment, true);
            }
            else
            {
                _commentsVM.AcceptComment(null, true);
            }
        }

        /// <summary>
        /// Only marks the listing as stale.
        /// </summary>
        public void CommentMoveAccepted()
        {
            _shouldRefreshCommentsListing = true;
        }
        
        #endregion


        #region Review Comment Buttons

        public void ClearPlaybackFiles()
        {
            _reviewCommentPage.ClearVideoFile();
        }

        public void StopViewingComment()
        {
            _commentsVM.StopViewingComment();
        }
        #endregion


        /// <summary>
        /// The parameterless event always marks the listing stale and forces a refresh whatever the
        /// current state. The presenter also starts an autosave of the session.
        /// </summary>
        public void NotifyCommentsChanged()
        {
            _shouldRefreshCommentsListing = true;
            if (BaseNetworkClientMain.Instance.IsPresenter)
                CoroutineManager.Start(SaveCurrentSession());
            RefreshCommentsListing();
        }
        
        /// <summary>
        /// The presenter autosaves whenever the listing changed, including for the local user's own
        /// changes. Changes made by the local client are then ignored for refreshing. Other
        /// clients' changes refresh at once only while the listing is showing; otherwise they leave
        /// the listing marked stale.
        /// </summary>
        public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
        {
            if (BaseNetworkClientMain.Instance.IsPresenter & commentsListingChanged)
                CoroutineManager.Start(SaveCurrentSession());
            
            if (clientID == BaseNetworkClientMain.Instance.LocalUserBehaviour.OwnerClientId)
                return;
            
            _shouldRefreshCommentsListing = true;

            RefreshCommentsListing(false);
        }

        /// <summary>
        /// Example: with forceRefresh set to false and the state Recording, no request is sent and
        /// only the stale flag is set. With forceRefresh true, the request is sent in any state.
        /// </summary>
        public void RefreshCommentsListing(bool forceRefresh = true)
        {
            if (forceRefresh || _currentInterfaceState == InterfaceState.CommentListing)
                _commentsVM.RefreshComments();
            else _shouldRefreshCommentsListing = true;
        }

        public void SetRecordingProgress(float progress)
        {
            _recordingInProgressPage.SetProgress(progress);
        }

        public void OnCancelRecordingCreationButtonPressed()
        {
            CancelRecordingCreation();
        }

        /// <summary>
        /// Releases the attach toggle before telling the view model to cancel.
        /// </summary>
        protected void CancelRecordingCreation()
        {
            PartAttachTSToggle.SetToggleState(false, false);
            _commentsVM.CancelCommentRecording();
        }

        public void ClearMenuToggles()
        {
            PartSelectTSToggle.SetToggleState(false, false);
            PartAttachTSToggle.SetToggleState(false, false);
            StickyNoteTSToggle.SetToggleState(false, false);
        }
        

        #region Comment Tab Buttons

        /// <summary>
        /// In StartRecording nothing has been captured yet, so creation is cancelled without a
        /// prompt. During recording or review the user is asked first. If they confirm,
        /// CommentRejected runs, and its change to SelectRecordType is then replaced by
        /// CommentListing, with both placement toggles released.
        /// </summary>
        public virtual void OnReviewPageTabButtonPressed()
        {
            switch (_currentInterfaceState)
            {
                case InterfaceState.StartRecording:
                    CancelRecordingCreation();
                    SetInterfaceState(InterfaceState.CommentListing);
                    break;
                
                case InterfaceState.Recording:
                case InterfaceState.ReviewBeforeSubmission:
                    PresentLeavingRecordingQuestion(() =>
                    {
                        CommentRejected();
                        SetInterfaceState(InterfaceState.CommentListing);
                        PartAttachTSToggle.SetToggleState(false, false);
                        StickyNoteTSToggle.SetToggleState(false, false);
                    });
                    break;
                
                default:
                    SetInterfaceState(InterfaceState.CommentListing);
                    break;
            }
        }

        public virtual void OnRecordPageTabButtonPressed()
        {
            SetInterfaceState(InterfaceState.SelectRecordType);
        }

        public void OnPartSelectToggleValueChanged(bool isOn)
        {
            SetRecordMode(RecordMode.Select, isOn);
        }
        
        public void OnPartAttachToggleValueChanged(bool isOn)
        {
            SetRecordMode(RecordMode.Attach, isOn);
        }
        
        public void OnStickyNoteToggleValueChanged(bool isOn)
        {
            SetRecordMode(RecordMode.StickyNote, isOn);
        }

        #endregion

        public virtual void ListingPanelCommentSelected(SessionComment comment)
        {
            _commentsListingPage.CommentSelected(comment);
        }

        /// <summary>
        /// Wraps the autosave so it can be started through CoroutineManager.
        /// </summary>
        System.Collections.IEnumerator SaveCurrentSession()
        {
            yield return MultiUserManager.Instance.AutoSaveCurrentSession();
        }
    }
}
