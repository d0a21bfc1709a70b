/*
 * Settings panel for mixed reality. Show fetches the manager lazily, reveals the panel for the
 * detected device, rebuilds the layout and opens the container. Closing hides the container and
 * runs an optional callback. The toggle forwards changes to the manager and is resynced with it
 * each time the panel is enabled.
 */
namespace Solrelia.MixedReality
{
    using UnityEngine;
    using UnityEngine.UI;
    using Solrelia.MixedReality.VarjoXR;
    using Solrelia.MixedReality.MetaXR;

    public class MixedRealitySettingsViewModel : MonoBehaviour
    {
        [Header("Mixed Reality")]
        [SerializeField] private Toggle _mixedRealityToggle = null;

        [Header("Device Based UI")]
        [SerializeField] private VarjoSettingsViewModel _varjoSettingsViewModel = null;
        [SerializeField] private MetaSettingsViewModel _metaSettingsViewModel = null;

        [Header("UI Container")]
        [SerializeField] private GameObject _uiContainerObject = null;
        [SerializeField] private RectTransform _uiContainer = null;

        private MixedRealityManager _mixedRealityManager = null;

        private System.Action _onCloseAction;

        /// <summary>
        /// Opens without a close callback, clearing any callback left from an earlier Show(Action).
        /// </summary>
        public void Show()
        {
            if (_mixedRealityManager == null)
            {
                _mixedRealityManager = MixedRealityManager.Instance;
            }

            ShowDeviceUI();

            _onCloseAction = null;
            _uiContainerObject.SetActive(true);
        }

        public void Show(System.Action onCloseAction)
        {
            if (_mixedRealityManager == null)
            {
                _mixedRealityManager = MixedRealityManager.Instance;
            }

            ShowDeviceUI();

            _onCloseAction = onCloseAction;
            _uiContainerObject.SetActive(true);
        }

        public void OnCloseButtonPressed()
        {
            _uiContainerObject.SetActive(false);
            // The callback runs after the container is hidden.
            _onCloseAction?.Invoke();
        }

        public void SetMixedRealityMode(bool isOn)
        {
            // Ignored until Show or OnEnable has fetched the manager.
            if (_mixedRealityManager != null)
            {
                _mixedRealityManager.SetMixedRealityState(isOn);
            }
        }

        private void ShowDeviceUI()
        {
            switch (_mixedRealityManager.MixedRealityDeviceType)
            {
                case MixedRealityManager.MixedRealityDevice.Varjo:
                    _varjoSettingsViewModel.ShowUI();
                    break;
                case MixedRealityManager.MixedRealityDevice.Meta:
                    _metaSettingsViewModel.ShowUI();
                    break;
                case MixedRealityManager.MixedRealityDevice.Focus:
                    // Focus and None have no device-specific panel.
                    break;
            }

            // Rebuilt immediately so the container is sized to the device panels just shown.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_uiContainer);
        }

        /// <summary>
        /// When view model is enabled refresh the state to match that of the mixed reality manager (may have been disabled by general settings)
        /// </summary>
        private void OnEnable()
        {
            if (_mixedRealityManager == null)
            {
                _mixedRealityManager = MixedRealityManager.Instance;
            }

            // Sets the toggle without raising its change event, so syncing does not call
            // SetMixedRealityState back.
            _mixedRealityToggle.SetIsOnWithoutNotify(_mixedRealityManager.IsUsingMixedReality);
        }
    }
}
