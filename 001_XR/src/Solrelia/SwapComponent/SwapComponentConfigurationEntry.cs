/*
 * One row in the configuration list. It is set up either as the fixed "Default Configuration" row
 * or with a saved configuration, and LoadConfiguration passes that choice to the configuration
 * manager. One of the two setup calls must come before LoadConfiguration, because it supplies the
 * manager.
 */
using UnityEngine;
using TMPro;

namespace Solrelia.SwapComponent
{
    public class SwapComponentConfigurationEntry : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _configurationNameText;
        [SerializeField]
        private GameObject _blockingPanel;

        private SwapComponentConfigurationManager _swapComponentConfigurationManager;
        private SwapComponentConfiguration _swapComponentConfiguration;
        /// <summary>
        /// When true, the stored configuration is unused and loading goes to
        /// LoadDefaultConfiguration.
        /// </summary>
        private bool _defaultConfigurationEntry;

        public void SetDefaultConfigurationEntry(SwapComponentConfigurationManager swapComponentConfigurationManager)
        {
            _swapComponentConfigurationManager = swapComponentConfigurationManager;
            _configurationNameText.text = "Default Configuration";
            _defaultConfigurationEntry = true;
        }

        public void SetConfigurationEntryDetails(SwapComponentConfiguration swapComponentConfiguration, SwapComponentConfigurationManager swapComponentConfigurationManager)
        {
            _swapComponentConfigurationManager = swapComponentConfigurationManager;
            _swapComponentConfiguration = swapComponentConfiguration;
            _configurationNameText.text = _swapComponentConfiguration.ConfigurationName;
        }

        public void LoadConfiguration()
        {
            if (_defaultConfigurationEntry)
            {
                _swapComponentConfigurationManager.LoadDefaultConfiguration();
                return;
            }
            _swapComponentConfigurationManager.LoadConfiguration(_swapComponentConfiguration);
        }

        public void CheckConfigurationEntryAvailability()
        {
            return;
        }
    }
}
