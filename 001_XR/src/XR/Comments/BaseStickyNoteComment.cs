/*
 * Sticky note comment built on BasePlacedComment. Before upload it shows an input field with
 * accept and reject buttons; after upload it shows the stored text and the author. UpdateInterface
 * works out which containers and buttons are active from the uploaded and uploading flags and from
 * whether the input and the comment text are empty, and it re-runs after each change to them.
 * Accepting a new note hands it to the comments view model for upload, while accepting an already
 * uploaded note only saves the new display offset.
 */
using TMPro;

using UnityEngine;
using XR.External;

namespace XR.Comments
{
    public abstract class BaseStickyNoteComment : BasePlacedComment
    {
        [Header("Sticky Note Comment Fields")]

        [Header("Text Comment Input")]
        [SerializeField] private GameObject _inputFieldContainer;

        [Header("Text Comment Display")]
        [SerializeField] private GameObject _uploadedTextContainer;
        [SerializeField] private TextMeshProUGUI _uploadedText;

        [SerializeField] private TextMeshProUGUI _authorNameText;

        protected abstract string InputFieldText { get; }
        protected abstract GameObject InputFieldGameObject { get; }

        private string _commentText;

        /// <summary>
        /// _hasBeenUploaded switches between input and display; _isCurrentlyUploading hides the
        /// buttons from accept until SetHasBeenUploadedState(true); _isUploadedComment marks a note
        /// linked to a server comment by SetLinkedComment.
        /// </summary>
        private bool _hasBeenUploaded;
        private bool _isCurrentlyUploading = false;
        private bool _isUploadedComment = false;

        public string Text => _commentText;
        public bool IsUploadedComment => _isUploadedComment;

        /// <summary>
        /// The flag is checked here as well so the PopUpActivated subscription is added only once;
        /// base.Initialise is what sets it.
        /// </summary>
        protected override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                DraggableAnnotationHandler.PopUpActivated += OnPopUpActivated;

                UpdateInterface();
            }
        }

        public override void SetLinkedComment(SessionComment comment, string instanceName)
        {
            base.SetLinkedComment(comment, instanceName);
            _authorNameText.text = comment.Author;
            _isUploadedComment = true;
        }

        /// <summary>
        /// Input field to enter comment's text into when needed
        /// </summary>
        public virtual void SetInputFieldFocused()
        {

        }

        public void SetCommentText(string text, bool successfullyUploaded)
        {
            SetHasBeenUploadedState(successfullyUploaded);
            UpdateCommentText(text);
            UpdateInterface();
        }

        public void SetHasBeenUploadedState(bool hasBeenUploaded)
        {
            _hasBeenUploaded = hasBeenUploaded;
            if (_hasBeenUploaded)
            {
                _isCurrentlyUploading = false;
            }
            UpdateInterface();
        }

        public void OnAcceptButtonPressed()
        {
            OnAcceptDraggableRepositionButtonPressed();
            // A new note is uploaded through the view model, while a note already linked to a
            // server comment only has its repositioned offset sent.
            bool isUploadedComment = _isUploadedComment;
            _isCurrentlyUploading = true;
            if (!isUploadedComment)
            {
                SetCommentText(InputFieldText, false);
                // The cast requires the concrete object to be a StickyNoteComment.
                BaseCommentsManager.Instance.CommentsViewModel.AcceptStickyNoteComment((StickyNoteComment)this);
            }
            else
            {
                UpdateCommentDisplayOffset();
            }

            if (!isUploadedComment)
            {
                UpdateInterface();
            }
        }

        /// <summary>
        /// An uploaded note only rolls back the drag. An unsubmitted note is discarded, and
        /// OnDestroy removes it from the manager's unsubmitted list.
        /// </summary>
        public void OnRejectButtonPressed()
        {
             if (_isUploadedComment)
            {
                OnRejectDraggableRepositionButtonPressed();
                return;
            }

            Destroy(gameObject);
        }

        public void OnCommentInputFieldValueChanged()
        {
            UpdateInterface();
        }

        public void OnCommentInputFieldEndEdit()
        {
            UpdateInterface();
        }

        public override void UpdateCommentText(string text)
        {
            _uploadedText.text = text;

            _commentText = text;
        }

        public override void UpdateCommentDetails(SessionComment sessionComment)
        {
            base.UpdateCommentDetails(sessionComment);
            string text = sessionComment.Text;
            _uploadedText.text = text;
            _commentText = text;
        }

        /// <summary>
        /// The pop-up is offered only to the presenter or the note's author, and only after the
        /// note has been uploaded.
        /// </summary>
        private void OnPopUpActivated()
        {
            if (IsCurrentlyHost || BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(LinkedCommentAuthorEmail))
            {
                if (_hasBeenUploaded)
                {
                    DraggableAnnotationHandler.SetPopupVisibility(true);
                }
            }
        }

        /// <summary>
        /// Example: a new note with typed text shows the input and both buttons, with accept
        /// enabled, and keeps the input container because _commentText is still empty. After
        /// accept, _commentText is set and uploading is true, so the buttons hide and the display
        /// container replaces the input container.
        /// </summary>
        private void UpdateInterface()
        {
            InputFieldGameObject.SetActive(!_hasBeenUploaded);
            _acceptAndRejectButtonContainer.SetActive(!_hasBeenUploaded && !_isCurrentlyUploading);
            
            bool inputFieldHasEnoughText = !string.IsNullOrEmpty(InputFieldText);

            // uploaded Comment DOES Have an input that is valid (or shouldn't have accept button)
            _acceptButton.interactable = inputFieldHasEnoughText;

            bool currentCommentInputIsValid = !string.IsNullOrEmpty(_commentText);

            _inputFieldContainer.SetActive(!currentCommentInputIsValid);
            _uploadedTextContainer.SetActive(currentCommentInputIsValid);
        }

        protected override void OnDestroy()
        {
            DraggableAnnotationHandler.PopUpActivated -= OnPopUpActivated;

            base.OnDestroy();
        }

        /// <summary>
        /// Awake runs before the base class's Start, so the note initialises as soon as it is
        /// created.
        /// </summary>
        private void Awake()
        {
            Initialise();
        }
    }
}
