using UnityEngine;
using XR.Animation;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The guide's animations overview: one preview row for each animated model's animation.
    /// Picking a row plays that animation and pauses the others.
    /// </summary>
    public class AnimationInterfacePanel : BaseAnimationOverview
    {
        public override void AnimationRowSelected(IAnimationController animation)
        {
            foreach (var controller in _instantiatedPreviewRows.Keys)
            {
                if (controller != animation)
                {
                    controller.AnimationVM.Pause();
                }
            }

            if (animation != null && animation.AnimationVM.PlaybackReady)
            {
                animation.AnimationVM.Play();
            }
        }

        /// <summary>
        /// Becomes the interface panel of the animation manager, so the controllers of the
        /// guide's animated models add their rows here.
        /// </summary>
        private void Start()
        {
            if (BaseAnimationManager.Instance != null)
            {
                BaseAnimationManager.Instance.SetAnimationInterfacePanel(this);
            }
        }
    }
}
