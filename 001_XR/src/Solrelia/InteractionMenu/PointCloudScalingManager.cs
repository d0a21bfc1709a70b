using Solrelia.GraphicsSettings;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Point size control of the Miscellaneous row. It is offered only while the loaded model holds
    /// point clouds (the model loader reports that through SetAvailableState), and the size chosen
    /// is written to the shared point cloud material and kept in PlayerPrefs.
    /// </summary>
    public class PointCloudScalingManager : MonoBehaviour
    {
        private const string POINT_SIZE_PROPERTY = "_PointSize";
        private const string POINT_SIZE_PREFS_KEY = "PointCloudPointSize";

        [SerializeField] private InteractionMenuToggle _pointCloudScalingToggle = null;
        [SerializeField] private GameObject _scalingInterface = null;
        [SerializeField] private Slider _pointSizeSlider = null;
        [SerializeField] private float _defaultPointSize = 1f;

        private bool _hasInitialised;
        private bool _isAvailable;
        private float _pointSize;

        /// <summary>
        /// Restores the saved size and starts unavailable until a point cloud is loaded. Guarded, so
        /// the row may call it more than once.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _pointSize = PlayerPrefs.GetFloat(POINT_SIZE_PREFS_KEY, _defaultPointSize);
            _pointSizeSlider.SetValueWithoutNotify(_pointSize);
            _pointSizeSlider.onValueChanged.AddListener(OnPointSizeSliderValueChanged);

            _hasInitialised = true;

            SetAvailableState(false);
        }

        /// <summary>
        /// Shows or hides the control. When it becomes available the saved size is applied to the
        /// point cloud material, since the material may have been swapped with the quality level.
        /// </summary>
        public void SetAvailableState(bool available)
        {
            _isAvailable = available;
            _pointCloudScalingToggle.SetSelectableActiveState(available);

            if (available)
            {
                ApplyPointSize(_pointSize);
            }
            else
            {
                _pointCloudScalingToggle.SetToggleState(false);
                _scalingInterface.SetActive(false);
            }
        }

        public void OnPointCloudScalingToggleValueChanged(bool isOn)
        {
            _scalingInterface.SetActive(isOn && _isAvailable);
        }

        private void OnPointSizeSliderValueChanged(float value)
        {
            _pointSize = value;
            PlayerPrefs.SetFloat(POINT_SIZE_PREFS_KEY, value);
            ApplyPointSize(value);
        }

        private void ApplyPointSize(float pointSize)
        {
            if (GraphicsSettingsManager.Instance == null || GraphicsSettingsManager.Instance.ModelMaterials == null)
            {
                return;
            }

            Material pointCloudMaterial = GraphicsSettingsManager.Instance.ModelMaterials.PointCloudMaterial;
            if (pointCloudMaterial != null)
            {
                pointCloudMaterial.SetFloat(POINT_SIZE_PROPERTY, pointSize);
            }
        }
    }
}
