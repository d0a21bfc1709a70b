using System.Collections;
using TMPro;
using UnityEngine;
using XR.MediaCapture;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// Page shown while a path recording runs: its name, how long it has run and how many objects
    /// it records. It starts the recording's video when one was asked for, and stops or cancels the
    /// recording; a video is stopped a moment after the paths so it covers their end.
    /// </summary>
    public class PathAnalysisPageMonitorRecording : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _recordingNameText = null;
        [SerializeField] private TextMeshProUGUI _elapsedTimeText = null;
        [SerializeField] private TextMeshProUGUI _trackedObjectsText = null;
        [SerializeField] private GameObject _videoRecordingIndicator = null;
        [SerializeField] private GameObject _cmaMessage = null;

        private PathAnalysisManager _manager;
        private bool _hasInitialised;
        private PathRecorderGroup _recorderGroup;

        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _manager = PathAnalysisManager.Instance;
            _hasInitialised = true;
        }

        /// <summary>
        /// Follows a recording that has just started.
        /// </summary>
        public void MonitorRecorderGroup(PathRecorderGroup recorderGroup, bool isCMARecording)
        {
            Initialise();

            _recorderGroup = recorderGroup;
            _recordingNameText.text = recorderGroup.Name;
            _cmaMessage.SetActive(isCMARecording);

            if (_manager.CaptureVideoNextRecording && !IsVideoRecording())
            {
                _manager.StartRecordingVideoCapture(false);
            }

            _videoRecordingIndicator.SetActive(IsVideoRecording());
            UpdateTexts();
        }

        private void Update()
        {
            if (_recorderGroup != null && _recorderGroup.HasRecordersInProgress)
            {
                UpdateTexts();
            }
        }

        private void UpdateTexts()
        {
            _elapsedTimeText.text = UnityHelpers.GetTimeDisplayString(_recorderGroup.RealTimeSinceGroupStart);
            int objectCount = _recorderGroup.RecordersAsPaths.Count;
            _trackedObjectsText.text = objectCount + " tracked object" + (objectCount == 1 ? "" : "s");
        }

        public void OnStopRecordingButtonPressed()
        {
            if (IsVideoRecording())
            {
                // Run on the manager, which stays active when this page is swapped out.
                _manager.StartCoroutine(StopRecordingWithVideo(_manager.CurrentVideoCaptureManager));
            }
            else
            {
                _manager.StopRecorderGroup();
            }
        }

        /// <summary>
        /// Throws the recording away, with its video.
        /// </summary>
        public void OnCancelRecordingButtonPressed()
        {
            _manager.CaptureVideoNextRecording = false;

            if (IsVideoRecording())
            {
                _manager.CurrentVideoCaptureManager.StopRecordingVideo();
                _manager.DestroyCurrentVideoCaptureManager();
            }

            _manager.StopRecorderGroup(true);
        }

        private IEnumerator StopRecordingWithVideo(VideoCaptureManager videoCaptureManager)
        {
            _manager.StopRecorderGroup();
            yield return new WaitForSeconds(PathAnalysisManager.PATH_RECORDING_VIDEO_DELAY);

            if (videoCaptureManager != null)
            {
                videoCaptureManager.StopRecordingVideo();
            }
        }

        private bool IsVideoRecording()
        {
            return _manager.CurrentVideoCaptureManager != null && _manager.CurrentVideoCaptureManager.IsRecording;
        }
    }
}
