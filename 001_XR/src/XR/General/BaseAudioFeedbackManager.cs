using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
    // This feedback manager handles audio effects. Located on the app instance
    public abstract class BaseAudioFeedbackManager : MonoBehaviour
    {
        [Header("Gaze Over Sound")]
        [FormerlySerializedAs("gazeOverClip")]
        [SerializeField] private AudioClip _gazeOverClip;
        [FormerlySerializedAs("gazeOverVolume")]
        [SerializeField] private float _gazeOverVolume = .2f;

        [Header("Select Sound")]
        [FormerlySerializedAs("selectClip")]
        [SerializeField] private AudioClip _selectClip;
        [FormerlySerializedAs("selectVolume")]
        [SerializeField] private float _selectVolume = .8f;

        [Header("Fail Sound")]
        [FormerlySerializedAs("failClip")]
        [SerializeField] private AudioClip _failClip;
        [FormerlySerializedAs("failVolume")]
        [SerializeField] private float _failVolume = .8f;

        /// <summary>
        /// Set by the most recent Awake, so with several managers the last one awakened wins.
        /// </summary>
        protected static BaseAudioFeedbackManager _instance;

        private Transform _cameraTrans;
        /// <summary>
        /// Fixed pool taken from this object's AudioSource components; its size caps how many clips
        /// can overlap.
        /// </summary>
        private AudioSource[] _audioSources;

        #region Public Methods

        /// <summary>
        /// Play the gaze over sound at a position
        /// </summary>
        public void GazeOver(Vector3 position)
        {
            PlayClip(_gazeOverClip, _gazeOverVolume, position, false);
        }

        /// <summary>
        /// Play the tap sound at a position
        /// </summary>
        public void Tap(Vector3 position)
        {
            PlayClip(_selectClip, _selectVolume, position, true);
        }

        /// <summary>
        /// Play the tap sound close to the camera
        /// </summary>
        public void Tap()
        {
            // Needs Start to have run, since CameraFront reads the camera cached there.
            PlayClip(_selectClip, _selectVolume, CameraFront, true);
        }

        /// <summary>
        /// Play the failed sound at a position
        /// </summary>
        public void Fail(Vector3 position)
        {
            PlayClip(_failClip, _failVolume, position, true);
        }

        /// <summary>
        /// Play the failed sound close to the camera
        /// </summary>
        public void Fail()
        {
            PlayClip(_failClip, _failVolume, CameraFront, true);
        }

        /// <summary>
        /// Play a custom audio clip at a position
        /// </summary>
        public void PlayClip(AudioClip clip, Vector3 position)
        {
            PlayClip(clip, 1, position, false);
        }

        #endregion

        /// <summary>
        /// forward is unit length, so this is a quarter unit in front of the camera, e.g. a camera
        /// at (0,1.6,0) facing +z gives (0,1.6,0.25).
        /// </summary>
        protected Vector3 CameraFront => _cameraTrans.position + _cameraTrans.forward / 4;

        protected virtual void PlayClip(AudioClip clip, float volume, Vector3 position, bool playOneOnly)
        {
            // Stops the same clip stacking on repeated taps; a different clip still plays.
            if (playOneOnly)
            {
                for (int i = 0; i < _audioSources.Length; ++i)
                {
                    if (_audioSources[i].isPlaying && _audioSources[i].clip == clip) return;
                }
            }

            // The first idle source takes the clip; if every source is busy the sound is dropped
            // without notice.
            for (int i = 0; i < _audioSources.Length; ++i)
            {
                if (!_audioSources[i].isPlaying)
                {
                    _audioSources[i].clip = clip;
                    _audioSources[i].volume = volume;
                    _audioSources[i].Play();
                    break;
                }
            }
        }

        #region Unity Events

        private void Awake()
        {
            //Declare the singleton instance of the FeedbackManager
            _instance = this;

            _audioSources = GetComponents<AudioSource>();
        }

        private void Start()
        {
            // Camera.main is read once here; a later change of main camera is not picked up.
            _cameraTrans = Camera.main.transform;
        }

        private void OnDestroy()
        {
            // Only the current instance clears the static field, so an older manager being
            // destroyed leaves a newer one registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #endregion
    }
}
