/*
 * Maps the inner and outer sliders onto the base radii at ten slider units per metre and wires the
 * clipping toggle. It asks the minimap to redraw two frames after the mode changes or a slider
 * handle is released. Initialise must run before any TransitionManager wakes, because Initialise
 * is where the static Instance is set.
 */
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.UI;

namespace XR.RoomTransition
{
    public class TransitionInterfaceManager : BaseTransitionInterfaceManager
    {
        [SerializeField]
        protected Slider _innerRadiusSlider;
        [SerializeField]
        protected Slider _outerRadiusSlider;
        [SerializeField]
        private InteractionMenuToggle _transitionClippingToggle;

        private bool _hasInitialised;
        private bool _hasBeenActive;

        private TransitionManager _transitionManager;
        /// <summary>
        /// Slider units per metre: a slider value of 125 means 12.5 m, and an outer limit of 50 m
        /// becomes a slider maximum of 500.
        /// </summary>
        private static float SLIDER_INCREMENT = 10.0f;


        protected override TransitionManager TransitionManager
        {
            get
            {
                return _transitionManager;
            }
        }

        public void Initialise()
        {
            // The guard makes repeated calls set Instance and the toggle's reset behaviour only
            // once.
            if (!_hasInitialised)
            {
                BaseTransitionInterfaceManager.Instance = this;
                _transitionClippingToggle.SetCanIgnoreResetRequests(true);
                _hasInitialised = true;
            }
        }

        public void SetToggleIsOnState(bool isOn)
        {
            _transitionClippingToggle.SetToggleState(isOn, false);
        }

        public void SetAvailableState(bool transitioningAvailable)
        {
            _transitionClippingToggle.SetSelectableActiveState(transitioningAvailable);
        }

        /// <summary>
        /// Clears the link between TransitionManager and TransitionInterfaceManager, stopping updates to sphere collider scaling outside of valid scenarios 
        /// </summary>
        public void ClearLinkedTransitionManager()
        {
            // After clearing, the base null checks turn slider changes into label-only updates.
            _transitionManager = null;
        }

        /// <summary>
        /// Sets the link between the TransitionManager, responsible for model transition, and TransitionInterfaceManager, responsible for user interface. 
        /// Updates TransitionManager if player already has transitionManager script attached
        /// </summary>
        public void SetLinkedTransitionManager(TransitionManager transitionManager)
        {
            _transitionManager = transitionManager;
            SetLinkedTransitionManager();
        }

        public override void OnTransitioningModeToggleValueChanged(bool isOn)
        {
            if (isOn && !_hasBeenActive)
            {
                _hasBeenActive = true;
            }
            base.OnTransitioningModeToggleValueChanged(isOn);
            MinimapManager.Instance.UpdateMapRenderAfterFrames(2);
        }

        public override void OnTransitionModeChangedOverride(bool isOn)
        {
            base.OnTransitionModeChangedOverride(isOn);
            _transitionClippingToggle.SetToggleState(isOn, false);
        }

        public override void ResetInnerOuterLimits()
        {
            base.ResetInnerOuterLimits();
            // 200 slider units is 20 m, which matches the 20 m limit restored by the base reset.
            _innerRadiusSlider.maxValue = 200.0f;
            _outerRadiusSlider.maxValue = 200.0f;
        }

        public void OnRadiusSliderHandleReleased()
        {
            MinimapManager.Instance.UpdateMapRenderAfterFrames(2);
        }

        public void OnInnerRadiusSliderValueChanged(float value)
        {
            // The radius is stored before the base handler compares and clamps. Moving the outer
            // slider to the same raw value keeps that slider in step with the clamped outer
            // radius.
            _innerSphereRadius = value / SLIDER_INCREMENT;

            if (_innerSphereRadius > _outerSphereRadius)
            {
                _outerRadiusSlider.value = value;
            }

            OnInnerRadiusSliderValueChanged();
        }

        public void OnOuterRadiusSliderValueChanged(float value)
        {
            // Same order as the inner handler, except the inner slider is pulled down when the
            // outer radius drops below it.
            _outerSphereRadius = value / SLIDER_INCREMENT;
            if (_outerSphereRadius < _innerSphereRadius)
            {
                _innerRadiusSlider.value = value;
            }

            OnOuterRadiusSliderValueChanged();
        }

        protected override void ChangeSliderLimit(float newOuterLimit)
        {
            _innerRadiusSlider.maxValue = newOuterLimit * SLIDER_INCREMENT;
            _outerRadiusSlider.maxValue = newOuterLimit * SLIDER_INCREMENT;
        }

        protected override void UpdateSliders()
        {
            // Slider positions are written before the labels so both show the same radii; Unity
            // clamps any value above maxValue.
            _innerRadiusSlider.value = _innerSphereRadius * SLIDER_INCREMENT;
            _outerRadiusSlider.value = _outerSphereRadius * SLIDER_INCREMENT;

            base.UpdateSliders();
        }

        /// <summary>
        /// The toggle's tooltip is suppressed while this panel is enabled and restored when the
        /// panel is disabled.
        /// </summary>
        public void OnEnable()
        {
            _transitionClippingToggle.HasTooltip = false;
            TooltipManager.Instance.HideTooltip();
        }

        private void OnDisable()
        {
            _transitionClippingToggle.HasTooltip = true;
        }
    }
}
