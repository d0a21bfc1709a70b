using UnityEngine;

namespace XR.Animation
{
    /// <summary>
    /// The animation manager of the core interface. It hands its overview panel to the base
    /// manager as the animation interface, and shows the way into that panel only while some
    /// loaded model has animations.
    /// </summary>
    public class AnimationManager : BaseAnimationManager
    {
        [SerializeField]
        BaseAnimationOverview _animationOverview;

        /// <summary>
        /// The menu entry that opens the animation overview.
        /// </summary>
        [SerializeField]
        GameObject _animationPanelAccessButton;

        bool _hasInitialised;

        public bool IsAnimationAvailable { get; private set; }

        /// <summary>
        /// A repeat call does nothing, so the overview is set up only once.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            SetAnimationInterfacePanel(_animationOverview);
            _animationOverview.Initialise(this);

            _hasInitialised = true;

            SetAnimationAvailable(ApplicationManager.Instance.AnimationAvailable);
        }

        /// <summary>
        /// When no animation is left, the overview is also closed.
        /// </summary>
        public override void SetAnimationAvailable(bool animationAvailable)
        {
            IsAnimationAvailable = animationAvailable;

            if (_animationPanelAccessButton != null)
            {
                _animationPanelAccessButton.SetActive(animationAvailable);
            }

            if (!animationAvailable && _animationOverview != null)
            {
                _animationOverview.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Opens or closes the animation overview; it only opens while animations are available.
        /// </summary>
        public void SetOverviewVisible(bool isVisible)
        {
            if (_animationOverview != null)
            {
                _animationOverview.gameObject.SetActive(isVisible && IsAnimationAvailable);
            }
        }
    }
}
