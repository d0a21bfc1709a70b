/*
 * Keeps a media player's play, pause and stop buttons in step with a three-state playback model.
 * Show resets the state to Stopped, sets the slider to zero and activates the object. Play, Pause
 * and Stop change the state and which buttons can be pressed, while derived classes drive the
 * actual media and slider.
 */
using UnityEngine;
using UnityEngine.Serialization;
using XR.UI;

namespace XR.Comments
{
    public abstract class BaseMediaControllerViewModel : MonoBehaviour
    {
        [FormerlySerializedAs("playButton")]
        [SerializeField] BaseTSButton _playButton = null;

        [FormerlySerializedAs("pauseButton")]
        [SerializeField] BaseTSButton _pauseButton = null;

        [FormerlySerializedAs("stopButton")]
        [SerializeField] BaseTSButton _stopButton = null;

        protected enum MediaState
        {
            Stopped,
            Playing,
            Paused
        }

        protected MediaState _state = MediaState.Stopped;

        protected abstract void SetSlider(float value);

        /// <summary>
        /// Close only deactivates the object; the state is reset by the next Show.
        /// </summary>
        public virtual void Close()
        {
            gameObject.SetActive(false);
        }

        protected void Show()
        {
            _state = MediaState.Stopped;
            _playButton.interactable = true;
            _pauseButton.interactable = false;
            _stopButton.interactable = false;
            SetSlider(0f);

            gameObject.SetActive(true);
        }

        protected virtual void Play()
        {
            _state = MediaState.Playing;
            _playButton.interactable = false;
            _pauseButton.interactable = true;
            _stopButton.interactable = true;
        }

        /// <summary>
        /// Pause leaves the stop button as Play set it, so stopping stays possible while paused.
        /// </summary>
        protected virtual void Pause()
        {
            _state = MediaState.Paused;
            _playButton.interactable = true;
            _pauseButton.interactable = false;
        }

        protected virtual void Stop()
        {
            _state = MediaState.Stopped;
            _playButton.interactable = true;
            _pauseButton.interactable = false;
            _stopButton.interactable = false;
        }
    }
}
