/*
 * Shows one animation in the overview list and keeps its texts in step with the animation's state.
 * OnInstantiate drops any earlier link and subscribes to three events of the animation, and each
 * of those events rewrites all of the row's texts through SetPreviewRowDetails. Until the view
 * model reports playback ready, the model and frameset texts stay empty, the state reads
 * "Loading..." and the select button is disabled. The progress and error panels are exposed so the
 * animation's controller can report loading on this row. OnDestroy unsubscribes, so the animation
 * no longer calls into a destroyed row.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.Animation
{
    /// <summary>
    /// One row of the animation overview: the animation, its model, the selected frameset and what
    /// it is doing now, plus the progress and error panels its loading reports on. Selecting the
    /// row passes its animation to the animation interface.
    /// </summary>
    public class AnimationPreviewRow : MonoBehaviour
    {
        [SerializeField] TMP_Text _animationNameText;
        [SerializeField] TMP_Text _modelNameText;
        [SerializeField] TMP_Text _framesetNameText;
        [SerializeField] TMP_Text _playbackStateText;
        [SerializeField] Button _selectButton;

        [Header("Overlay Panels")]
        [SerializeField] BaseProgressPanelViewModel _progressPanel;
        [SerializeField] BaseErrorPanelViewModel _errorPanel;

        IAnimationController _linkedAnimation;

        public IAnimationController LinkedAnimation => _linkedAnimation;
        public BaseProgressPanelViewModel ProgressPanelVM => _progressPanel;
        public BaseErrorPanelViewModel ErrorPanelVM => _errorPanel;

        /// <summary>
        /// Links the row to its animation. The model name and framesets are known only once the
        /// animation is ready to play, so the row fills them in then.
        /// </summary>
        public void OnInstantiate(IAnimationController animExp)
        {
            // Unsubscribing first means that linking the row to another animation leaves no
            // handlers on the old one, and linking the same animation again does not add its
            // handlers twice.
            UnlinkAnimation();

            // animExp is used straight away to subscribe to its events, so it must not be null.
            _linkedAnimation = animExp;
            _linkedAnimation.AnimationPlaybackReadyStateChanged += OnPlaybackReadyStateChanged;
            _linkedAnimation.AnimationPlaybackModeChanged += OnPlaybackModeChanged;
            _linkedAnimation.AnimationFramesetChanged += OnFramesetChanged;

            if (_animationNameText != null)
            {
                _animationNameText.text = animExp.AnimationName;
            }

            SetPreviewRowDetails();
        }

        /// <summary>
        /// Writes the row's texts from the linked animation's current state.
        /// </summary>
        public void SetPreviewRowDetails()
        {
            if (_linkedAnimation == null)
            {
                return;
            }

            AnimationViewModel animationVM = _linkedAnimation.AnimationVM;
            // A missing view model counts as still loading, the same as one whose PlaybackReady
            // flag is false.
            bool isReady = animationVM != null && animationVM.PlaybackReady;

            if (_modelNameText != null)
            {
                _modelNameText.text = isReady ? _linkedAnimation.ModelDisplayName : string.Empty;
            }

            if (_framesetNameText != null)
            {
                _framesetNameText.text = isReady ? animationVM.CurrentFramesetName : string.Empty;
            }

            if (_playbackStateText != null)
            {
                // Example: a ready animation in FastRewind mode shows "Fast rewind", while one
                // that is not yet ready shows "Loading..." whatever its mode.
                _playbackStateText.text = isReady ? GetPlaybackStateText(animationVM.CurrentPlaybackMode) : "Loading...";
            }

            if (_selectButton != null)
            {
                // The button stays disabled until the animation is ready, which matches the test
                // in OnSelectButtonPressed.
                _selectButton.interactable = isReady;
            }
        }

        /// <summary>
        /// Called by the row's button: the animation interface shows this animation.
        /// </summary>
        public void OnSelectButtonPressed()
        {
            // The readiness test is repeated here rather than relying on the button's state, so a
            // call made while the animation is loading does nothing.
            if (_linkedAnimation == null || _linkedAnimation.AnimationVM == null || !_linkedAnimation.AnimationVM.PlaybackReady)
            {
                return;
            }

            // If either the manager or its interface panel is absent, nothing is selected.
            BaseAnimationManager.Instance?.InterfacePanel?.AnimationRowSelected(_linkedAnimation);
        }

        public static string GetPlaybackStateText(AnimationPlaybackMode playbackMode)
        {
            switch (playbackMode)
            {
                case AnimationPlaybackMode.Play:
                    return "Playing";
                case AnimationPlaybackMode.FastForward:
                    return "Fast forward";
                case AnimationPlaybackMode.Rewind:
                    return "Rewinding";
                case AnimationPlaybackMode.FastRewind:
                    return "Fast rewind";
                case AnimationPlaybackMode.Pause:
                // Single-frame steps show the same text as a pause.
                case AnimationPlaybackMode.Previous:
                case AnimationPlaybackMode.Next:
                    return "Paused";
                case AnimationPlaybackMode.Beginning:
                    return "At the beginning";
                case AnimationPlaybackMode.End:
                    return "At the end";
                // Any mode not listed above reads "Stopped".
                default:
                    return "Stopped";
            }
        }

        /// <summary>
        /// The event arguments are ignored, because each handler redraws the whole row from the
        /// animation's current state.
        /// </summary>
        void OnPlaybackReadyStateChanged(bool isReady)
        {
            SetPreviewRowDetails();
        }

        void OnPlaybackModeChanged(AnimationPlaybackMode playbackMode)
        {
            SetPreviewRowDetails();
        }

        void OnFramesetChanged(int framesetIndex)
        {
            SetPreviewRowDetails();
        }

        void UnlinkAnimation()
        {
            if (_linkedAnimation != null)
            {
                _linkedAnimation.AnimationPlaybackReadyStateChanged -= OnPlaybackReadyStateChanged;
                _linkedAnimation.AnimationPlaybackModeChanged -= OnPlaybackModeChanged;
                _linkedAnimation.AnimationFramesetChanged -= OnFramesetChanged;
                _linkedAnimation = null;
            }
        }

        void OnDestroy()
        {
            UnlinkAnimation();
        }
    }
}
