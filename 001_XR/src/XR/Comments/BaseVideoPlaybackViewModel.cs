/*
 * Plays a local video file into a render texture shown by a RawImage, on top of the play, pause
 * and stop state of MediaControllerViewModel. Show(fileName) resets the view and points the
 * VideoPlayer at the file. Play starts a coroutine that prepares the player, starts it, and moves
 * the slider by frame over frameCount until playback stops. Pause records the current frame so
 * PrepareCompletedHandler can seek back to it when preparation completes. Subclasses react to the
 * DisplayState passed to SetInterfaceState.
 */
using System.Collections;
using System.IO;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace XR.Comments
{
    [RequireComponent(typeof(VideoPlayer))]
    public class BaseVideoPlaybackViewModel : MediaControllerViewModel
    {
        [Header("Video Playback Specific Fields")]
        [SerializeField] private RenderTexture _videoTexture;
        [SerializeField] private RawImage _videoImage;

        protected VideoPlayer _videoPlayer;
        private Coroutine _playbackCoroutine;
        /// <summary>
        /// This is the frame to seek to once preparation completes. A value of 0 also makes the
        /// handler step forward once.
        /// </summary>
        private long _desiredFrameAfterPreparation;
        /// <summary>
        /// ClearView makes this copy of _videoTexture and keeps it so the previous copy can be
        /// released when a new one replaces it.
        /// </summary>
        private RenderTexture _createdTexture;

        public VideoPlayer VideoPlayer => _videoPlayer;

        protected enum DisplayState
        {
            WaitingForInitialPlay,
            Playing,
            Paused,
            PlaybackComplete,
            None
        }

        public virtual void Show(string fileName)
        {
            if (_videoPlayer == null)
            {
                _videoPlayer = GetComponent<VideoPlayer>();
            }

            ClearView();
            // If the file does not exist, only ClearView takes effect and the player keeps its
            // previous URL.
            if (File.Exists(fileName))
            {
                _desiredFrameAfterPreparation = 0;
                _videoPlayer.url = fileName;
                _videoPlayer.skipOnDrop = true;

                // Removing before adding keeps exactly one subscription across repeated Show
                // calls.
                _videoPlayer.prepareCompleted -= PrepareCompletedHandler;
                _videoPlayer.prepareCompleted += PrepareCompletedHandler;

                SetInterfaceState(DisplayState.WaitingForInitialPlay);

                Show();
            }
        }

        /// <summary>
        /// Deletes from disk the file the player currently points at, if it still exists.
        /// </summary>
        public void RemoveFile()
        {
            if (_videoPlayer != null && !string.IsNullOrEmpty(_videoPlayer.url) && File.Exists(_videoPlayer.url))
            {
                File.Delete(_videoPlayer.url);
            }
        }

        public override void Close()
        {
            base.Close();
            ClearView();
        }

        #region UI interaction function definitions

        public void OnPlayButtonPressed()
        {
            Play();
        }

        public void OnPauseButtonPressed()
        {
            Pause();
        }

        /// <summary>
        /// Any earlier monitor coroutine is stopped first so that only one coroutine updates the
        /// slider.
        /// </summary>
        protected override void Play()
        {
            if (_playbackCoroutine != null)
            {
                StopCoroutine(_playbackCoroutine);
                _playbackCoroutine = null;
            }
            base.Play();
            _playbackCoroutine = StartCoroutine(MonitorPlayback());
            SetInterfaceState(DisplayState.Playing);
        }

        protected override void Pause()
        {
            _desiredFrameAfterPreparation = _videoPlayer.frame;
            base.Pause();
            _videoPlayer.Pause();
            SetInterfaceState(DisplayState.Paused);
        }

        public void OnStopButtonPressed()
        {
            Stop();
            _videoPlayer.Stop();
        }

        /// <summary>
        /// Unlike Play, this leaves the player paused on frame 0 with the slider at zero.
        /// </summary>
        private void Restart()
        {
            Stop();
            _videoPlayer.Pause();
            _videoPlayer.frame = 0;

            _desiredFrameAfterPreparation = 0;

            SetSlider(0.0f);
            SetInterfaceState(DisplayState.Paused);
        }

        public void OnInitialStartButtonPressed()
        {
            Play();
        }

        public void OnRestartButtonPressed()
        {
            Restart();
        }

        /// <summary>
        /// From Stopped, Play prepares the player again if needed before playing.
        /// </summary>
        public void OnPlayPauseButtonPressed()
        {
            switch (_state)
            {
                case MediaState.Playing:
                    Pause();
                    break;
                case MediaState.Paused:
                case MediaState.Stopped:
                    Play();
                    break;
            }
        }

        #endregion

        private void PrepareCompletedHandler(VideoPlayer source)
        {
            _videoPlayer.frame = _desiredFrameAfterPreparation;
            if (_desiredFrameAfterPreparation == 0)
            {
                _videoPlayer.StepForward();
            }
        }

        /// <summary>
        /// Acts only when the player already has a target texture. With a template set, it points
        /// both the player and the image at a fresh copy and releases the previous copy made here,
        /// so at most one such copy exists at a time.
        /// </summary>
        private void ClearView()
        {
            if (_videoPlayer != null && _videoPlayer.targetTexture != null)
            {
                GL.Clear(true, true, Color.black);
                if (_videoTexture != null)
                {
                    RenderTexture newTarget = Instantiate(_videoTexture);
                    newTarget.Create();

                    _videoPlayer.targetTexture = newTarget;
                    _videoImage.texture = newTarget;

                    if (_createdTexture != null)
                    {
                        _createdTexture.Release();
                        Destroy(_createdTexture);
                    }
                    _createdTexture = newTarget;
                }
                else
                {
                    RenderTexture currentRenderTexture = RenderTexture.active;
                    RenderTexture.active = _videoPlayer.targetTexture;
                    RenderTexture.active = currentRenderTexture;
                }
            }
        }

        /// <summary>
        /// Waits for preparation and then for isPlaying before sampling, because the sampling loop
        /// would end at once while isPlaying is still false. Example: frame 150 of a frameCount of
        /// 300 sets the slider to 0.5, and a frameCount of 0 gives 0 instead of dividing by zero.
        /// </summary>
        private IEnumerator MonitorPlayback()
        {
            if (!_videoPlayer.isPrepared)
            {
                _videoPlayer.Prepare();
            }

            while (!_videoPlayer.isPrepared)
            {
                yield return null;
            }

            _videoPlayer.Play();

            yield return new WaitUntil(() => _videoPlayer.isPlaying);

            float progress;
            while (_videoPlayer.isPlaying)
            {
                progress = _videoPlayer.frameCount == 0 ? 0.0f : (float)_videoPlayer.frame / _videoPlayer.frameCount;
                SetSlider(progress);
                yield return null;
            }

            if (_state != MediaState.Stopped)
            {
                progress = _videoPlayer.frameCount == 0 ? 0.0f : (float)_videoPlayer.frame / _videoPlayer.frameCount;
                SetSlider(progress);
            }

            // If _state is still Playing, nothing paused or stopped playback, so the video reached
            // its end and the interface shows PlaybackComplete.
            if (_state == MediaState.Playing)
            {
                Stop();
                SetInterfaceState(DisplayState.PlaybackComplete);
            }

            _playbackCoroutine = null;
        }

        protected virtual void SetInterfaceState(DisplayState state)
        {
        }

        /// <summary>
        /// A running monitor coroutine means playback was active, so pausing records the frame and
        /// updates the interface.
        /// </summary>
        private void OnDisable()
        {
            if (_playbackCoroutine != null)
            {
                Pause();
            }
        }
    }
}
