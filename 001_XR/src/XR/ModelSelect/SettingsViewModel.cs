/*
 * Extends the base settings view with VR-only options (controller tooltips and pointer smoothing),
 * launchers for sub-panels, and cancel and override handling. Show snapshots the UI state as
 * ClientConfigurationFileData so that Cancel can restore prefs to it and re-select the original
 * smoothing toggle. The config-file override toggle saves the current state, then applies the boot
 * manager's file data, and restores the saved state when switched off. Pointer smoothing is a
 * toggle array; the index of the toggle that is on equals ApplicationManager's smoothing setting
 * index.
 */
namespace XR.ModelSelect
{
    using External;
    using Solrelia.BootFiles;
    using Solrelia.GraphicsSettings;
    using Solrelia.MixedReality;
    using UnityEngine;
    using UnityEngine.UI;
    using ManageCache;
    using Credits;

    public class SettingsViewModel : BaseSettingsViewModel
    {
        [Header("Panels")]
        [SerializeField] private ManageCachePanel _manageCachePanel = null;
        [SerializeField] private LibraryCreditsPanel _creditsPanel = null;
        [SerializeField] private MixedRealitySettingsViewModel _mixedRealityPanel = null;
        
        [Header("VR Only")]
        [SerializeField] private Toggle _controllerTooltipsToggle = null;
        [SerializeField] private Toggle[] _pointerSmoothingToggles = null;

        [Header("Graphics Settings")]
        [SerializeField] private GraphicsSettingsPanel _graphicsSettingsPanel = null;

        /// <summary>
        /// State saved just before the config-file override was switched on, restored when it is
        /// switched off.
        /// </summary>
        private ClientConfigurationFileData _previousSettingsValues = new();
        /// <summary>
        /// State captured at Show, which OnCancelButtonPressed writes back to prefs.
        /// </summary>
        private ClientConfigurationFileData _initialSettingsValues = new();
        /// <summary>
        /// Smoothing index captured in SetUIElements and restored on cancel, since the prefs
        /// restore does not move the toggles.
        /// </summary>
        private int _originalPointerSmoothingIndex;

        public override void Show()
        {
            _creditsPanel.Initialise();
            // The UI is filled from current settings before the snapshot, because
            // GetCurrentSettingsConfigurationData reads toggle states rather than stored prefs.
            SetUIElements();
            _initialSettingsValues = GetCurrentSettingsConfigurationData();
            // Both fields now refer to the same object until the override toggle assigns a new
            // snapshot to _previousSettingsValues.
            _previousSettingsValues = _initialSettingsValues;
            base.Show();
        }

        public override void Apply()
        {
            // The tooltip flag reaches ApplicationManager only here; flipping the toggle alone
            // doesn't write it.
            ApplicationManager.Instance.ControllerTooltipsEnabled = _controllerTooltipsToggle.isOn;
            base.Apply();
        }

        public override void SetUIElements()
        {
            // The toggles are set from ApplicationManager's stored index first, so the UI matches
            // the setting before the base class fills its own elements.
            SetCorrectPointerSmoothingToggleOn();
            _originalPointerSmoothingIndex = ApplicationManager.Instance.PointerSmoothingSettingIndex;
            _controllerTooltipsToggle.isOn = ApplicationManager.Instance.ControllerTooltipsEnabled;
            base.SetUIElements();
        }

        public void OnCancelButtonPressed()
        {
            BaseBootFilesManager.Instance.SetPrefsWithClientConfigurationFile(_initialSettingsValues);
            // Restoring prefs doesn't move the smoothing toggles, so the original toggle is turned
            // on and the setting re-applied explicitly.
            _pointerSmoothingToggles[_originalPointerSmoothingIndex].isOn = true;
            ApplicationManager.Instance.SetPointerSmoothingSetting(_originalPointerSmoothingIndex);
            gameObject.SetActive(false);
        }

        public void OnManageCacheButtonPressed()
        {
            _manageCachePanel.SetupManageCachePanel();
            _manageCachePanel.SetEnabled(true);
        }

        public void OnCloseManageCacheButtonPressed()
        {
            _manageCachePanel.SetEnabled(false);
            UpdateCacheSettings();
        }

        public void OnConfigFileOverrideToggleChanged(bool isOn)
        {
            // While the override is on, the content panel is locked, so edits can't diverge from
            // the file values.
            ChangeContentPanelInteractability(!isOn);
            if (isOn == true)
            {
                // Current edits are captured before the file values overwrite prefs, so switching
                // the override off returns to them.
                _previousSettingsValues = GetCurrentSettingsConfigurationData();
                BaseBootFilesManager.Instance.SetPrefsWithClientConfigurationFile(BaseBootFilesManager.Instance.ClientConfigurationFileData);
            }
            else
            {
                BaseBootFilesManager.Instance.SetPrefsWithClientConfigurationFile(_previousSettingsValues);
            }
            // The UI is re-read from the prefs just applied, in either branch.
            SetUIElements();
        }

        public void OnDisplayCreditsButtonPressed()
        {
            _creditsPanel.Show();
        }

        public void OnMixedRealitySettingsButtonPressed()
        {
            _mixedRealityPanel.Show();
        }

        public void OnPointerSmoothingSettingChanged(bool isOn)
        {
            // Acting only when isOn is true ignores the events from toggles being switched off.
            if (isOn == true)
            {
                var smoothingIndex = GetPointerSmoothingIndexFromCurrentToggle();
                ApplicationManager.Instance.SetPointerSmoothingSetting(smoothingIndex);
            }
        }

        public void OnGraphicsSettingsButtonPressed()
        {
            _graphicsSettingsPanel.gameObject.SetActive(true);
            // This panel is hidden while the graphics panel is shown.
            gameObject.SetActive(false);
        }

        private ClientConfigurationFileData GetCurrentSettingsConfigurationData()
        {
            // Values are stored as strings through ToString; e.g. a toggle that is on becomes
            // "True".
            var settingsData = new ClientConfigurationFileData
            {
                RenderDoubleSided = IsDoubleSidedToggleOn.ToString(),
                UseTransitioning = IsTransitionModeToggleOn.ToString(), 
                PointerSmoothing = ApplicationManager.Instance.ConvertPointerSmoothingIntToEnum(GetPointerSmoothingIndexFromCurrentToggle()).ToString(),
                EnableControllerTooltips = _controllerTooltipsToggle.isOn.ToString()
            };

            return settingsData;
        }
        
        /// <summary>
        /// Returns the index of the first toggle that is on, or -1 if none is.
        /// </summary>
        private int GetPointerSmoothingIndexFromCurrentToggle()
        {
            for (int i = 0; i < _pointerSmoothingToggles.Length; i++)
            {
                if (_pointerSmoothingToggles[i].isOn == true)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Turns off every toggle except the one at the stored index, then turns that one on,
        /// leaving exactly one on.
        /// </summary>
        private void SetCorrectPointerSmoothingToggleOn()
        {
            var pointerSmoothindIndex = ApplicationManager.Instance.PointerSmoothingSettingIndex;

            for (int i = 0; i < _pointerSmoothingToggles.Length; i++)
            {
                if (i != pointerSmoothindIndex)
                {
                    _pointerSmoothingToggles[i].isOn = false;
                }
            }

            _pointerSmoothingToggles[pointerSmoothindIndex].isOn = true;
        }
    }
}
