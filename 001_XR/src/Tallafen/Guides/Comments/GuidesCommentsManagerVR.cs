using System;
using System.Collections;
using Solrelia.OpenXR;
using UnityEngine;

namespace Tallafen.Guides.Comments
{
    /// <summary>
    /// The comments manager of the VR guide: a picture comment is taken when the user presses the
    /// right (primary) controller's trigger.
    /// </summary>
    public class GuidesCommentsManagerVR : GuidesCommentsManager
    {
        protected override IEnumerator WaitForMouse()
        {
            var handler = GestureManager.Instance != null ? GestureManager.Instance.PrimaryControllerGestureHandler : null;
            if (handler == null)
            {
                Debug.LogWarning("No controller to take the photo with.");
                yield break;
            }

            // The press that chose the picture comment is let go first.
            while (handler.TriggerHeld)
            {
                yield return null;
            }

            bool pressed = false;
            Action onPressed = () => pressed = true;
            handler.TriggerPressed += onPressed;
            try
            {
                while (!pressed && _commentType == GuideCommentType.Picture)
                {
                    yield return null;
                }
            }
            finally
            {
                handler.TriggerPressed -= onPressed;
            }

            if (pressed && _commentType == GuideCommentType.Picture)
            {
                yield return StartCoroutine(TakePhoto());
            }
        }
    }
}
