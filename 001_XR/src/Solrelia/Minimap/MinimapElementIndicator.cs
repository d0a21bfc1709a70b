using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Minimap
{
    // MinimapElementIndicator

    // A Unity UI-based element which appears on the Minimap to 
    // represent a specific point in the world e.g. player position.

    public class MinimapElementIndicator : MonoBehaviour
    {
        // Serialized for Debug
        [Header("Serialized For Debug")]
        [SerializeField] private MinimapElement _linkedElement = null;
        [SerializeField] private MinimapOutOfFrameIndicator _outOfFrameIndicator = null;
        /// <summary>
        /// LinkedElement is null until Initialise runs; RefreshGraphics and
        /// OnIndicatorButtonPressed dereference it, so Initialise must be called first.
        /// </summary>
        public MinimapElement LinkedElement { get { return _linkedElement; } }
        public MinimapOutOfFrameIndicator OutOfFrameIndicator { get { return _outOfFrameIndicator; } }

        // Whether the indicator is within the camera's orthographic bounds
        [SerializeField] private bool _indicatorIsInFrame = true;
        /// <summary>
        /// Defaults to true, so a new indicator counts as in frame and its edge arrow stays hidden
        /// until the panel reports otherwise.
        /// </summary>
        public bool IsInFrame { get { return _indicatorIsInFrame; } }
        
        // Graphical components
        [SerializeField] private Image _iconImage = null;
        [SerializeField] private Image _iconOutlineImage = null;
        [SerializeField] private Image _secondaryColorImage = null;
        [SerializeField] private UITooltipBehaviour _tooltipBehaviour = null;
        /// <summary>
        /// Reads the image colour rather than the element's graphic, so it reflects the last
        /// RefreshGraphics call.
        /// </summary>
        public Color Color { get { return _iconImage.color; } }
        public Color SecondaryColor { get { return _secondaryColorImage.color; } }


        // Once an indicator is created, it needs an element to link to
        // This allows it to pull positional and rotational data
        public void Initialise(MinimapElement elementToLink)
        {
            _linkedElement = elementToLink;
            RefreshGraphics();
        }


        // If an indicator is disabled in hierarchy, it needs to tell any
        // potential out-of-range indicator there is not target
        public void OnEnable()
        {
            if (_outOfFrameIndicator != null)
            {
                // Re-evaluating here lets a re-enabled indicator bring its edge arrow back if it
                // is still out of frame.
                _outOfFrameIndicator.EvaluateActiveState();
            }
        }


        // If an indicator is destroyed, it needs to tell any potential
        // out-of-range indicator there is not target
        public void OnDestroy()
        {
            if (_outOfFrameIndicator != null)
            {
                // At this point the indicator may still count as active in the hierarchy, so the
                // edge arrow's evaluation can see it as present.
                _outOfFrameIndicator.EvaluateActiveState();
            }
        }


        // Refresh the indicator's graphics to reflect those of the
        // MinimapElement it's linked to
        public void RefreshGraphics()
        {
            _iconImage.sprite = _linkedElement.Graphic.Icon;
            _iconImage.color = _linkedElement.Graphic.Color;
            this.transform.localScale = Vector3.one * _linkedElement.Graphic.ScaleFactor;

            _iconOutlineImage.gameObject.SetActive(_linkedElement.Graphic.UseOutline);
            // The outline copies the main icon sprite, so both change together whenever the
            // element's icon changes.
            if (_iconOutlineImage.gameObject.activeSelf)
            {
                _iconOutlineImage.sprite = _linkedElement.Graphic.Icon;
                _iconOutlineImage.color = _linkedElement.Graphic.OutlineColor;
            }

            // Color.clear is the marker for no secondary colour; any other value, even a
            // transparent one with non-zero RGB, shows the secondary image.
            if (_linkedElement.Graphic.SecondaryColor == Color.clear)
            {
                _secondaryColorImage.gameObject.SetActive(false);
            }
            else
            {
                _secondaryColorImage.gameObject.SetActive(true);
                _secondaryColorImage.color = _linkedElement.Graphic.SecondaryColor;
            }

            _tooltipBehaviour.Name = _linkedElement.TooltipName;
            _tooltipBehaviour.Description = _linkedElement.TooltipDescription;
            // Elements that rotate with their target keep the tooltip unrotated, and fixed
            // elements let it follow the Z rotation.
            _tooltipBehaviour.TooltipMatchesZRotation = !_linkedElement.MatchRotation;
        }


        // Called when the indicator itself is pressed on the panel
        public void OnIndicatorButtonPressed()
        {
            _linkedElement.OnIndicatorSelected();
        }


        // Set the indicator this indicator should track when out of frame
        public void SetOutOfFrameIndicator(MinimapOutOfFrameIndicator outOfFrameIndicator)
        {
            _outOfFrameIndicator = outOfFrameIndicator;
        }


        // Called by an indicator if it's within frame bounds 
        public void SetIndicatorIsInFrame(bool isInFrame)
        {
            _indicatorIsInFrame = isInFrame;
        }


        // This allows indicators to be destroyed from anywhere 
        public void Destroy()
        {
            if (_outOfFrameIndicator != null)
            {
                // The edge arrow is owned by this indicator and is destroyed with it, so it never
                // outlives its target.
                Destroy(_outOfFrameIndicator.gameObject);
            }

            Destroy(gameObject);
        }
    }
}
