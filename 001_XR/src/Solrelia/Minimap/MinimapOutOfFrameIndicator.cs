using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Minimap
{

    // MinimapOutOfFrameIndicator

    // A derivative of the Map Element Indicator, these indicators are 
    // spawned by a map indicator is goes out of frame. The indicator is
    // positioned on the edge of the frame closest to the out-of-frame
    // indicator, and rotates to face it.

    public class MinimapOutOfFrameIndicator : MonoBehaviour
    {
        // Indicator this panel tracks
        private MinimapElementIndicator _targetIndicator;
        [SerializeField] private Image _image;
        [SerializeField] private float _mapEdgePadding = 10f;
        private RectTransform _mapRectTransform;

        // A level of transparency, since these normally overlap with the 
        // outermost pixel of the mini-map
        [SerializeField, Range(0f, 1f)] private float _elementAlpha = 0.75f;


        // Called from a MapElementIndicator - this indicator
        // is shown if off-map
        public void SetColor(Color color)
        {
            _image.color = color;
        }


        // Out of frame indicators are given a target indicator to track
        public void SetTargetElementIndicator(MinimapElementIndicator indicator, RectTransform mapRectTransform)
        {
            _targetIndicator = indicator;
            _mapRectTransform = mapRectTransform;
            indicator.SetOutOfFrameIndicator(this);

            // Elements can choose their secondary colour for the arrow; the alpha is then replaced
            // by _elementAlpha.
            Color color = indicator.LinkedElement.Graphic.UseSecondaryForOutOfFrameIndicator ? indicator.SecondaryColor : indicator.Color;
            color.a = _elementAlpha;
            SetColor(color);
        }


        // Called by the manager when an out-of-frame indicator has
        // exited or entered the frame OR the target indicator 
        // has been destroyed
        // - if the target indicator has been destroyed it maintains the
        //   same position as the element until it is deleted
        public void UpdatePosition()
        {
            if (_targetIndicator != null)
            {
                // This may deactivate the arrow, and the check below then skips positioning it.
                EvaluateActiveState();

                if (gameObject.activeSelf)
                {
                    // only code robust enough for render texture size = 320
                    float widthLimitToClampTo = (_mapRectTransform.rect.width / 2f) - _mapEdgePadding;
                    float heightLimitToClampTo = (_mapRectTransform.rect.height / 2f) - _mapEdgePadding;

                    float xPosition = Mathf.Clamp(_targetIndicator.transform.localPosition.x, -widthLimitToClampTo, widthLimitToClampTo);
                    float yPosition = Mathf.Clamp(_targetIndicator.transform.localPosition.y, -heightLimitToClampTo, heightLimitToClampTo);

                    transform.localPosition = new Vector2(xPosition, yPosition);
                    transform.localEulerAngles = new Vector3(0, 0, GetRotationToTargetIndicator());
                }
            }
        }


        // Out of frame indicators are only shown if their target element
        // is active and out of frame
        public void EvaluateActiveState()
        {
            // All four conditions must hold; a null target always hides the arrow.
            bool activeState = _targetIndicator != null &&
                _targetIndicator.LinkedElement.TrackOutOfFrame &&
                !_targetIndicator.IsInFrame &&
                _targetIndicator.gameObject.activeInHierarchy;

            gameObject.SetActive(activeState);
        }

        
        // The indicator is offset from the edge of the render texture to prevent
        // it overlapping perfectly which can cause graphical issues. The rotation
        // of the indicator on the panel is based on these offsets.
        private float GetRotationToTargetIndicator()
        {
            // only code robust enough for render texture size = 320
            Vector3 targetPos = _targetIndicator.transform.localPosition;
            // These limits must match those in UpdatePosition so the angle agrees with the clamped
            // edge the arrow sits on.
            float widthLimitToClampTo = (_mapRectTransform.rect.width / 2f) - _mapEdgePadding;
            float heightLimitToClampTo = (_mapRectTransform.rect.height / 2f) - _mapEdgePadding;

            // top left quadrants
            if (targetPos.x < -widthLimitToClampTo && targetPos.y > heightLimitToClampTo) { return 45;}
            if (targetPos.x < -widthLimitToClampTo && targetPos.y < -heightLimitToClampTo) { return 135; }

            // top right quadrants
            if (targetPos.x > widthLimitToClampTo && targetPos.y > heightLimitToClampTo) { return 315; }
            if (targetPos.x > widthLimitToClampTo && targetPos.y < -heightLimitToClampTo) { return 225; }

            // place flat on edge on any non-corner skip
            // top
            if (targetPos.y > heightLimitToClampTo) { return 0; }

            // bottom
            if (targetPos.y < -heightLimitToClampTo) { return 180; }

            // right
            if (targetPos.x > widthLimitToClampTo) { return 270; }

            // left
            if (targetPos.x < -widthLimitToClampTo) { return 90; }

            // An in-frame target returns 0, though the arrow is normally inactive then.
            return 0;
        }
    }
}
