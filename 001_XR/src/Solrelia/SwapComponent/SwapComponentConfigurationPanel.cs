/*
 * Builds the list of configuration rows and the save dialog. SetSwapConfigurationManager adds the
 * default row and stores the manager that rows and saves use, so it must come before
 * AddConfigurations or SaveConfiguration. AddConfigurations appends one row per saved
 * configuration after the existing rows. ClearConfigurationPanel destroys every row, the default
 * one included, and shows the empty-state panel. Saving passes the typed name to the manager,
 * empties the field and closes the dialog.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Solrelia.SwapComponent
{
    public class SwapComponentConfigurationPanel : MonoBehaviour
    {
        [SerializeField]
        private GameObject _noConfigurationsPanel;
        [SerializeField]
        private Transform _configurationsContentAreaTransform;
        [SerializeField]
        private SwapComponentConfigurationEntry _configurationPrefab;

        [Header("Save Configuration")]
        [SerializeField]
        private GameObject _saveConfigurationButton;
        [SerializeField]
        private GameObject _saveConfigurationPanel;
        [SerializeField]
        private TMP_InputField _configurationNameInputField;

        private SwapComponentConfigurationManager _swapConfigurationManager;

        /// <summary>
        /// Null until SetSwapConfigurationManager or AddConfigurations creates it;
        /// ClearConfigurationPanel reads it directly, so one of those calls must come first.
        /// </summary>
        private List<SwapComponentConfigurationEntry> _configurationsEntries = null;

        /// <summary>
        /// Set the swap configuration manager for this panel, so entries can have a reference to it
        /// </summary>
        /// <param name="swapConfigurationManager">Swap configuration manager</param>
        public void SetSwapConfigurationManager(SwapComponentConfigurationManager swapConfigurationManager)
        {
            _swapConfigurationManager = swapConfigurationManager;
            SwapComponentConfigurationEntry defaultEntry = Instantiate(_configurationPrefab, _configurationsContentAreaTransform);
            defaultEntry.SetDefaultConfigurationEntry(_swapConfigurationManager);
            if (_configurationsEntries == null)
            {
                _configurationsEntries = new List<SwapComponentConfigurationEntry>();
            }
            _configurationsEntries.Add(defaultEntry);
            // With the default row added, the list has at least one entry, so the empty-state
            // panel is hidden.
            _noConfigurationsPanel.SetActive(false);
        }

        /// <summary>
        /// Populate the panel with the instaitated swap configurations, if any exist
        /// </summary>
        public void AddConfigurations(List<SwapComponentConfiguration> configurations)
        {
            if (_configurationsEntries == null)
            {
                _configurationsEntries = new List<SwapComponentConfigurationEntry>();
            }

            // An empty input list leaves the empty-state panel as it was.
            if (configurations.Count > 0)
            {
                _noConfigurationsPanel.SetActive(false);
            }

            // New rows are addressed from the count before adding. For example, with only the
            // default row present, startIndex is 1 and the first configuration fills entry 1.
            var startIndex = _configurationsEntries.Count;

            for (int index = 0; index < configurations.Count; index++)
            {
                _configurationsEntries.Add(Instantiate(_configurationPrefab, _configurationsContentAreaTransform));
                _configurationsEntries[startIndex + index].SetConfigurationEntryDetails(configurations[index], _swapConfigurationManager);
            }
        }

        /// <summary>
        /// Clears the panel of all generated entries
        /// </summary>
        public void ClearConfigurationPanel()
        {
            for (int index = 0; index < _configurationsEntries.Count; index++)
            {
                // Destroys the entry objects; the list is emptied afterwards.
                Destroy(_configurationsEntries[index].gameObject);
            }
            _configurationsEntries.Clear();
            // The default row is destroyed too and comes back only through another
            // SetSwapConfigurationManager call.
            _noConfigurationsPanel.SetActive(true);
        }

        public void ShowSaveConfigurationUI()
        {
            SetSavePanelState(true);
        }

        public void SaveConfiguration()
        {
            string name = _configurationNameInputField.text;
            _swapConfigurationManager.SaveConfiguration(name);
            // The name is sent exactly as typed, including an empty string; the field is then
            // cleared for the next save.
            _configurationNameInputField.text = "";
            SetSavePanelState(false);
        }

        public void CancelSaveConfiguration()
        {
            _configurationNameInputField.text = "";
            SetSavePanelState(false);
        }

        private void SetSavePanelState(bool state)
        {
            _saveConfigurationPanel.SetActive(state);
        }

        private void Awake()
        {
            // When licensing reports offline work, the save button is hidden at startup.
            if (XR.General.BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _saveConfigurationButton.SetActive(false);
            }
        }
    }
}
