/*
 * Controls hover timing for a placed comment's pop-up. PopUpOpen starts a countdown that shows the
 * comment's canvas after 0.2 seconds of hover, and PopUpClose starts one that hides it 0.5 seconds
 * after hover ends. Both change the canvas only when the comment's visibility is VisibleOnHover;
 * otherwise they keep waiting frame by frame. The two methods are protected, so subclasses trigger
 * them. Subclasses also supply the pointer-exit subscription on the drag handle that keeps the
 * pop-up open when the pointer moves onto it.
 */
using System.Collections;

using UnityEngine;

using XR.General;

namespace XR.Comments
{
    public abstract class BasePlacedCommentPopUpHandler : MonoBehaviour
    {
        [SerializeField] private BasePlacedComment _placedComment;
        [SerializeField] private DraggableAnnotationHandler _draggableAnnotationHandler;

        private const float TOTAL_POP_UP_TIME = 0.2f;
        private const float POP_UP_REMAIN_OPEN_TIME = 0.5f;

        private bool _popUpActive = false;
        private bool _isSubscribedToOnPointerExit = false;
        private float _timeUntilPopUpOpens = 0.0f;
        private float _timeUntilPopUpCloses = 0.0f;

        /// <summary>
        /// PopUpOpen sets this and PopUpClose clears it. Each countdown loop stops as soon as it
        /// flips.
        /// </summary>
        public bool IsHovered = false;

        protected void PopUpOpen()
        {
            // Ignoring repeat calls while already hovered stops a second open countdown from
            // starting, and the isActiveAndEnabled check avoids starting a coroutine on an
            // inactive object.
            if (!IsHovered && isActiveAndEnabled)
            {
                IsHovered = true;
                _timeUntilPopUpOpens = TOTAL_POP_UP_TIME;
                StartCoroutine(OpenPopUpCountdown());
            }
        }

        protected void PopUpClose()
        {
            if (_isSubscribedToOnPointerExit)
            {
                RemovePointerExit(_draggableAnnotationHandler);
                _isSubscribedToOnPointerExit = false;
            }

            IsHovered = false;

            // No close countdown is needed when the pop-up never opened.
            if (_popUpActive)
            {
                _timeUntilPopUpCloses = POP_UP_REMAIN_OPEN_TIME;
                StartCoroutine(ClosePopUpCountdown());
            }
        }

        /// <summary>
        /// Hovering the drag handle skips the rest of the delay and opens the pop-up at once.
        /// Example: 0.2 seconds at 0.05 seconds per frame opens after four frames. Under a setting
        /// other than VisibleOnHover the loop keeps yielding until hover ends or the setting
        /// changes.
        /// </summary>
        private IEnumerator OpenPopUpCountdown()
        {
            while (IsHovered && !_popUpActive)
            {
                if (_timeUntilPopUpOpens > 0.0f && !_draggableAnnotationHandler.IsHoveredOver)
                {
                    _timeUntilPopUpOpens -= Time.deltaTime;
                    yield return null;
                }
                else
                {
                    if (_placedComment.CurrentVisibilitySetting == PlacedCommentsVisibility.VisibleOnHover)
                    {
                        _placedComment.DisplayCanvas(true);
                        _popUpActive = true;
                    }
                    else
                    {
                        yield return null;
                    }
                }
            }
        }

        private IEnumerator ClosePopUpCountdown()
        {
            while (!IsHovered && _popUpActive)
            {
                // if the user goes from hovering over the text canvas to the handle it keeps the pop up open, subscribing to the pointer exit of the handle until it is not hovered and the countdown can restart
                if (_draggableAnnotationHandler.IsHoveredOver && !_isSubscribedToOnPointerExit)
                {
                    SubscribeToPointerExit(_draggableAnnotationHandler);
                    _isSubscribedToOnPointerExit = true;
                    // Leaving the loop ends this countdown with the pop-up still open. A new close
                    // countdown starts only on another PopUpClose call, which also removes this
                    // subscription.
                    break;
                }

                if (_timeUntilPopUpCloses > 0.0f)
                {
                    _timeUntilPopUpCloses -= Time.deltaTime;
                    yield return null;
                }
                else
                {
                    if (_placedComment.CurrentVisibilitySetting == PlacedCommentsVisibility.VisibleOnHover)
                    {
                        _placedComment.DisplayCanvas(false);
                        _popUpActive = false;
                    }
                    else
                    {
                        yield return null;
                    }
                }
            }
        }

        protected abstract void SubscribeToPointerExit(DraggableAnnotationHandler draggableAnnotationHandler);
        protected abstract void RemovePointerExit(DraggableAnnotationHandler draggableAnnotationHandler);
    }
}
