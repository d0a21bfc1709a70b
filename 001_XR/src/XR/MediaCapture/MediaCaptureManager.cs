using UnityEngine;

namespace XR.MediaCapture
{
    /// <summary>
    /// Main entry point for capturing of media
    /// </summary>
    public class MediaCaptureManager : BaseMediaCaptureManager
    {
        private int _numberOfActiveVideoRecorders = 0;

        /// <summary>
        /// Check for capture state 
        /// </summary>
        public int NumberOfActiveVideoRecorders => _numberOfActiveVideoRecorders;

        /// <summary>
        /// Start recording a video
        /// </summary>
        public VideoCaptureManager RecordVideo(float maxTime, float timeoutTime, bool captureAudio, Camera camera = null)
        {
            // Capturers are children of this manager so ClearCurrentMediaCaptureManagers can find
            // and destroy them.
            return RecordVideo(Instantiate(_videoRecorderPrefab, transform), maxTime, timeoutTime, captureAudio, camera);
        }

        /// <summary>
        /// Start recording audio
        /// </summary>
        public AudioCaptureManager RecordAudio(int maxTime)
        {
            return RecordAudio(Instantiate(_audioRecorderPrefab, transform), maxTime);
        }

        /// <summary>
        /// Take a screenshot of the user's view
        /// </summary>
        public ImageCaptureManager RecordImage(int superSize, Camera camera = null)
        {
            return RecordImage(Instantiate(_imageRecorderPrefab, transform), superSize, camera);
        }

        /// <summary>
        /// Take a 360 image using user's position in the scene
        /// </summary>
        public ImageCaptureManager Record360Image()
        {
            ImageCaptureManager manager = Instantiate(_imageRecorderPrefab, transform);
            manager.Record360Screenshot();
            return manager;
        }

        /// <summary>
        /// The count is only changed by callers; nothing here stops it going below zero.
        /// </summary>
        public void IncrementNumberOfActiveVideoRecorders() => _numberOfActiveVideoRecorders++;
        public void DecrementNumberOfActiveVideoRecorders() => _numberOfActiveVideoRecorders--;

        /// <summary>
        /// Ensures that there are no capturers active, so that [on a client where there's an awaiting save] it doesn't get used for the next one incorrectly
        /// This is called on panel load or reload
        /// </summary>
        public void ClearCurrentMediaCaptureManagers()
        {
            // Destroy takes effect at the end of the frame, so destroying while iterating the
            // children is allowed.
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }
        }
    }
}
