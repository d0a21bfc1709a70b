/*
 * Drives one animation's control panel: playback buttons, a scrubbing slider, frame counters and a
 * frameset dropdown, all fed from the inherited _currentAnimationVM and _animManager.
 * UpdateCurrentAction disables the button that matches the current playback mode and syncs the
 * loop toggle, while UpdateProgressBar copies the frame numbers onto the slider and texts. Control
 * status gates all interaction. When not in control, the canvas group and every button behaviour
 * are disabled, and frameset changes arriving from elsewhere are mirrored into the dropdown. When
 * in control, dropdown picks are forwarded to the view model instead.
 */
namespace XR.Animation
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class SingleAnimationControlPanel : BaseSingleAnimationControlPanel
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Slider _scrubbingBar;

        [Header("Single Animation Controls")]
        [SerializeField] private ButtonBehaviour _fastRewindButton;
        [SerializeField] private ButtonBehaviour _rewindButton;
        [SerializeField] private ButtonBehaviour _previousFrameButton;
        [SerializeField] private ButtonBehaviour _pauseButton;
        [SerializeField] private ButtonBehaviour _nextFrameButton;
        [SerializeField] private ButtonBehaviour _playButton;
        [SerializeField] private ButtonBehaviour _fastForwardButton;
        [SerializeField] private ButtonBehaviour _beginningButton;
        [SerializeField] private ButtonBehaviour _endButton;
        [SerializeField] private ButtonBehaviour _loopButton;
        [SerializeField] private TextMeshProUGUI _currentFrameText;
        [SerializeField] private TextMeshProUGUI _maxFrameText;

        [Header("Frameset Picker")]
        [SerializeField] private TMP_Dropdown _framesetPickerDropdown;
        [SerializeField] private GameObject _framesetPickerDropdownArrowGraphic;

        protected override void PrepareAnimationPicker()
        {
            // Clearing first means repeated calls replace the frameset names instead of appending
            // duplicates.
            _framesetPickerDropdown.options.Clear();
            _framesetPickerDropdown.AddOptions(new System.Collections.Generic.List<string>(_currentAnimationVM.AnimationDef.GetFramesetNames()));

            // With one frameset or none there is nothing to choose, so the dropdown is locked and
            // the arrow hidden; e.g. a single name gives Count 1, so interactable is false.
            _framesetPickerDropdown.interactable = _framesetPickerDropdown.options.Count > 1;
            _framesetPickerDropdownArrowGraphic.SetActive(_animManager.IsInControl && _framesetPickerDropdown.options.Count > 1);
            _framesetPickerDropdown.value = _currentAnimationVM.CurrentFramesetIndex;
        }

        protected override void InControlStatusChangedHandler(bool inControl)
        {
            // The canvas group blocks input while the ButtonBehaviour components are switched off
            // as well, so both layers follow the same control flag.
            _canvasGroup.interactable = inControl;
            SetAllButtonBehavioursEnabledState(inControl);

            if (_framesetPickerDropdownArrowGraphic != null)
            {
                // Uses the same rule as PrepareAnimationPicker: the arrow shows only when in
                // control and more than one frameset exists.
                _framesetPickerDropdownArrowGraphic.SetActive(inControl && _framesetPickerDropdown.options.Count > 1);
            }
        }

        protected override void AnimationFramesetChangedHandler(int newFramesetIndex)
        {
            base.AnimationFramesetChangedHandler(newFramesetIndex);
            // Mirrored only when not in control, so the dropdown follows whoever holds control;
            // when in control, the value came from this dropdown already.
            if (_animManager.IsInControl == false)
            {
                _framesetPickerDropdown.value = newFramesetIndex;
            }
        }

        protected override void AnimationLoopEnabledChangedHandler(bool newLoopEnabled)
        {
            // Pushes an externally changed loop flag into the toggle.
            if (_loopButton.ToggleButton.isOn != newLoopEnabled)
            {
                _loopButton.ToggleButton.isOn = newLoopEnabled;
            }
        }

        /// <summary>
        /// Enables or disables the ButtonBehaviour components themselves, separately from the
        /// per-button interactable flags set in UpdateCurrentAction.
        /// </summary>
        private void SetAllButtonBehavioursEnabledState(bool buttonBehaviourEnabled)
        {
            _fastRewindButton.enabled = buttonBehaviourEnabled;
            _rewindButton.enabled = buttonBehaviourEnabled;
            _previousFrameButton.enabled = buttonBehaviourEnabled;
            _pauseButton.enabled = buttonBehaviourEnabled;
            _nextFrameButton.enabled = buttonBehaviourEnabled;
            _playButton.enabled = buttonBehaviourEnabled;
            _fastForwardButton.enabled = buttonBehaviourEnabled;
            _beginningButton.enabled = buttonBehaviourEnabled;
            _endButton.enabled = buttonBehaviourEnabled;
            _loopButton.enabled = buttonBehaviourEnabled;
        }

        protected override void UpdateCurrentAction()
        {
            // Each button is non-interactable while its own mode is active, so the current action
            // can't be re-triggered; e.g. Play disables only the play button.
            var playbackMode = _currentAnimationVM.CurrentPlaybackMode;

            _fastRewindButton.interactable =
                !(playbackMode == AnimationPlaybackMode.FastRewind);
            _rewindButton.interactable =
                !(playbackMode == AnimationPlaybackMode.Rewind);
            _previousFrameButton.interactable =
                !(playbackMode == AnimationPlaybackMode.Previous);
            // None counts as paused, so the pause button is also disabled when nothing is playing.
            _pauseButton.interactable =
                !((playbackMode == AnimationPlaybackMode.Pause) 
                    || (playbackMode == AnimationPlaybackMode.None));
            _nextFrameButton.interactable =
                !(playbackMode == AnimationPlaybackMode.Next);
            _playButton.interactable =
                !(playbackMode == AnimationPlaybackMode.Play);
            _fastForwardButton.interactable =
                !(playbackMode == AnimationPlaybackMode.FastForward);
            _loopButton.ToggleButton.isOn = _currentAnimationVM.LoopEnabled;

            // Pause is the only mode in which this method also refreshes the slider and frame
            // texts.
            if (playbackMode == AnimationPlaybackMode.Pause)
            {
                UpdateProgressBar();
            }
        }

        protected override void UpdateProgressBar()
        {
            // maxValue is raised before value is assigned because Slider clamps value to its
            // range; e.g. going from 50 to 120 frames at frame 100 would otherwise clamp to 50.
            if (_scrubbingBar.maxValue != _currentAnimationVM.FrameCount)
            {
                _scrubbingBar.maxValue = _currentAnimationVM.FrameCount;
            }

            _scrubbingBar.value = _currentAnimationVM.CurrentFrame;
            _currentFrameText.text = _currentAnimationVM.CurrentFrame.ToString();
            _maxFrameText.text = _currentAnimationVM.FrameCount.ToString();
        }

        public void OnFramesetPickerDropdownValueChanged()
        {
            // Picks are forwarded only when in control, so value writes made while not in control
            // (as in AnimationFramesetChangedHandler) don't feed back into the view model.
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.ChangeSelectedAnimationFrameset(_framesetPickerDropdown.value);
            }
        }
    }
}
