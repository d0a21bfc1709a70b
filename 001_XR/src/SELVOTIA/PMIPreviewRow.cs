using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace SELVOTIA
{
    /// <summary>
    /// One row of the PMI overview: one loaded PMI experience. It carries the progress and error
    /// panels the experience reports its load on, shows the model's name and the number of PMI
    /// definitions once loaded, and opens the experience in the single PMI panel when pressed.
    /// </summary>
    public class PMIPreviewRow : MonoBehaviour
    {
        [SerializeField] private Text _modelNameText;
        [SerializeField] private Text _detailsText;
        [SerializeField] private Button _selectButton;

        [Header("Overlay Panels")]
        [SerializeField] private ProgressPanelViewModel _progressPanel;
        [SerializeField] private ErrorPanelViewModel _errorPanel;

        private const string LOADING_TEXT = "Loading PMI...";

        private PMIExperienceManager _pmiExperience;
        private bool _detailsSet;

        public ProgressPanelViewModel ProgressPanelVM => _progressPanel;

        public ErrorPanelViewModel ErrorPanelVM => _errorPanel;

        public PMIExperienceManager PMIExperience => _pmiExperience;

        public void OnInstantiate(PMIExperienceManager pmiExperience)
        {
            _pmiExperience = pmiExperience;
            _detailsSet = false;

            if (_modelNameText != null) _modelNameText.text = pmiExperience.name;
            if (_detailsText != null) _detailsText.text = LOADING_TEXT;

            // Until the PMI has loaded there is nothing to open.
            if (_selectButton != null)
            {
                _selectButton.interactable = false;
                _selectButton.onClick.AddListener(OnPreviewRowPressed);
            }
        }

        /// <summary>
        /// Called once the experience's PMI has loaded: shows its model and definitions.
        /// </summary>
        public void SetPreviewRowDetails()
        {
            if (_pmiExperience == null) return;

            _detailsSet = true;

            if (_modelNameText != null) _modelNameText.text = _pmiExperience.ModelDisplayName;

            if (_detailsText != null)
            {
                var viewModel = _pmiExperience.PMI_VM;
                int definitionCount = viewModel != null && viewModel.AllPMIDefinitions != null ? viewModel.AllPMIDefinitions.Count : 0;
                _detailsText.text = definitionCount == 1 ? "1 PMI definition" : definitionCount + " PMI definitions";
            }

            if (_selectButton != null) _selectButton.interactable = true;
        }

        /// <summary>
        /// Opens the experience in the single PMI panel.
        /// </summary>
        public void OnPreviewRowPressed()
        {
            if (_pmiExperience == null || !_detailsSet || PMIInterfacePanel.Instance == null) return;

            PMIInterfacePanel.Instance.OnPMISelected(_pmiExperience);
        }

        /// <summary>
        /// Unhooks the row and closes its panels before it is destroyed.
        /// </summary>
        public void DestroyPreviewRow()
        {
            if (_selectButton != null) _selectButton.onClick.RemoveListener(OnPreviewRowPressed);
            if (_errorPanel != null) _errorPanel.Close();
            if (_progressPanel != null) _progressPanel.SetProgress(1f, false);

            _pmiExperience = null;
            _detailsSet = false;
        }
    }
}
