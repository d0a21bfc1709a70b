using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// Covers the path analysis panel while a video of a saved path is being recorded, showing how
    /// far the playback being recorded has got.
    /// </summary>
    public class PathAnalysisVideoRecordingBlockingPanel : MonoBehaviour
    {
        [SerializeField] private Slider _progressSlider = null;
        [SerializeField] private TextMeshProUGUI _progressText = null;

        private double _duration;

        /// <summary>
        /// The length of the path being recorded, in seconds.
        /// </summary>
        public void UpdateDuration(double duration)
        {
            _duration = duration;
            UpdateProgress(_progressSlider != null ? _progressSlider.normalizedValue : 0f);
        }

        /// <summary>
        /// Progress from 0 to 1 through the playback.
        /// </summary>
        public void UpdateProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);

            if (_progressSlider != null)
            {
                _progressSlider.normalizedValue = progress;
            }

            if (_progressText != null)
            {
                _progressText.text = "Recording Video... " + UnityHelpers.GetTimeDisplayString(_duration * progress) + " / " + UnityHelpers.GetTimeDisplayString(_duration);
            }
        }
    }
}
