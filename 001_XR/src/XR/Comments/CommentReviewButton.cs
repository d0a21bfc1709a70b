/*
 * A list button for one session comment. Initialise supplies the view model and the selection
 * callback, Show fills the component, author, date and icon from the comment, and Select passes
 * the stored comment to the callback. The component label depends on the placement type, and falls
 * back to the instance name when no type is set.
 */
using System;

using TMPro;


using UnityEngine;
using UnityEngine.UI;

using XR.External;

namespace XR.Comments
{
    public class CommentReviewButton : MonoBehaviour
    {
        [Header("Comment Review Button fields")]
        [SerializeField] private Image typeImage;
        [SerializeField] private TMP_Text componentName;
        [SerializeField] private TMP_Text authorText;
        [SerializeField] private TMP_Text dateText;

        private BaseCommentsViewModel _commentsVM;

        protected SessionComment _comment;

        protected Action<SessionComment> OnSelected;

        /// <summary>
        /// Returns Guid.Empty until Show or UpdateCommentDetails supplies a comment.
        /// </summary>
        public Guid Id => _comment?.Id ?? Guid.Empty;
            
        public void Initialise(BaseCommentsViewModel commentsVM, Action<SessionComment> onSelectedAction)
        {
            _commentsVM = commentsVM;
            OnSelected = onSelectedAction;
        }

        /// <summary>
        /// Example: PlacementType "SelectedPart" with instance "Bolt" gives "Selected component:
        /// Bolt", and with no instance gives "Selected component deleted". A placement type not
        /// listed leaves the label unchanged.
        /// </summary>
        public void Show(SessionComment comment, string instanceName)
        {
            _comment = comment;
            if (!string.IsNullOrEmpty(comment.PlacementType))
            {
                switch (comment.PlacementType)
                {
                    case "NotLinked":
                        {
                            componentName.text = "No Linked Component";
                            break;
                        }
                    case "SelectedPart":
                        {
                            componentName.text = "Selected component" + (!string.IsNullOrEmpty(instanceName)
                                ? ": " + instanceName
                                : " deleted");
                            break;
                        }
                    case "AttachedToPart":
                    case "StickyNote":
                        {
                            componentName.text = "Attached component " + (!string.IsNullOrEmpty(instanceName) ? ": " + instanceName : " deleted");
                            break;
                        }
                }
            }
            else
            {
                componentName.text = !string.IsNullOrEmpty(instanceName)
                    ? "Selected component: " + instanceName
                    : "No linked component";
            }
            authorText.text = comment.Author;
            dateText.text = comment.CreatedDate.ToString("dd MMM yyyy HH:mm:ss");
            // When Initialise supplied no view model, the comments panel singleton's view model
            // provides the icon.
            typeImage.sprite = _commentsVM != null ? _commentsVM.GetIconForCommentType(comment) : BaseCommentsPanel.Instance.CommentsVM.GetIconForCommentType(comment);

            // Instances of PlacedCommentReviewButton are not activated here, so their visibility
            // is left to that subclass.
            if (this is not PlacedCommentReviewButton)
            {
                gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Only the stored comment is replaced; the labels keep their old text until Show runs
        /// again.
        /// </summary>
        public void UpdateCommentDetails(SessionComment comment)
        {
            _comment = comment;
        }

        public virtual void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Requires Initialise to have set the callback first.
        /// </summary>
        public virtual void Select()
        {
            OnSelected.Invoke(_comment);
        }
    }
}
