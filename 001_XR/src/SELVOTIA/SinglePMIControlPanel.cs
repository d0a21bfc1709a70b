using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SELVOTIA
{
    /// <summary>
    /// The single PMI panel: shows the current PMI definition of one experience as two trees of
    /// pooled PMIElementRows (parts and symbol groups; views), lets the user step through the
    /// experience's definitions, and rebuilds the trees when the definition changes.
    /// </summary>
    public class SinglePMIControlPanel : MonoBehaviour
    {
        [Header("Trees")]
        [SerializeField] private PMIElementRow _elementRowPrefab;
        [SerializeField] private Transform _partsTreeParent;
        [SerializeField] private Transform _viewsTreeParent;

        [Header("Definition Selection")]
        [SerializeField] private Text _definitionNameText;
        [SerializeField] private GameObject _definitionSelectionButtons;

        [Header("Layout Only")]
        [SerializeField] private GameObject _layoutOnlyControls;

        private readonly List<PMIElementRow> _partRows = new List<PMIElementRow>();
        private readonly List<PMIElementRow> _viewRows = new List<PMIElementRow>();

        private PMIExperienceManager _currentPMIExperience;
        private PMIViewModel _linkedViewModel;
        private Coroutine _displayCoroutine;

        public PMIExperienceManager CurrentPMIExperience => _currentPMIExperience;

        /// <summary>
        /// Shows the experience's current definition. Without a layout (standalone) the controls
        /// that only make sense in a layout are hidden.
        /// </summary>
        public void DisplayPMI(PMIExperienceManager pmiExperience, bool isStandalone)
        {
            LinkViewModel(pmiExperience != null ? pmiExperience.PMI_VM : null);
            _currentPMIExperience = pmiExperience;

            if (_layoutOnlyControls != null) _layoutOnlyControls.SetActive(!isStandalone);

            RefreshDisplay();
        }

        public void OnNextDefinitionPressed() => StepDefinition(1);

        public void OnPreviousDefinitionPressed() => StepDefinition(-1);

        private void StepDefinition(int step)
        {
            if (_linkedViewModel == null || _linkedViewModel.AllPMIDefinitions == null || _linkedViewModel.AllPMIDefinitions.Count < 2) return;

            var definitions = _linkedViewModel.AllPMIDefinitions;
            int index = definitions.IndexOf(_linkedViewModel.CurrentPMIDefinition);
            index = (index + step + definitions.Count) % definitions.Count;

            // The view model reports the change back through CurrentPMIDefinitionChanged.
            _linkedViewModel.SelectedPMIDefinitionChanged(definitions[index]);
        }

        private void LinkViewModel(PMIViewModel viewModel)
        {
            if (_linkedViewModel == viewModel) return;

            if (_linkedViewModel != null)
            {
                _linkedViewModel.CurrentPMIDefinitionChanged -= OnCurrentPMIDefinitionChanged;
            }

            _linkedViewModel = viewModel;

            if (_linkedViewModel != null)
            {
                _linkedViewModel.CurrentPMIDefinitionChanged += OnCurrentPMIDefinitionChanged;
            }
        }

        private void OnCurrentPMIDefinitionChanged(PMIDefinition definition)
        {
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            if (_displayCoroutine != null)
            {
                StopCoroutine(_displayCoroutine);
                _displayCoroutine = null;
            }

            UnlinkRows();

            var definition = _linkedViewModel != null ? _linkedViewModel.CurrentPMIDefinition : null;
            if (definition == null)
            {
                if (_definitionNameText != null) _definitionNameText.text = string.Empty;
                return;
            }

            if (_definitionSelectionButtons != null)
            {
                _definitionSelectionButtons.SetActive(_linkedViewModel.AllPMIDefinitions != null && _linkedViewModel.AllPMIDefinitions.Count > 1);
            }

            if (isActiveAndEnabled)
            {
                _displayCoroutine = StartCoroutine(DisplayDefinitionWhenProcessed(definition));
            }
            else if (definition.DefinitionProcessed)
            {
                BuildTrees(definition);
            }
        }

        /// <summary>
        /// Definitions are built over several frames; the trees are made once this one is done.
        /// </summary>
        private IEnumerator DisplayDefinitionWhenProcessed(PMIDefinition definition)
        {
            if (_definitionNameText != null) _definitionNameText.text = "Processing PMI...";

            while (!definition.DefinitionProcessed)
            {
                yield return null;
            }

            BuildTrees(definition);
            _displayCoroutine = null;
        }

        private void BuildTrees(PMIDefinition definition)
        {
            if (_definitionNameText != null) _definitionNameText.text = definition.PMIElementName;

            if (_partsTreeParent != null && definition.TotalPMIElementCount > 0)
            {
                EnsureRows(_partRows, definition.TotalPMIElementCount, _partsTreeParent);
                definition.SetPMIElementRowRecursive(0, _partRows);
            }

            if (_viewsTreeParent != null && definition.TotalPMIViewsElementCount > 0)
            {
                EnsureRows(_viewRows, definition.TotalPMIViewsElementCount, _viewsTreeParent);
                definition.SetPMIViewElements(0, _viewRows);
            }
        }

        private void EnsureRows(List<PMIElementRow> rows, int count, Transform parent)
        {
            while (rows.Count < count)
            {
                var row = Instantiate(_elementRowPrefab, parent);
                row.gameObject.SetActive(false);
                rows.Add(row);
            }
        }

        private void UnlinkRows()
        {
            foreach (var row in _partRows)
            {
                row.UnlinkElementRow();
            }

            foreach (var row in _viewRows)
            {
                row.UnlinkElementRow();
            }
        }

        /// <summary>
        /// The panel is opened after the PMI is handed to it, often before its definition is processed: the
        /// display is brought up to date whenever the panel becomes active.
        /// </summary>
        private void OnEnable()
        {
            RefreshDisplay();
        }

        private void OnDestroy()
        {
            LinkViewModel(null);
        }
    }
}
