using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.UI;

namespace XR.Comments
{
    /// <summary>
    /// PlacedComment version of CommentReviewButton.
    /// Overrides Awake so that selecting a placed comment is routed through the comments panel listing.
    /// </summary>
    public class PlacedCommentReviewButton : CommentReviewButton
    {
        /// <summary>
        /// Read-only access to the button's current comment, which can be null before any comment
        /// has been shown.
        /// </summary>
        public SessionComment Comment => _comment;

        // Public Methods
        public void ClearComponentInstanceId()
        {
            // Nothing happens while no comment is assigned.
            if (_comment != null)
            {
                _comment.ComponentInstanceId = string.Empty;
            }
        }
        
        // MonoBehaviour
        private void Awake()
        {
            // The lambda parameter hides the field, so the comment that gets selected is the one
            // passed in, not _comment.
            OnSelected = _comment =>
            {
                BaseCommentsPanel.Instance.ListingPanelCommentSelected(_comment);
            };
        }
    }
}
