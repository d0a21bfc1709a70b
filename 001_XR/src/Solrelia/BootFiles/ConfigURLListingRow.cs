using TMPro;
using UnityEngine;

namespace Solrelia.BootFiles
{
    /// <summary>
    /// One predefined server address of the client configuration file: shows its name and
    /// description and, when pressed, reports it to the selection panel it was listed by.
    /// </summary>
    public class ConfigURLListingRow : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _nameText = null;

        [SerializeField]
        private TextMeshProUGUI _descriptionText = null;

        private ConfigurationFileURL _linkedContent;
        private IConfigURLSelectionPanel _selectionPanel;

        /// <summary>
        /// The address of the linked entry (its Name), or the empty string when nothing is linked.
        /// </summary>
        public string URL => _linkedContent != null && _linkedContent.Name != null ? _linkedContent.Name : string.Empty;

        public bool HasLinkedContent => _linkedContent != null;

        public ConfigurationFileURL LinkedContent => _linkedContent;

        /// <summary>
        /// Links the entry and the panel to report to, and shows the entry's texts; the name stands
        /// in for an empty description.
        /// </summary>
        public void SetText(ConfigurationFileURL configurationFileURL, IConfigURLSelectionPanel selectionPanel)
        {
            _linkedContent = configurationFileURL;
            _selectionPanel = selectionPanel;

            if (_nameText != null)
            {
                _nameText.text = URL;
            }

            if (_descriptionText != null)
            {
                _descriptionText.text = configurationFileURL != null && !string.IsNullOrEmpty(configurationFileURL.Description)
                    ? configurationFileURL.Description
                    : URL;
            }
        }

        /// <summary>
        /// Called by the row's button: reports the linked entry to the panel.
        /// </summary>
        public void OnRowPressed()
        {
            if (_linkedContent != null && _selectionPanel != null)
            {
                _selectionPanel.ConfigURLSelected(_linkedContent);
            }
        }
    }
}
