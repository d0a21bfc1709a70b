using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Solrelia.BootFiles
{
    /// <summary>
    /// Lists the predefined server addresses read from the client configuration file, one row
    /// each, and reports the one chosen through ConfigURLSelectedEvent.
    /// </summary>
    public class BaseConfigURLSelectionPanel : MonoBehaviour, IConfigURLSelectionPanel
    {
        private const string DEFAULT_TITLE = "Select a Server";

        [SerializeField]
        private TextMeshProUGUI _titleText = null;

        [SerializeField]
        private ConfigURLListingRow _rowPrefab = null;

        [SerializeField]
        private Transform _rowsParent = null;

        /// <summary>
        /// Receives the chosen entry (the web service panel's ConfigFileURLSelected).
        /// </summary>
        [SerializeField]
        private UnityEvent<ConfigurationFileURL> _configURLSelected = new UnityEvent<ConfigurationFileURL>();

        private readonly List<ConfigURLListingRow> _rows = new List<ConfigURLListingRow>();

        public UnityEvent<ConfigurationFileURL> ConfigURLSelectedEvent => _configURLSelected;

        /// <summary>
        /// Rebuilds the rows from the current predefined addresses; null entries are skipped.
        /// </summary>
        public void Initialise()
        {
            if (_titleText != null)
            {
                string title = ApplicationManager.Instance.PreDefinedURLsTitle;
                _titleText.text = string.IsNullOrEmpty(title) ? DEFAULT_TITLE : title;
            }

            foreach (var row in _rows)
            {
                if (row != null)
                {
                    Destroy(row.gameObject);
                }
            }
            _rows.Clear();

            var urls = ApplicationManager.Instance.PreDefinedURLs;
            if (urls == null)
            {
                return;
            }

            foreach (var url in urls)
            {
                if (url == null)
                {
                    continue;
                }

                var row = Instantiate(_rowPrefab, _rowsParent);
                row.SetText(url, this);
                row.gameObject.SetActive(true);
                _rows.Add(row);
            }
        }

        public void ConfigURLSelected(ConfigurationFileURL configurationFileURL)
        {
            _configURLSelected.Invoke(configurationFileURL);
        }
    }
}
