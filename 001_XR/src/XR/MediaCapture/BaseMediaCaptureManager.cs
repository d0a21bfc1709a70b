/*
 * Holds the capture prefabs and helpers that start a capture on a given instance and return it for
 * the caller to watch. Start registers this object, as a MediaCaptureManager, in a static field
 * and with ApplicationManager, replacing any earlier registration.
 */
using UnityEngine;

#pragma warning disable 0649

namespace XR.MediaCapture
{
    public class BaseMediaCaptureManager : MonoBehaviour
    {
        [SerializeField] protected VideoCaptureManager _videoRecorderPrefab = null;
        [SerializeField] protected AudioCaptureManager _audioRecorderPrefab = null;
        [SerializeField] protected ImageCaptureManager _imageRecorderPrefab = null;

        private static MediaCaptureManager _instance = null;

        protected VideoCaptureManager RecordVideo(VideoCaptureManager videoCaptureManager, float maxTime, float timeoutTime, bool captureAudio, Camera camera = null)
        {
            videoCaptureManager.RecordVideo(maxTime, timeoutTime, captureAudio, camera);
            return videoCaptureManager;
        }

        protected AudioCaptureManager RecordAudio(AudioCaptureManager audioCaptureManager, int maxTime)
        {
            audioCaptureManager.RecordAudio(maxTime);
            return audioCaptureManager;
        }

        protected ImageCaptureManager RecordImage(ImageCaptureManager imageCaptureManager, int superSize, Camera camera = null)
        {
            imageCaptureManager.RecordScreenshot(superSize, camera);
            return imageCaptureManager;
        }

        void Start()
        {
            // The earlier registered component is destroyed, not its GameObject, so the newest one
            // to start wins.
            if (_instance != null)
            {
                Destroy(_instance);
            }
            // The cast gives null when this object is not a MediaCaptureManager, and null is then
            // registered.
            _instance = this as MediaCaptureManager;
            ApplicationManager.Instance.MediaCaptureManager = _instance;
        }
    }
}
