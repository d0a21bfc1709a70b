/*
 * Adds two world-space visibility checks to cached-file rows shown in a VR scroll view.
 * OnScrollAreaMoved enables the row's UI parent only while its world Y lies strictly between 0.5
 * and 3.5. Once SetScrollViewClipHeights has supplied the view's bottom and top,
 * UpdateRenderingStateFromCurrentWorldHeight sets the row to alpha 0 whenever any part of it
 * crosses those limits.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

namespace XR.ManageCache
{
    public abstract class CachedFileRow : BaseCachedFileRow
    {
        [Header("VR App Fields")]
        [SerializeField] private GameObject _uiActiveParent = null;
        [SerializeField] private CanvasGroup _canvasGroup = null;
        
        private RectTransform rt = null;
        float? _scrollViewTopHeight = null;
        float? _scrollViewBottomHeight = null;

        public void OnScrollAreaMoved(Vector2 movement)
        {
            
            _uiActiveParent.SetActive(transform.position.y > 0.5f && transform.position.y < 3.5f);
            
        }

        public void SetScrollViewClipHeights(float scrollViewBottom, float scrollViewTop)
        {
            _scrollViewTopHeight = scrollViewTop;
            _scrollViewBottomHeight = scrollViewBottom;
        }

        public void UpdateRenderingStateFromCurrentWorldHeight()
        {
            // Does nothing until both clip heights are set. Example: with bottom 1.0 and top 3.0,
            // a row spanning 0.8 to 1.2 is hidden because its bottom is below 1.0, while a row
            // spanning 1.5 to 1.9 stays at alpha 1.
            if (_scrollViewTopHeight != null 
                && _scrollViewBottomHeight != null) 
            { 
                float outerTopHeight = _scrollViewTopHeight.Value;
                float outerBottomHeight = _scrollViewBottomHeight.Value;

                if (rt == null)
                {
                    rt = transform as RectTransform;
                }

                rt.GetWorldSpaceYPosExtremes(out float objectTopHeight, out float objectBottomHeight);
                bool shouldBeVisible = true;

                if (objectTopHeight > outerTopHeight)
                {
                    shouldBeVisible = false;
                }

                if (objectBottomHeight < outerBottomHeight)
                {
                    shouldBeVisible = false;
                }

                _canvasGroup.alpha = shouldBeVisible ? 1 : 0;
            }
        }
    }
}
