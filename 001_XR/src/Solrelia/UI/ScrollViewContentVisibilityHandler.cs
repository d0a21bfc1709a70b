/*
 * Culls scroll-view items in each LateUpdate by activating only those whose vertical extent
 * overlaps an enlarged view area, and skips the work while the scrollbar value is unchanged. New
 * content is checked normally on the next frame, then force-updated on the frame after, once the
 * items have had a frame to initialise.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.UI
{
    public class ScrollViewContentVisibilityHandler : MonoBehaviour
    {
        #region Private Variables

        private RectTransform _viewArea;

        private Scrollbar _viewVerticalScrollbar;

        private List<ScrollViewElementActiveStateHandler> _scrollViewContent = new List<ScrollViewElementActiveStateHandler>();

        /// <summary>
        /// Starts at 0, so an unforced check with the scrollbar at 0 does nothing until a forced
        /// update runs.
        /// </summary>
        private float _lastCheckValue;

        private bool _recalculateNextFrame; 

        private bool _recalculateRequired;

        #endregion

        #region Public Methods
        public void SetViewArea(RectTransform viewArea, Scrollbar viewVerticalScrollbar)
        {
            _viewArea = viewArea;
            _viewVerticalScrollbar = viewVerticalScrollbar;
        }

        public void SetViewContent(List<ScrollViewElementActiveStateHandler> scrollViewContent)
        {
            _scrollViewContent = scrollViewContent;
            _recalculateNextFrame = true;
        }

        public void UpdateView(bool forceUpdate = false)
        {
            if (_viewArea == null || _viewVerticalScrollbar == null || _scrollViewContent == null)
            {
                return;
            }

            float currentScrollbarValue = _viewVerticalScrollbar.value;
            // Return if we don't need to update the view.
            if (_lastCheckValue == currentScrollbarValue && forceUpdate == false)
            {
                return;
            }

            Rect viewAreaRect = _viewArea.rect;
            // Setting Rect.size keeps xMin and yMin, so the area grows only toward its max edges:
            // a 100 by 200 rect at (-50,-100) becomes 150 by 300, and its yMax moves from 100 to
            // 200.
            viewAreaRect.size *= 1.5f;

            for (int i = 0; i < _scrollViewContent.Count; ++i)
            {
                // Each item's rect starts at its pivot in view-area local space and takes its size
                // from the visibility RectTransform.
                _scrollViewContent[i].SetActiveState(
                    Intersect(new Rect(_viewArea.transform.InverseTransformPoint(_scrollViewContent[i].transform.position),
                         _scrollViewContent[i].VisibilityElementRectTransform.rect.size), viewAreaRect));
            }

            _lastCheckValue = currentScrollbarValue;

            if (_recalculateRequired)
            {
                _recalculateRequired = false;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Tests only the vertical ranges, and edges that just touch count as overlapping.
        /// </summary>
        private bool Intersect(Rect box0, Rect box1)
        {
            if (box0.yMax < box1.yMin || box0.yMin > box1.yMax)
            {
                return false;
            }
            return true;
        }

        private void LateUpdate()
        {
            UpdateView(_recalculateRequired);

            // This is to give the gameobjects a frame to initialise the first time.
            if (_recalculateNextFrame)
            {
                _recalculateRequired = true;
                _recalculateNextFrame = false;
            }
        }
        #endregion
    }
}
