/*
 * Drives the PMI panel, which switches between an overview list of preview rows, the control panel
 * for one selected PMI, and an empty state. Each PMIExperienceManager gets one preview row, kept
 * in a dictionary so a second add is refused and a removal finds the row to destroy. Every state
 * change goes through SetInterfaceState, which picks the visible sub-panel, the back button and
 * the title.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.ProductionLayout;
using XR.General;

namespace SELVOTIA
{
    //  Manages the single PMI panel instance, allows the PMI to be shown/hidden
    //  Modifies and updates the top of the panel
    //  Instantiates and controls the PMI tree elements of all the PMIs loaded
    public class PMIInterfacePanel : BasePanelBehaviour
    {
        /// <summary>
        /// NoPMIs is the starting value, and Initialise moves the panel to Overview.
        /// </summary>
        private enum InterfaceState
        {
            Overview,
            SinglePMIControl, 
            NoPMIs,
        }

        public static PMIInterfacePanel Instance { get; private set; }

        [Header("General Panel Interface Elements")]
        [SerializeField] TextMeshProUGUI _titleText;

        [SerializeField] GameObject _backButton;
        [SerializeField] GameObject _minimiseButton;

        [Header("PMI Overview Panel")]
        [SerializeField] GameObject _pmiOverviewPanel;
        [SerializeField] PMIPreviewRow _pmiPreviewRowPrefab;
        [SerializeField] Transform _pmiPreviewRowParent;
        [SerializeField] GameObject _controlAllButtonsContainer;

        [Header("Single PMI Control Panel")]
        [SerializeField] SinglePMIControlPanel _singlePMIControlPanel;

        [Header("Overlay Panels")]
        [SerializeField] ProgressPanelViewModel _progressPanel;
        public ProgressPanelViewModel ProgressPanelVM { get { return _progressPanel; } }
        [SerializeField] ErrorPanelViewModel _errorPanel;
        public ErrorPanelViewModel ErrorPanelVM { get { return _errorPanel; } }

        PMIExperienceManager _currentPMI;

        InterfaceState _currentInterfaceState = InterfaceState.NoPMIs;

        Dictionary<PMIExperienceManager, PMIPreviewRow> _instantiatedPreviewRows = new Dictionary<PMIExperienceManager, PMIPreviewRow>();

        public void Initialise()
        {
            InitialisePanel();

            // Preview rows already under the parent are destroyed before the state is set, so the
            // list starts empty.
            ClearPMIPreviewRows();

            SetInterfaceState(InterfaceState.Overview);
        }

        /// <summary>
        /// Responsible for instantiating a new entry in the 'Overview' panel
        /// </summary>
        public void AddPMIExperienceManager(PMIExperienceManager pmiExp)
        {
            // A duplicate manager is logged and ignored, and its existing row stays in place.
            if (_instantiatedPreviewRows.ContainsKey(pmiExp))
            {
                Debug.LogError($"PMIInterfacePanel already has a preview row for pmiExp = {pmiExp.name}");
                return;
            }

            PMIPreviewRow instanceObject = Instantiate(_pmiPreviewRowPrefab, _pmiPreviewRowParent);
            PMIPreviewRow previewRow = instanceObject.GetComponent<PMIPreviewRow>();
            previewRow.OnInstantiate(pmiExp);

            _instantiatedPreviewRows.Add(pmiExp, previewRow);

            // Only the empty state is left automatically; if one PMI is already open, adding
            // another keeps that view.
            if (_currentInterfaceState == InterfaceState.NoPMIs)
            {
                SetInterfaceState(InterfaceState.Overview);
            }
        }

        public void RemovePMIExperienceManager(PMIExperienceManager pmiExp)
        {
            // This switch happens before the row is removed. If this was the last row, the NoPMIs
            // check below then overrides it, so the final title is No PMIs.
            if (_singlePMIControlPanel.CurrentPMIExperience == pmiExp)
            {
                //Switch back to overview panel if the PMI panel the user has open has been removed
                SetInterfaceState(InterfaceState.Overview);
            }

            if(_instantiatedPreviewRows.ContainsKey(pmiExp))
            {
                // The row gets its own cleanup call before its game object is destroyed.
                _instantiatedPreviewRows[pmiExp].DestroyPreviewRow();
                Destroy(_instantiatedPreviewRows[pmiExp].gameObject);
                _instantiatedPreviewRows.Remove(pmiExp);
            }
            else
            {
                Debug.LogError($"PMIInterfacePanel has no preview row for pmiExp = {pmiExp.name}");
            }

            if (_instantiatedPreviewRows.Count < 1)
            {
                SetInterfaceState(InterfaceState.NoPMIs);
            }
        }

        /// <returns>The preview row for a given <see cref="PMIExperienceManager"/></returns>
        public PMIPreviewRow GetPreviewRowForPMIExp(PMIExperienceManager pmiExp)
        {
            if (_instantiatedPreviewRows.ContainsKey(pmiExp))
            {
                return _instantiatedPreviewRows[pmiExp];
            }

            //Implementation NB: Do not raise error here, handled in calling method
            return null;
        }

        /// <summary>
        /// Modifies the top panels PMI UI information and controls the single PMI panels interface
        /// </summary>
        /// <param name="pmi">The selected PMI to modify the UI for</param>
        public void OnPMISelected(PMIExperienceManager pmi)
        {
            // _currentPMI must be set before SetInterfaceState, which reads its ModelDisplayName
            // for the title.
            _currentPMI = pmi;

            SetPanelIsShowing(true);

            _singlePMIControlPanel.DisplayPMI(pmi, LayoutBehaviour.Instance == null);

            SetInterfaceState(InterfaceState.SinglePMIControl);
        }

        public void SetMinimiseButtonActive(bool active)
        {
            _minimiseButton.SetActive(active);
        }

        public void SetTitleText(string titleText)
        {
            _titleText.text = titleText;
        }

        public void SetPanelVisibility(bool isOn)
        {
            this.gameObject.SetActive(isOn);
        }

        public void OnBackButtonPressed()
        {
            SetInterfaceState(InterfaceState.Overview);
        }

        private void SetInterfaceState(InterfaceState state)
        {
            _currentInterfaceState = state;

            // NoPMIs hides both sub-panels, leaving only the title.
            _pmiOverviewPanel.SetActive(_currentInterfaceState == InterfaceState.Overview);
            _singlePMIControlPanel.gameObject.SetActive(_currentInterfaceState == InterfaceState.SinglePMIControl);
            // The back button is offered only when a LayoutBehaviour instance exists; without one,
            // the single PMI view hides it.
            _backButton.gameObject.SetActive(state == InterfaceState.SinglePMIControl && LayoutBehaviour.Instance != null);
            
            switch (state)
            {
                case InterfaceState.NoPMIs:
                    SetTitleText("No PMIs");
                    break;
                case InterfaceState.SinglePMIControl:
                    SetTitleText(_currentPMI.ModelDisplayName);
                    break;
                case InterfaceState.Overview:
                    SetTitleText("PMI");
                    break;
                default:
                    break;
            }
        }

        private void ClearPMIPreviewRows()
        {
            // Destroy is deferred to the end of the frame, so destroying children while iterating
            // them does not change the set mid-loop.
            foreach (Transform child in _pmiPreviewRowParent)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Instance is set in Awake, so it is ready for other scripts' Start but not necessarily
        /// for their Awake; if several panels exist, the last one to wake wins.
        /// </summary>
        void Awake()
        {
            Instance = this;
        }
    }
}
