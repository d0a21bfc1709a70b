/*
 * Hides a credit entry, by setting its CanvasGroup alpha to 0, when the entry lies wholly outside
 * the scroll view's stored world-space vertical bounds, and shows it with alpha 1 otherwise.
 */
using XR.Utility;
using UnityEngine;

namespace XR.Credits
{
    public class LibraryCreditDisplayElement : LibraryCreditDisplayElementBase
    {
        [Header("VR Only")]
        [SerializeField]
        CanvasGroup _canvasGroup = null;

        RectTransform rt;

        float? _scrollViewTopHeight = null;
        float? _scrollViewBottomHeight = null;

        public override void SetLinkedCredit(LibraryCredit creditObject)
        {
            // rt is cached here and read by UpdateRenderingStateFromCurrentWorldHeight, so
            // SetLinkedCredit must run first.
            rt = transform as RectTransform;
            base.SetLinkedCredit(creditObject);
        }

        public void SetScrollViewClipHeights(float scrollViewBottom, float scrollViewTop)
        {
            _scrollViewTopHeight = scrollViewTop;
            _scrollViewBottomHeight = scrollViewBottom;
        }

        public void UpdateRenderingStateFromCurrentWorldHeight()
        {
            // Does nothing until SetScrollViewClipHeights has been called.
            if (_scrollViewTopHeight == null || _scrollViewBottomHeight == null)
            {
                return;
            }

            var scrollViewTop = _scrollViewTopHeight.GetValueOrDefault();
            var scrollViewBottom = _scrollViewBottomHeight.GetValueOrDefault();

            rt.GetWorldSpaceYPosExtremes(out var min, out var max);

            var enabled = true;
            // Hidden only when entirely above the top or below the bottom. With a top of 2, an
            // entry spanning 1.8 to 2.3 stays visible.
            if (min > scrollViewTop)
            {
                enabled = false;
            }
            if (max < scrollViewBottom)
            {
                enabled = false;
            }

            _canvasGroup.alpha = enabled ? 1f : 0f;
        }
    }
}
