/*
 * Shows session comments as pages on a fixed set of review buttons found under one parent, with a
 * header giving the component name and its comment count. Initialise must run first: it collects
 * the buttons and wires each one to CommentSelected, which passes a picked comment to the owning
 * CommentsPanel. SetComments stores the array and resets to the first page. UpdateCommentButtons
 * then fills the buttons from the current page offset and hides the rest. The page buttons move
 * the offset, while the refresh, accept and reject buttons hand off directly to the panel.
 */
using System;
using TMPro;
using UnityEngine;
using XR.External;
using XR.UI;

namespace XR.Comments
{
    public class CommentsListingInterface : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text _headerText;
        
        [SerializeField]
        private GameObject _commentReviewButtonsParent;
        
        [SerializeField]
        private BaseTSButton _pageBackButton;
        
        [SerializeField]
        private BaseTSButton _pageNextButton;
        
        [SerializeField]
        private GameObject _noCommentsIndicator;
        
        /// <summary>
        /// When false, SetPageActive leaves this object's active state alone and only refreshes the
        /// buttons when the page is activated.
        /// </summary>
        [SerializeField]
        private bool _activateWithPage = true;

        private SessionComment[] _comments;
        /// <summary>
        /// Collected once in Initialise; its length is the page size used for paging.
        /// </summary>
        private CommentReviewButton[] _commentReviewButtons;

        private CommentsPanel _commentsPanel;
        private int _commentPage;

        private bool _hasInitialised;
        
        #region Public Method Calls

        public void Initialise(CommentsPanel commentsPanel)
        {
            if (_hasInitialised)
            {
                return;
            }

            _commentsPanel = commentsPanel;
            
            // Passing true includes buttons on inactive objects, so buttons that start hidden
            // still join the page.
            _commentReviewButtons = _commentReviewButtonsParent.GetComponentsInChildren<CommentReviewButton>(true);

            foreach (var button in _commentReviewButtons)
            {
                button.Initialise(commentsPanel.CommentsVM, CommentSelected);
            }

            _hasInitialised = true;
        }

        public void SetPageActive(bool active)
        {
            if (_activateWithPage)
            {
                gameObject.SetActive(active);
            }

            // Deactivation needs no refresh; activation redraws so the buttons match comments set
            // while the page was hidden.
            if (!active)
            {
                return;
            }

            UpdateCommentButtons();
        }

        public void CommentSelected(SessionComment comment)
        {
            // A null selection is dropped here and never reaches the panel.
            if (comment != null)
            {
                _commentsPanel.RequestComment(comment);
            }
        }
        
        #endregion

        #region Set Comments

        public void SetComments(SessionComment[] sessionComments, string componentName)
        {
            bool hasComments = sessionComments != null && sessionComments.Length > 0;
            
            _comments = sessionComments;
            
            _commentPage = 0;

            // The count suffix is added only when there are comments, so 3 comments gives the last
            // name followed by " (3)".
            _headerText.text = BaseCommentsManager.Instance.ExtractLastName(componentName) + (hasComments ? $" ({sessionComments.Length})" : string.Empty);
            
            _commentReviewButtonsParent.SetActive(hasComments);
            
            _noCommentsIndicator.SetActive(!hasComments);

            if (hasComments)
            {
                UpdateCommentButtons();
            }
        }

        private void UpdateCommentButtons()
        {
            if (_commentReviewButtons == null || _commentReviewButtons.Length == 0)
            {
                return;
            }

            try
            {
                int buttonAmount = _commentReviewButtons.Length;
                // With 5 buttons, 12 comments and page 2, commentFrom is 10 and commentCount is 2,
                // so buttons 0 and 1 show comments 10 and 11 and buttons 2 to 4 are hidden.
                int commentFrom = buttonAmount * _commentPage;
                // A null array counts as zero comments, which leaves every button hidden.
                int commentCount = _comments == null ? 0 : _comments.Length - commentFrom;

                for (int i = 0; i < commentCount && i < buttonAmount; i++)
                {
                    var comment = _comments[i + commentFrom];

                    string meshToDisplay = comment.ComponentInstanceId;

                    // For attached and sticky-note comments the stored id has its last path
                    // component removed first, so the label names the part one level up the path.
                    if (comment.PlacementType == "AttachedToPart" || 
                        comment.PlacementType == "StickyNote")
                    {
                        meshToDisplay = BaseCommentsManager.Instance.RemoveLastComponentFromPath(meshToDisplay);
                    }

                    _commentReviewButtons[i].Show(comment, BaseCommentsManager.Instance.ExtractLastName(meshToDisplay));
                }

                for (int i = commentCount; i < buttonAmount; i++)
                {
                    _commentReviewButtons[i].Hide();
                }

                _pageBackButton.interactable = _commentPage > 0;
                // Next is enabled only while more comments remain past this page, and Back only
                // when not on the first page. The page buttons change the counter without bounds
                // checks, so these flags are what keep paging in range.
                _pageNextButton.interactable = commentCount > buttonAmount;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Comment Entries error: {e.Message}");
            }
        }

        #endregion

        #region Button Calls

        public void OnPageBackButtonPressed()
        {
            _commentPage--;
            
            UpdateCommentButtons();
        }
        public void OnPageNextButtonPressed()
        {
            _commentPage++;
            
            UpdateCommentButtons();
        }

        public void OnRefreshButtonPressed()
        {
            _commentsPanel.RefreshCommentsListing(true);
        }

        public void OnRejectButtonPressed()
        {
            _commentsPanel.CommentRejected();
        }
        
        public void OnAcceptButtonPressed()
        {
            _commentsPanel.CommentAccepted();
        }
        
        #endregion
    }
}
