/*
 * Settings panel that shows the application's rendering flags and file-cache totals, and writes
 * the flags back when Apply is pressed. Show reads the current values from ApplicationManager and
 * the cache manager and then activates the panel. Apply pushes the toggle states into
 * ApplicationManager and hides the panel. The config-file override toggle appears only when a boot
 * config file with settings overrides was found. Its choice is kept in PlayerPrefs as the string
 * "true" or "false".
 */
using System.IO;
using TMPro;
using Solrelia.BootFiles;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.ManageCache;
using XR.UI;
using XR.Utility;
using XR.General;

namespace XR.ModelSelect
{
    public class BaseSettingsViewModel : MonoBehaviour
    {
        [Header("Base Class UI Elements")]
        [SerializeField]
        Button _manageCacheButton;
        [SerializeField]
        TextMeshProUGUI _cacheFilesText;
        [SerializeField]
        TextMeshProUGUI _cacheSizeText;
        [SerializeField]
        Toggle _doubleSidedRenderingToggle;
        [SerializeField]
        Toggle _transitionModeToggle;

        [Header("Config File Override")]
        [SerializeField]
        Toggle _configFileOverrideToggle;

        [SerializeField]
        CanvasGroup _contentPanelCanvasGroup;

        /// <summary>
        /// Let subclasses read the pending toggle states before Apply has written them to
        /// ApplicationManager.
        /// </summary>
        protected bool IsDoubleSidedToggleOn => _doubleSidedRenderingToggle.isOn;
        protected bool IsTransitionModeToggleOn => _transitionModeToggle.isOn;
        
        public virtual void Show()
        {
            // The override toggle only matters when a config file exists and also carries settings
            // overrides; either being false leaves the toggle as it is.
            var configFileFound = BaseBootFilesManager.Instance.ConfigFileFound &&
                                  BaseBootFilesManager.Instance.ConfigFileContainsSettingsOverrides;
            
            if (configFileFound)
            {
                _configFileOverrideToggle.gameObject.SetActive(true);
                // A missing key defaults to "true", so the override starts on. Apply only ever
                // stores "true" or "false", which bool.Parse accepts.
                var value = bool.Parse(PlayerPrefs.GetString(ApplicationManager.Instance.ConfigFileOverride, "true"));

                _configFileOverrideToggle.isOn = value;
            }
            
            UpdateCacheSettings();
            SetUIElements();
            gameObject.SetActive(true);
        }
        
        public virtual void SetUIElements()
        {
            _doubleSidedRenderingToggle.isOn = ApplicationManager.Instance.IsDoubleSided;
            _transitionModeToggle.isOn       = ApplicationManager.Instance.IsTransitionMode;
        }
        
        public virtual void Apply()
        {
            // The toggle's active state stands for "Show found overrides", so the preference is
            // saved only when the user could actually see and change it.
            if (_configFileOverrideToggle.gameObject.activeSelf)
            {
                var configFileOverride = ApplicationManager.Instance.ConfigFileOverride;

                if (_configFileOverrideToggle.isOn)
                {
                    PlayerPrefs.SetString(configFileOverride, "true");
                }
                else
                {
                    PlayerPrefs.SetString(configFileOverride, "false");
                }
            }
            
            ApplicationManager.Instance.SetDoubleSided(_doubleSidedRenderingToggle.isOn);
            ApplicationManager.Instance.SetTransitionMode(_transitionModeToggle.isOn);
            
            gameObject.SetActive(false);
        }
	
        public void UpdateCacheSettings()
        {
            // Fills both counts through out parameters; the size value is treated as kilobytes.
            XR.General.Managers.Get<FileCacheManager>().GetTotals(out int cacheCount, out int cacheSize);
            _cacheFilesText.text = cacheCount.ToString();
            // Above 9999 the value is shown in whole megabytes by integer division, so 20480 gives
            // "20 MB". Smaller positive values stay in kilobytes, so 5000 gives "5000KB". Zero or
            // less gives "0 KB".
            _cacheSizeText.text = cacheSize > 9999 ? (cacheSize / 1024).ToString() + " MB" : (cacheSize > 0 ? cacheSize.ToString() + "KB" : "0 KB") ;
        }
        
        protected void ChangeContentPanelInteractability(bool isInteractable)
        {
            _contentPanelCanvasGroup.interactable = isInteractable;
            // A disabled panel is dimmed to 20% opacity as well as blocked from input.
            _contentPanelCanvasGroup.alpha = isInteractable ? 1f : 0.2f;
        }
    }
}
