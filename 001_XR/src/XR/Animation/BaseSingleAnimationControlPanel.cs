using UnityEngine;

namespace XR.Animation
{
    /// <summary>
    /// Base of the panel that controls one animation. It follows the animation's events and the
    /// manager's control status and asks the derived panel to redraw; its button handlers pass
    /// the playback commands to the animation while this client is in control.
    /// </summary>
    public abstract class BaseSingleAnimationControlPanel : MonoBehaviour
    {
        protected AnimationViewModel _currentAnimationVM;
        protected IAnimationManager _animManager;

        IAnimationController _currentAnimation;

        public IAnimationController CurrentAnimationExperience => _currentAnimation;

        /// <summary>
        /// Fills the frameset picker from the current animation definition.
        /// </summary>
        protected abstract void PrepareAnimationPicker();
        protected abstract void InControlStatusChangedHandler(bool inControl);
        protected abstract void AnimationLoopEnabledChangedHandler(bool newLoopEnabled);
        /// <summary>
        /// Shows which playback command is in force.
        /// </summary>
        protected abstract void UpdateCurrentAction();
        /// <summary>
        /// Shows the current frame against the last frame.
        /// </summary>
        protected abstract void UpdateProgressBar();

        /// <summary>
        /// A new frameset has its own frame count, so the progress is redrawn.
        /// </summary>
        protected virtual void AnimationFramesetChangedHandler(int newFramesetIndex)
        {
            if (_currentAnimationVM != null && _currentAnimationVM.PlaybackReady)
            {
                UpdateProgressBar();
            }
        }

        /// <summary>
        /// Shows the given animation. A manager passed here replaces the shared animation manager
        /// as the source of the control status.
        /// </summary>
        public void DisplayAnimation(IAnimationController animation, IAnimationManager animManager = null)
        {
            UnlinkAnimation();

            _animManager = animManager ?? BaseAnimationManager.Instance;
            _currentAnimation = animation;
            _currentAnimationVM = animation.AnimationVM;

            _currentAnimation.AnimationFrameChanged += AnimationFrameChangedHandler;
            _currentAnimation.AnimationPlaybackModeChanged += AnimationPlaybackModeChangedHandler;
            _currentAnimation.AnimationFramesetChanged += AnimationFramesetChangedHandler;
            _currentAnimation.AnimationLoopEnabledChanged += AnimationLoopEnabledChangedHandler;
            _currentAnimation.AnimationPlaybackReadyStateChanged += AnimationPlaybackReadyStateChangedHandler;

            if (_animManager != null)
            {
                _animManager.InControlStatusChanged += InControlStatusChangedHandler;
            }

            if (_currentAnimationVM.PlaybackReady)
            {
                RefreshDisplay();
            }

            InControlStatusChangedHandler(IsInControl);
        }

        /// <summary>
        /// Stops following the shown animation.
        /// </summary>
        public void ClearDisplayedAnimation()
        {
            UnlinkAnimation();
        }

        protected bool IsInControl => _animManager == null || _animManager.IsInControl;

        #region Button handlers

        public void OnFastRewindButtonPressed() => RunCommand(vm => vm.FastRewind());
        public void OnRewindButtonPressed() => RunCommand(vm => vm.Rewind());
        public void OnPreviousFrameButtonPressed() => RunCommand(vm => vm.PreviousFrame());
        public void OnPauseButtonPressed() => RunCommand(vm => vm.Pause());
        public void OnNextFrameButtonPressed() => RunCommand(vm => vm.NextFrame());
        public void OnPlayButtonPressed() => RunCommand(vm => vm.Play());
        public void OnFastForwardButtonPressed() => RunCommand(vm => vm.FastForward());
        public void OnBeginningButtonPressed() => RunCommand(vm => vm.Beginning());
        public void OnEndButtonPressed() => RunCommand(vm => vm.End());

        /// <summary>
        /// The loop toggle. Setting the toggle to the value the animation already has sends
        /// nothing, so redrawing the toggle does not echo a command.
        /// </summary>
        public void OnLoopButtonValueChanged(bool isOn)
        {
            if (_currentAnimationVM != null && _currentAnimationVM.LoopEnabled != isOn)
            {
                RunCommand(vm => vm.SetLoopEnabled(isOn));
            }
        }

        #endregion

        void RunCommand(System.Action<AnimationViewModel> command)
        {
            if (_currentAnimationVM == null || !_currentAnimationVM.PlaybackReady || !IsInControl)
            {
                return;
            }

            command(_currentAnimationVM);
        }

        void RefreshDisplay()
        {
            PrepareAnimationPicker();
            UpdateCurrentAction();
            UpdateProgressBar();
            AnimationLoopEnabledChangedHandler(_currentAnimationVM.LoopEnabled);
        }

        void AnimationFrameChangedHandler()
        {
            UpdateProgressBar();
        }

        void AnimationPlaybackModeChangedHandler(AnimationPlaybackMode playbackMode)
        {
            UpdateCurrentAction();
        }

        void AnimationPlaybackReadyStateChangedHandler(bool isReady)
        {
            if (isReady)
            {
                RefreshDisplay();
            }
        }

        void UnlinkAnimation()
        {
            if (_currentAnimation != null)
            {
                _currentAnimation.AnimationFrameChanged -= AnimationFrameChangedHandler;
                _currentAnimation.AnimationPlaybackModeChanged -= AnimationPlaybackModeChangedHandler;
                _currentAnimation.AnimationFramesetChanged -= AnimationFramesetChangedHandler;
                _currentAnimation.AnimationLoopEnabledChanged -= AnimationLoopEnabledChangedHandler;
                _currentAnimation.AnimationPlaybackReadyStateChanged -= AnimationPlaybackReadyStateChangedHandler;
            }

            if (_animManager != null)
            {
                _animManager.InControlStatusChanged -= InControlStatusChangedHandler;
            }

            _currentAnimation = null;
            _currentAnimationVM = null;
        }

        protected virtual void OnDestroy()
        {
            UnlinkAnimation();
        }
    }
}
