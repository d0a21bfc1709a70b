/*
 * Controls the point cloud loading overlay, with its decimation slider, start and exit buttons,
 * and error and progress panels. Start links the read manager and pushes the slider's initial
 * value to it. Slider changes keep the label and the read manager in step. The start button hides
 * the overlay and asks LayoutBehaviour to load the cloud with the chosen decimation. Instance is a
 * singleton that a newer instance replaces in Awake and hands back to the previous one in
 * OnDestroy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.ProductionLayout;

namespace Solrelia.PointClouds
{
    public class PointCloudUI : MonoBehaviour
    {
        public static PointCloudUI Instance { get; private set; }

        [SerializeField] private CanvasGroup _fileReadOptionsGroup;
        [SerializeField] private GameObject _pointCloudOverlayPanel;
        [SerializeField] private Button _loadPointCloudButton;

        [SerializeField] private ErrorPanelViewModel _errorPanel;
        [SerializeField] protected ProgressPanelViewModel _progressPanel;

        [Header("Color Compression")]
        [SerializeField] private TextMeshProUGUI _colorCompressionText;
        [SerializeField] private Slider _colorCompressionSlider;

        [Header("Point Decimation")]
        [SerializeField] private TextMeshProUGUI _readingOneInXText;
        [SerializeField] private Slider _readingOneInXSlider;
        
        private PointCloudUI _layoutsUI;
        private PointCloudManager _manager;
        private PointCloudReadManager _readManager;

        public bool IsActive { get; private set; }

        public void SetPointCloudOverlayPanelActive(bool active)
        {
            IsActive = active;

            if (active)
            {
                // Showing the overlay also brings back the start button that OnStartButtonPressed
                // hid.
                SetStartButtonActive(true);
            }

            _pointCloudOverlayPanel.SetActive(active);
        }

        public void ShowError(string errorName, string errorMessage)
        {
            // The read options are locked while the error is shown.
            SetFileReadOptionsGroupInteractable(false);


             _errorPanel.ShowError(errorName, errorMessage);
        }

        public virtual void SetProgressPanelMessage(string message) => _progressPanel.SetMessage(message);
        public virtual void ShowProgressPanel(string progressMessage) => _progressPanel.ShowProgress(progressMessage);
        public virtual void SetProgressPanelProgress(float progress) => _progressPanel.SetProgress(progress);

        /// <summary>
        /// Set whether the Panel is interactable, used to prevent changes once Clouds are created
        /// </summary>
        public void SetFileReadOptionsGroupInteractable(bool interactable) => _fileReadOptionsGroup.interactable = interactable;

        public void SetStartButtonActive(bool active) => _loadPointCloudButton.gameObject.SetActive(active);

        #region Button Interactions

        public virtual void OnStartButtonPressed()
        {
            SetStartButtonActive(false);
            SetPointCloudOverlayPanelActive(false);

            // Reads from the PointCloudReadManager singleton, not from _readManager.
            uint readOneInEveryX = PointCloudReadManager.Instance.ReadOneLineInEveryX;

            LayoutBehaviour.Instance.LoadPointCloud(PointCloudReadManager.Instance.PTSFileContainer, readOneInEveryX);
        }

        public void OnExitButtonPressed()
        {
            SetPointCloudOverlayPanelActive(false);
        }

        public void OnReadOneInXSliderValueChanged()
        {
            // The slider value is truncated, so 4.6 becomes 4 and the label reads 1/4. This needs
            // _readManager, which is only assigned in Start.
            uint readOneLineInEveryX = (uint)_readingOneInXSlider.value;

            _readingOneInXText.text = GetReadOneInXString(readOneLineInEveryX);
            _readManager.SetReadOneLineInEveryX(readOneLineInEveryX);
        }
        #endregion

        #region Private Builders
        private string GetReadOneInXString(uint readOneLineInEveryX)
        {
            return $"Read 1/{readOneLineInEveryX} of all Points";
        }
        #endregion

        #region UnityMethods
        private void Awake()
        {
            // If there is already an instance, remember it so it can be restored when this one is destroyed
            if (Instance != null)
            {
                _layoutsUI = Instance;
            }

            Instance = this;
        }

        private void Start()
        {
            _manager = PointCloudManager.Instance;
            _readManager = _manager.PointCloudReadManager;

            // Pushes the slider's starting value so the read manager matches the label before the
            // slider is touched.
            _readManager.SetReadOneLineInEveryX((uint)_readingOneInXSlider.value);
            _readingOneInXText.gameObject.SetActive(true);
            _readingOneInXText.text = GetReadOneInXString((uint)_readingOneInXSlider.value);

            // Only the slider value is cast to int before the float division: value 3.7 with max
            // 10 shows 0.3.
            _colorCompressionText.text = $"Color compression: {(int)_colorCompressionSlider.value / _colorCompressionSlider.maxValue}";
        }

        private void OnDestroy()
        {
            // If we are deleting the main UI but we have previously created a temporary UI, reassign the Instance to the previous UI
            if(_layoutsUI != null)
            {
                Instance = _layoutsUI;
            }
        }

        #endregion
    }
}
