/*
 * Drives a comments panel that switches between a start view with record and review buttons, a
 * details view for writing or reviewing one text or picture comment, and a paged list of saved
 * comments. Each view change begins with DeactivateAll and ClearComment, turns on only the objects
 * that view needs, and then forces a layout rebuild so the newly active objects are sized at once.
 * Saving goes through AcceptComment, which locks the inputs, awaits the comments manager, then
 * plays a progress animation and either returns to the start view or gives the inputs back.
 * Comment data comes from the guides manager's data manager, which is cached in Start, so the list
 * and review methods need Start to have run. The page index is shared by the review list, the page
 * buttons and the back button of the single-comment view.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using System;
using Tallafen.Guides.Comments;
using XR.UI;
using XR.Dictation;
using XR.General;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The comments panel shows comments left for existing steps, and allows new comments to be recorded.
    /// </summary>
    public class GuidesCommentsPanel : GuidesBasePanel
    {
        /// <summary>
        /// Holds the type chosen by the last Record...Clicked call; it goes back to None on reject,
        /// on a successful save and when the review list opens.
        /// </summary>
        public GuideCommentType CommentType { get { return _commentType; } }

        [Header("Comments Manager")]
        [SerializeField]
        private GuidesCommentsManager _commentsManager;

        [Header("Panel Object")]
        [SerializeField]
        private RectTransform[] _layoutRects;

        [Header("Scripts")]
        [SerializeField]
        private ErrorPanelViewModel _errorPanel;
        [SerializeField]
        private ProgressPanelViewModel _progressPanel;
        [SerializeField]
        private DictationPanel _dictationPanel;

        [Header("Picture Comment")]
        [SerializeField]
        private RawImage _pictureDisplay;

        [Header("GameObjects")]
        [SerializeField]
        private GameObject _detailsPanel;
        [SerializeField]
        private GameObject _detailsHeaderPanel;
        [SerializeField]
        private GameObject _detailsFooterPanel;
        [SerializeField]
        private GameObject _commentSavedFooter;
        [SerializeField]
        private GameObject _reviewHeaderPanel;
        [SerializeField]
        private GameObject _instructionsTextContainer;
        [SerializeField]
        private GameObject _textCommentContainer;
        [SerializeField]
        private GameObject _textCommentButtons;
        [SerializeField]
        private GameObject _photoCommentContainer;
        [SerializeField]
        private GameObject _commentListContainer;
        [SerializeField]
        private GameObject _authorAndDateInfo;

        [Header("Buttons")]
        [SerializeField]
        private Button _maximiseImageButton;
        [SerializeField]
        private Button _nextPageButton;
        [SerializeField]
        private Button _previousPageButton;
        [SerializeField]
        private Button _reviewButton;
        [SerializeField]
        private Button _pictureCommentButton;
        [SerializeField]
        private Button _textCommentButton;

        [Header("Text Fields")]
        [SerializeField]
        private TMP_InputField _commentText;
        [SerializeField]
        private TextMeshProUGUI _instructionsText;
        [SerializeField]
        private TextMeshProUGUI _detailsPanelHeaderText;
        [SerializeField]
        private TextMeshProUGUI _authorInfo;
        [SerializeField]
        private TextMeshProUGUI _dateInfo;

        [Header("Comment Entry Prefab")]
        [SerializeField]
        private GuidesCommentEntry[] _commentButtons;

        [Header("Images for Comment Entries")]
        [SerializeField]
        private Sprite _textImage;
        [SerializeField]
        private Sprite _pictureImage;
        [SerializeField]
        private Sprite _videoImage;

        /// <summary>
        /// These strings are built once, when the instance is created, from PlatformHandler.IsVR,
        /// so a later change of that flag does not change them.
        /// </summary>
        private string PICTURE_INSTRUCTIONS = PlatformHandler.IsVR ? "Click the right trigger button to take a photo." : "Click the mouse button to take a photo.";
        private string VIDEO_INSTRUCTIONS = PlatformHandler.IsVR ? "Click the right trigger button to start recording." : "Click the mouse button to start recording.";

        private const string TEXT_HEADERTEXT = "Text Comment";
        private const string PICTURE_HEADERTEXT = "Picture Comment";
        private const string VIDEO_HEADERTEXT = "Video Comment";

        /// <summary>
        /// Used both to slice the list and to count pages: 13 comments give ceil(13 / 6) = 3 pages,
        /// holding comments 0-5, 6-11 and 12.
        /// </summary>
        private const int COMMENTS_PER_PAGE = 6;

        private GuideCommentType _commentType;
        private GuidesManager _guidesManager;
        private Texture2D _picture;

        /// <summary>
        /// Zero-based page of the review list; it is kept when the list is reopened from a single
        /// comment, so the user returns to the same page.
        /// </summary>
        private int _page;

        #region public methods
        /// <summary>
        /// Shows the panel (inherited method)
        /// </summary>
        public override void ShowPanel()
        {
            // Returns to the start view; any comment text typed earlier is dropped here.
            DeactivateAll();
            ClearComment();
            //Enable/Disable review buttons depending on mode.
            _reviewButton.interactable = GuidesManager.Instance.IsAuthorMode;
            // In author mode only Review is clickable; in any other mode only the two record
            // buttons are.
            _textCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            _pictureCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;

            base.ShowPanel();
            // The rebuild comes after base.ShowPanel so it runs once the panel itself has been
            // shown.
            RebuildLayout();
        }

        /// <summary>
        /// Collect the comment and send it to the comments manager for saving.
        /// </summary>
        public async void AcceptComment()
        {
            // The progress bar is reset and shown before the first await, so it is visible for the
            // whole save.
            StartProgressPanel();

            // Text, footer, maximise and mode buttons are locked while the save is awaited, so the
            // text and comment type cannot change and no second save can start until the result is
            // in.
            _commentText.interactable = false;
            _detailsFooterPanel.SetActive(false);
            _maximiseImageButton.enabled = false;
            _reviewButton.interactable = false;
            _textCommentButton.interactable = false;
            _pictureCommentButton.interactable = false;

            bool commentSaved = false;

            switch (_commentType)
            {
                case GuideCommentType.Text:
                    commentSaved = await _commentsManager.SaveTextComment(_commentText.text);
                    break;
                case GuideCommentType.Picture:
                    // The text is sent with the picture so a picture comment can carry an optional
                    // caption; _picture is the texture stored by ReviewNewPictureComment.
                    commentSaved = await _commentsManager.SavePictureComment(_commentText.text, _picture);
                    break;
            }

            // Takes at least 1.5 seconds; on success it also waits 0.9 seconds and calls
            // ShowPanel, so the start view is already back when it returns.
            await UpdateProgressPanel(commentSaved);
            // The mode buttons are restored in both outcomes, by the same rule ShowPanel uses.
            _reviewButton.interactable = GuidesManager.Instance.IsAuthorMode;
            _textCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            _pictureCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            if (!commentSaved)
            {
                // On failure the details view keeps its text and picture and the footer returns,
                // so the user can accept again; maximise is re-enabled only for pictures.
                _commentText.interactable = true;
                _detailsFooterPanel.SetActive(true);
                _maximiseImageButton.enabled = _commentType == GuideCommentType.Picture;
                return;
            }
            // Cleared only after a successful save, because the switch above reads the type to pick the
            // save call; a Video or None type saves nothing and reports failure.
            _commentType = GuideCommentType.None;
        }

        /// <summary>
        /// Rejects a comment and return back to origional panel.
        /// </summary>
        public void RejectComment()
        {
            // The manager discards the pending comment first, then the type is reset and the start
            // view shown.
            _commentsManager.DiscardComment();
            _commentType = GuideCommentType.None;
            ShowPanel();
        }

        /// <summary>
        /// Called when the 'Review' button is clicked, from this panel or the step's panel.
        /// </summary>
        public void ReviewCommentsClicked(bool fromComment = false)
        {
            DeactivateAll();
            ClearComment();
            //If clicked from step panel, set to page 0
            if (!fromComment)
                _page = 0;

            // Fills the entries for _page; when fromComment is true _page still holds the page
            // open before ReviewExistingComment, so the same comments come back.
            PopulateReviewPanel();
            _commentType = GuideCommentType.None;
            // Multiplying by 1f forces float division: 7 comments give ceil(7 / 6.0) = 2 pages,
            // where integer division would give 1; with 0 comments maxPages is 0 and the next
            // button stays hidden.
            int maxPages = (int)Math.Ceiling((_guidesManager.DataManager.Comments.Count / (COMMENTS_PER_PAGE * 1f)));
            _nextPageButton.gameObject.SetActive(_page < maxPages - 1);
            // ReviewExistingComment rebinds this same button to return to the list, so its
            // listener is replaced with PreviousPage each time the list opens.
            _previousPageButton.onClick.RemoveAllListeners();
            _previousPageButton.onClick.AddListener(() =>
            {
                PreviousPage();
            });
            _previousPageButton.gameObject.SetActive(_page > 0);

            //Show review panel
            _reviewHeaderPanel.SetActive(true);
            _commentListContainer.SetActive(true);
            _detailsPanel.SetActive(true);

            RebuildLayout();
        }

        /// <summary>
        /// Called when Record Text Comment button is clicked.
        /// </summary>
        public void RecordTextCommentClicked()
        {
            DeactivateAll();
            ClearComment();

            // Setting Text here is what makes AcceptComment call SaveTextComment.
            _commentType = GuideCommentType.Text;
            _detailsPanelHeaderText.SetText(TEXT_HEADERTEXT);

            _detailsPanel.SetActive(true);
            _detailsHeaderPanel.SetActive(true);
            _detailsFooterPanel.SetActive(true);
            _textCommentContainer.SetActive(true);
            _textCommentButtons.SetActive(true);
            _commentText.interactable = true;

            RebuildLayout();
        }

        /// <summary>
        /// Called when Record picture comment button is clicked.
        /// </summary>
        public void RecordPictureCommentClicked()
        {
            DeactivateAll();
            ClearComment();
            // Only the header and instructions are shown at this point; the text box and accept
            // footer wait until ReviewNewPictureComment receives the captured texture.
            _commentType = GuideCommentType.Picture;
            _detailsPanelHeaderText.SetText(PICTURE_HEADERTEXT);
            _instructionsText.SetText(PICTURE_INSTRUCTIONS);

            _detailsPanel.SetActive(true);
            _detailsHeaderPanel.SetActive(true);
            _instructionsTextContainer.SetActive(true);

            RebuildLayout();

            //Tell the comments manager we are about to record a comment so it can populate the image target.
            _commentsManager.PrepareToRecordComment();
        }

        /// <summary>
        /// Called when Record video comment button is clicked. Video comments not currently implemented.
        /// </summary>
        public void RecordVideoCommentClicked()
        {
            DeactivateAll();
            ClearComment();
            // Shows instructions only; no footer or text box appears, and AcceptComment has no
            // save call for this type.
            _commentType = GuideCommentType.Video;
            _detailsPanelHeaderText.SetText(VIDEO_HEADERTEXT);
            _instructionsText.SetText(VIDEO_INSTRUCTIONS);

            _detailsPanel.SetActive(true);
            _instructionsTextContainer.SetActive(true);
            RebuildLayout();
        }

        /// <summary>
        /// View an existing comment according to Guid.
        /// </summary>
        /// <param name="commentId"></param>
        public void ReviewExistingComment(Guid commentId)
        {
            DeactivateAll();
            ClearComment();

            //Get comment details from DataManager
            Guid stepId = _guidesManager.DataManager.GetCommentStepId(commentId);
            string author = _guidesManager.DataManager.GetCommentAuthor(commentId);
            DateTime timestamp = _guidesManager.DataManager.GetCommentDate(commentId);
            GuideCommentType type = _guidesManager.DataManager.GetCommentType(commentId);
            string text = _guidesManager.DataManager.GetCommentText(commentId);
            string taskAndStep = StepTracker.Instance.GetTaskAndStepStringFromStepId(stepId);

            _detailsPanelHeaderText.SetText(taskAndStep);
            _authorInfo.SetText(author);
            // Day, abbreviated month name, four-digit year and 24-hour time; the month name
            // follows the current culture.
            _dateInfo.SetText(timestamp.ToString("dd MMM yyyy HH:mm:ss"));
            _authorAndDateInfo.SetActive(true);

            switch (type)
            {
                case GuideCommentType.Text:
                    _commentText.SetTextWithoutNotify(text);
                    _textCommentContainer.SetActive(true);
                    _textCommentButtons.SetActive(false);
                    break;
                case GuideCommentType.Picture:
                    // The texture is stored in _picture, and the maximise listener reads that
                    // field when clicked rather than when it is bound.
                    _picture = _commentsManager.GetTextureFromComment(commentId);
                    _pictureDisplay.texture = _picture;
                    _maximiseImageButton.enabled = true;
                    _maximiseImageButton.onClick.RemoveAllListeners();
                    _maximiseImageButton.onClick.AddListener(() =>
                    {
                        MaximiseImage(_picture, PICTURE_HEADERTEXT);
                    });
                    _textCommentButtons.SetActive(false);
                    // The caption box is shown only when the stored text is not empty.
                    _textCommentContainer.SetActive(text != string.Empty);
                    _commentText.SetTextWithoutNotify(text);
                    _photoCommentContainer.SetActive(true);
                    break;
                case GuideCommentType.Video:
                    // For video only the caption box can appear; no media is shown.
                    _textCommentContainer.SetActive(text != string.Empty);
                    break;
                default:
                    break;
            }

            _detailsHeaderPanel.SetActive(true);
            _reviewHeaderPanel.SetActive(true);
            // The back button is rebound to reopen the list with fromComment true, so _page is
            // kept; it is shown here even on page 0.
            _previousPageButton.onClick.RemoveAllListeners();
            _previousPageButton.onClick.AddListener(() =>
            {
                ReviewCommentsClicked(true);
            });
            _previousPageButton.gameObject.SetActive(true);
            // This view is read-only: the field is locked, and the accept footer stays off because
            // DeactivateAll hid it.
            _commentText.interactable = false;
            _detailsPanel.SetActive(true);

            RebuildLayout();
        }

        /// <summary>
        /// Called when Dictation button is clicked.
        /// </summary>
        public void DictationButtonClicked()
        {
            StartDictation();
        }

        /// <summary>
        /// Clear comment text.
        /// </summary>
        public void ClearComment()
        {
            // Assigns text directly rather than without notify, so any value-changed listeners on
            // the field run.
            _commentText.text = string.Empty;
        }

        /// <summary>
        /// Show a newly taken picture in the review panel.
        /// </summary>
        /// <param name="picture"></param>
        public void ReviewNewPictureComment(Texture2D picture)
        {
            //Deactivate everything - Reseting UI.
            DeactivateAll();

            // Kept in _picture so AcceptComment can send it; this method does not clear the text
            // field.
            _picture = picture;

            //Activate the details panel and set it to use the image
            _maximiseImageButton.enabled = true;
            _maximiseImageButton.onClick.RemoveAllListeners();
            // This listener captures the picture parameter itself, not the _picture field.
            _maximiseImageButton.onClick.AddListener(() =>
            {
                MaximiseImage(picture, PICTURE_HEADERTEXT);
            });
            _pictureDisplay.texture = picture;
            _photoCommentContainer.SetActive(true);
            _textCommentContainer.SetActive(true);
            _textCommentButtons.SetActive(true);
            _detailsHeaderPanel.SetActive(true);
            _detailsFooterPanel.SetActive(true);
            _detailsPanel.SetActive(true);
            _commentText.interactable = true;
            RebuildLayout();
        }

        /// <summary>
        /// Called when a new video comment is taken (currently not implemented).
        /// </summary>
        public void ReviewNewVideoComment()
        {
        }

        /// <summary>
        /// Starts the progress panel's progress at 0
        /// </summary>
        public void StartProgressPanel()
        {
            // The bar is set to zero before it is shown so a previous run's value is not visible.
            _progressPanel.SetProgress(0f, true);
            _progressPanel.ShowProgress("Saving comment...", null, true);
        }

        /// <summary>
        /// Gets the icon assosciated with a comment type.
        /// </summary>
        /// <param name="commentId"></param>
        /// <returns></returns>
        public Sprite GetIconForCommentType(Guid commentId)
        {
            // Looks up the type by id; None or any other type gives a null sprite.
            switch (_guidesManager.DataManager.GetCommentType(commentId))
            {
                case GuideCommentType.Text:
                    return _textImage;
                case GuideCommentType.Picture:
                    return _pictureImage;
                case GuideCommentType.Video:
                    return _videoImage;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Move to the next comment review page.
        /// </summary>
        public void NextPage()
        {
            // Increment, then clamp to the last page: with 13 comments (3 pages), NextPage from
            // page 2 gives 3, which is clamped back to 2.
            _page++;
            int maxPages = (int)Math.Ceiling((_guidesManager.DataManager.Comments.Count / (COMMENTS_PER_PAGE * 1f)));

            //Safety clamp
            if (_page > maxPages - 1)
                _page = maxPages - 1;

            PopulateReviewPanel();

            _nextPageButton.gameObject.SetActive(_page < maxPages - 1);
            _previousPageButton.gameObject.SetActive(_page > 0);
        }

        /// <summary>
        /// Move to the previous page of comments.
        /// </summary>
        public void PreviousPage()
        {
            // Decrement, then clamp at page 0, so repeated clicks never go below the first page.
            _page--;

            //Safety clamp
            if (_page < 0)
                _page = 0;

            PopulateReviewPanel();

            // The page count is re-read after repopulating so the button states match the current
            // number of comments.
            int maxPages = (int)Math.Ceiling((_guidesManager.DataManager.Comments.Count / (COMMENTS_PER_PAGE * 1f)));

            _nextPageButton.gameObject.SetActive(_page < maxPages - 1);
            _previousPageButton.gameObject.SetActive(_page > 0);
        }
        #endregion

        #region private methods
        /// <summary>
        /// Update progress according to result of saving - returns to original panel.
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private async Task UpdateProgressPanel(bool result)
        {
            // Runs on frame time: Mathf.Lerp clamps t to 0-1, so the bar reaches 0.99 after one
            // second and holds there until t passes 1.5. The value is taken before t grows, so the
            // first frame shows 0.
            float t = 0;
            while (t < 1.5f)
            {
                float progress = Mathf.Lerp(0f, 0.99f, t);
                t += Time.deltaTime;
                _progressPanel.SetProgress(progress);
                // Yielding hands control back so the loop advances on later frames and
                // Time.deltaTime moves t forward.
                await Task.Yield();
            }
            if (result)
            {
                _progressPanel.SetProgress(1f);
                _commentSavedFooter.SetActive(true);
                _detailsFooterPanel.SetActive(false);
                // The saved footer stays visible for 900 ms before ShowPanel resets the view,
                // since DeactivateAll hides it.
                await Task.Delay(900);
                ShowPanel();
            }
            else
            {
                _progressPanel.SetProgress(1f);
                // On failure the bar is still filled before the error is shown, and the details
                // view is left as it is.
                _errorPanel.ShowError(
                    "Error:",
                    "Comment saving failed. \n Try again.",
                    true);
            }
        }

        /// <summary>
        /// Turns an image into fullscreen (disabled in VR).
        /// </summary>
        /// <param name="texture"></param>
        /// <param name="title"></param>
        private void MaximiseImage(Texture2D texture, string title)
        {
            // In VR clicking maximise does nothing.
            if (!PlatformHandler.IsVR)
                MediaViewer.Instance.ShowImage(texture, title);
        }

        /// <summary>
        /// Disables all panels.
        /// </summary>
        private void DeactivateAll()
        {
            // Hides every view container and the next-page button; the previous-page button, the
            // text comment buttons and the maximise button keep their state, so views that need
            // them set them explicitly.
            _detailsPanel.SetActive(false);
            _detailsHeaderPanel.SetActive(false);
            _detailsFooterPanel.SetActive(false);
            _reviewHeaderPanel.SetActive(false);
            _textCommentContainer.SetActive(false);
            _photoCommentContainer.SetActive(false);
            _instructionsTextContainer.SetActive(false);
            _commentListContainer.SetActive(false);
            _commentSavedFooter.SetActive(false);
            _authorAndDateInfo.SetActive(false);
            _nextPageButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Enables the dictation panel and starts it for the comment text field
        /// </summary>
        private void StartDictation()
        {
            _dictationPanel.gameObject.SetActive(true);
            // The dictation panel writes into the BaseTSInputField component found on the comment
            // text object.
            _dictationPanel.StartDictationForInputField(_commentText.GetComponent<BaseTSInputField>());
        }

        /// <summary>
        /// Rebuilds all layouts to fix changes.
        /// </summary>
        private void RebuildLayout()
        {
            foreach (RectTransform rect in _layoutRects)
            {
                // Rects are rebuilt in array order.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }
        }

        /// <summary>
        /// Fills the current page with comment buttons.
        /// </summary>
        private void PopulateReviewPanel()
        {
            //Calculate which comment to start with, according to page number
            int commentNumber = COMMENTS_PER_PAGE * _page;

            //Clear comment buttons
            foreach (GuidesCommentEntry c in _commentButtons)
            {
                // Every entry is hidden first, so entries past the last comment on a short page
                // stay hidden.
                c.Hide();
            }

            //Fill comment buttons
            for (int i = 0; i < COMMENTS_PER_PAGE; i++)
            {
                if (commentNumber < _guidesManager.DataManager.Comments.Count)
                {
                    _commentButtons[i].Show(_guidesManager.DataManager.Comments[commentNumber].CommentId);
                    commentNumber++;
                }
            }
            RebuildLayout();
        }
        #endregion

        private void OnModeChange()
        {
            // Any mode change hides the panel.
            SetPanelIsShowing(false);
        }

        private void Awake()
        {
            // Initialise runs in Awake, before Start wires the entries and the mode event.
            Initialise();
        }

        private void Start()
        {
            // DataManager is reached through this cached reference, so list and review calls made
            // before Start would find it unset.
            _guidesManager = GuidesManager.Instance;

            foreach (GuidesCommentEntry commentEntry in _commentButtons)
            {
                // Each entry gets this panel and ReviewExistingComment as its click callback, and
                // starts hidden until a page is populated.
                commentEntry.Initialise(this, ReviewExistingComment);
                commentEntry.Hide();
            }

            // Removed in OnDestroy through GuidesManager.Instance.
            _guidesManager.OnModeChange += OnModeChange;
        }

        protected override void OnDestroy()
        {
            GuidesManager.Instance.OnModeChange -= OnModeChange;
            base.OnDestroy();
        }
    }
}
