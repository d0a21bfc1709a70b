using UnityEngine;
using UnityEngine.UI;

namespace XR.Utility
{
    /// <summary>
    /// A utility library of extensions to the Unity ScrollRect class.
    /// </summary>
    public static class ScrollRectExtensions
    {
        /// <summary>
        /// Scroll a scrollrect to a specific position. The origin of the scroll rect is the position of it's enclosed
        /// rect transform, NOT the position of it's contents.
        /// </summary>
        public static void BringChildIntoView(this ScrollRect instance, RectTransform child)
        {
            // Content is moved between frames, must force an update to ensure positions are correct.
            Canvas.ForceUpdateCanvases();

            Vector2 position = instance.viewport.localPosition;
            Vector2 childPosition = child.localPosition;
            // x is always reset to 0. The child's position must be local to content, so it must be
            // a direct child. For example, viewport y 0 and child y -300 give content y 300.
            Vector2 returnPosition = new Vector2(0f, 0 - (position.y + childPosition.y));
            instance.content.localPosition = returnPosition;
        }
    }
}
