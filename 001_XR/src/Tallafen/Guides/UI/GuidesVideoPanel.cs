/*
 * Base for guide video panels. Initialise resolves the media item to a cached file path, prepares
 * the VideoPlayer on it and leaves the video paused and muted on a render texture sized to the
 * video. The play, pause, rewind and fast-forward actions all go through ChangePlayState, which
 * pauses, saves the position and highlights the chosen button. It then either resumes from the
 * saved position or starts a coroutine that steps the time each frame until _playState changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using XR.General;
using XR.External;
using XR.UI;
using TMPro;
namespace Tallafen.Guides.UI {
    public abstract class GuidesVideoPanel : BasePanelBehaviour {
        [Header("Video Panel")]
        [SerializeField] private VideoPlayer _videoPlayer;
        [SerializeField] private RawImage _image;
        [SerializeField] private RectTransform _titleRect;
        [SerializeField] private TMP_Text _titleText;
        /// <summary>
        /// Seconds of video moved per frame while rewinding or fast-forwarding, so the effective
        /// speed scales with frame rate: 0.1 at 60 fps is 6 seconds of video per second.
        /// </summary>
        [SerializeField] private float _rewindSpeed;
        protected enum PlayState
        {
            Paused = 0,
            Playing = 1,
            Rewinding = 2,
            Fastforwarding = 3,
        }
        /// <summary>
        /// Starts as Paused; the rewind and fast-forward coroutines check it each frame to know
        /// when to stop.
        /// </summary>
        PlayState _playState = PlayState.Paused;
        [Header("Buttons")]
        [SerializeField] private GameObject _buttons;
        [SerializeField] private Button _playButton;
        [SerializeField] private Button _pauseButton;
        [SerializeField] private Button _rewindButton;
        [SerializeField] private Button _fastForwardButton;
        protected GuideMediaManager _mediaManager;
        protected GuidesMediaItem _mediaItem;
        /// <summary>
        /// The player position, saved after preparation and on every state change; Playing resumes
        /// from it.
        /// </summary>
        protected double _videoTime;
        protected string _videoURL;
        /// <summary>
        /// Completes only after the video has been prepared, sized and paused, so callers that
        /// await it can rely on the texture and sizes being set.
        /// </summary>
        public virtual async Task Initialise(GuidesMediaItem mediaItem) {
            _mediaManager = GuideMediaManager.Instance;
            _mediaItem = mediaItem;
            _titleText.text = mediaItem.Name;
            _image.texture = _videoPlayer.texture;
            var mediaId = GuidesManager.Instance.DataManager.GetMediaIdFromMediaItem(mediaItem);
            var url = await RequestVideoFile(mediaId, mediaItem.Name, DateTime.UtcNow);
            await PrepareVideo(url);
        }
        public void PlayVideo() {
            ChangePlayState(PlayState.Playing);
        }
        public void PauseVideo() {
            ChangePlayState(PlayState.Paused);
        }
        public void RewindVideo() {
            ChangePlayState(PlayState.Rewinding);
        }
        public void FastForwardVideo() {
            ChangePlayState(PlayState.Fastforwarding);
        }
        /// <summary>
        /// ChangePlayState seeks back to the saved time, so the jump to 0 has to come after it.
        /// </summary>
        public void RestartVideo() {
            if(_playState != PlayState.Playing)
                ChangePlayState(PlayState.Playing);
            _videoPlayer.time = 0;
        }
        /// <summary>
        /// Returns the file cache manager's path for this media id, name and time, wrapped in an
        /// already completed task; the work here runs synchronously.
        /// </summary>
        private Task<string> RequestVideoFile(Guid id, string name, DateTime date) {
            string path = Managers.Get<FileCacheManager>().RequestGuideMedia(id, name, date);
            var data = File.ReadAllBytes(path);
            if(!File.Exists(path))
                File.WriteAllBytes(path, data);
            return Task.FromResult(path);
        }
        /// <summary>
        /// Polls isPrepared every 5 ms, because width and height are only known after preparation.
        /// The render texture, with a 16-bit depth buffer, and the title and image sizes are then
        /// set in video pixels. Playing for about 100 ms and then pausing leaves audio track 0
        /// muted until the Playing state unmutes it.
        /// </summary>
        private async Task PrepareVideo(string url) {
            _videoURL = url;
            _videoPlayer.url = url;
            _videoPlayer.Prepare();
            while(_videoPlayer.isPrepared == false)
                await Task.Delay(5);
            // With prepared video set everything up
            var texture = new RenderTexture((int)_videoPlayer.width, (int)_videoPlayer.height, 16);
            _videoPlayer.targetTexture = texture;
            _titleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _videoPlayer.width);
            _image.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (int)_videoPlayer.width);
            _image.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (int)_videoPlayer.height);
            _image.texture = texture;
            _videoPlayer.SetDirectAudioMute(0, true);
            _videoPlayer.Play();
            await Task.Delay(100);
            _videoPlayer.Pause();
            _videoTime = _videoPlayer.time;
            
        }
        /// <summary>
        /// All four buttons are reset to white, and only the chosen one is tinted cyan. The player
        /// is always paused and its position saved first. Playing then unmutes track 0, resumes and
        /// seeks back to the saved time, while Paused simply stays paused.
        /// </summary>
        protected void ChangePlayState(PlayState playState) {
            _rewindButton.image.color = Color.white;
            _fastForwardButton.image.color = Color.white;
            _playButton.image.color = Color.white;
            _pauseButton.image.color = Color.white;
            _videoTime = _videoPlayer.time;
            _videoPlayer.Pause();
            switch(playState) {
                case PlayState.Playing:
                    _videoPlayer.SetDirectAudioMute(0, false);
                    _videoPlayer.Play();
                    _videoPlayer.time = _videoTime;
                    _playButton.image.color = Color.cyan;
                    break;
                case PlayState.Paused:
                    _pauseButton.image.color = Color.cyan;
                    break;
                case PlayState.Rewinding:
                    _rewindButton.image.color = Color.cyan;
                    break;
                case PlayState.Fastforwarding:
                    _fastForwardButton.image.color = Color.cyan;
                    break;
            }
            _playState = playState;
            // The state is assigned before the coroutine starts so that the coroutine's loop check
            // sees the new value. The coroutine stops after the frame in which another state is
            // chosen.
            if (_playState == PlayState.Rewinding) {
                StartCoroutine(Rewind());
            } else if (_playState == PlayState.Fastforwarding) {
                StartCoroutine(FastForward());
            }
        }
        /// <summary>
        /// Being a do-while, it moves the time once even if the state has changed before the next
        /// frame.
        /// </summary>
        IEnumerator Rewind() {
            do {
                _videoPlayer.time = _videoPlayer.time - _rewindSpeed;
                yield return null;
            }
            while (_playState == PlayState.Rewinding);
        }
        IEnumerator FastForward() {
            do {
                _videoPlayer.time = _videoPlayer.time + _rewindSpeed;
                yield return null;
            }
            while (_playState == PlayState.Fastforwarding);
        }
        private void Start() {
        }
        public abstract void Maximise();
    }
}
