using TMPro;
using UnityEngine;
using XR.External;

namespace XR.Diagnostics
{
    /// <summary>
    /// The diagnostics panel on the controller: frame rate and frame time averaged over a short
    /// interval, and the interaction menu's current mode. It is shown only while the web service's
    /// "FrameRate" preference is on.
    /// </summary>
    public class FPSViewModel : MonoBehaviour
    {
        [SerializeField]
        private GameObject _panel = null;

        [SerializeField]
        private TextMeshProUGUI _fpsText = null;

        [SerializeField]
        private TextMeshProUGUI _frameTimeText = null;

        [SerializeField]
        private TextMeshProUGUI _menuModeText = null;

        /// <summary>
        /// Seconds over which frames are counted before the texts are refreshed.
        /// </summary>
        [SerializeField]
        private float _sampleInterval = 0.5f;

        private InteractionMenuManager _interactionMenuManager;
        private int _framesThisSample;
        private float _timeThisSample;

        public float FramesPerSecond { get; private set; }
        public float FrameTimeMilliseconds { get; private set; }
        public bool IsShowing => _panel != null && _panel.activeSelf;

        /// <summary>
        /// Shows or hides the panel from the current preferences.
        /// </summary>
        public void RefreshVisibility()
        {
            bool show = PreferenceManager.Instance != null && PreferenceManager.Instance.IsFrameRateEnabled;
            if (_panel != null)
            {
                _panel.SetActive(show);
            }
        }

        /// <summary>
        /// Follows the given menu's mode changes in the panel.
        /// </summary>
        public void SetInteractionMenuManager(InteractionMenuManager interactionMenuManager)
        {
            if (_interactionMenuManager != null)
            {
                _interactionMenuManager.MenuModeChanged -= OnMenuModeChanged;
            }

            _interactionMenuManager = interactionMenuManager;

            if (_interactionMenuManager != null)
            {
                _interactionMenuManager.MenuModeChanged += OnMenuModeChanged;
                OnMenuModeChanged(_interactionMenuManager.InteractionMenuMode);
            }
        }

        private void OnMenuModeChanged(InteractionMenuMode menuMode)
        {
            if (_menuModeText != null)
            {
                _menuModeText.text = menuMode.ToString();
            }
        }

        private void Update()
        {
            _framesThisSample++;
            _timeThisSample += Time.unscaledDeltaTime;

            if (_timeThisSample < _sampleInterval)
            {
                return;
            }

            FramesPerSecond = _framesThisSample / _timeThisSample;
            FrameTimeMilliseconds = _timeThisSample * 1000f / _framesThisSample;
            _framesThisSample = 0;
            _timeThisSample = 0f;

            if (IsShowing)
            {
                if (_fpsText != null)
                {
                    _fpsText.text = FramesPerSecond.ToString("F0") + " FPS";
                }

                if (_frameTimeText != null)
                {
                    _frameTimeText.text = FrameTimeMilliseconds.ToString("F1") + " ms";
                }
            }
        }

        private void OnDestroy()
        {
            if (_interactionMenuManager != null)
            {
                _interactionMenuManager.MenuModeChanged -= OnMenuModeChanged;
            }
        }
    }
}
