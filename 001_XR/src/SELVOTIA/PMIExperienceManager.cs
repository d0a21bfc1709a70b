/*
 * Drives the PMI load for one CAD model and ties it to the interface panel. Initialise registers
 * with the panel and fetches this manager's preview row; LoadPMIExperiences starts a background
 * load through ExperienceFileLoaded wrapping a LoadPMIFile; MonitorLoad polls it every frame,
 * showing progress and then either an error or the definitions in the PMIViewModel. Initialise
 * must run first, because loading takes its progress and error panels from that preview row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;
using UnityEngine.UI;
using UnityEngine.Rendering;
using XR.External;
using XR.General;
using XR.Utility;
using XR.ProductionLayout;

namespace SELVOTIA
{
    public class PMIExperienceManager : MonoBehaviour
    {
        [SerializeField] private PMIViewModel _pmiViewModel = null;
        /// <summary>
        /// Reads _cadFile, so it needs LoadPMIExperiences to have run.
        /// </summary>
        public string ModelDisplayName { get { return _cadFile.Name; } }

        private PMIManager _pmiManager = null;
        public PMIViewModel PMI_VM { get { return _pmiViewModel; } }

        private PMIPreviewRow _linkedPreviewRow = null;

        public void Initialise(PMIManager pmiManager)
        {
            _pmiManager = pmiManager;
            _pmiManager.InterfacePanel.AddPMIExperienceManager(this);
            _linkedPreviewRow = _pmiManager.InterfacePanel.GetPreviewRowForPMIExp(this);
        }

        public void DestroyExperience()
        {
            _pmiManager.InterfacePanel.RemovePMIExperienceManager(this);
            Destroy(this.gameObject);
        }

        #region Loaded
        private LoadPMIFile _pmiLoader = null;
        private ExperienceFileLoaded _loader = null;
        private Transform _modelRoot = null;

        private ProgressPanelViewModel _progressPanelVM = null;
        private ErrorPanelViewModel _errorPanelVM = null;
        private CADFile _cadFile = null;

        public void LoadPMIExperiences(Transform modelTransform, CADFile modelFile, List<Experience> experiences)
        {
            _cadFile = modelFile;
            _modelRoot = modelTransform;

            _progressPanelVM = _linkedPreviewRow.ProgressPanelVM;
            _errorPanelVM = _linkedPreviewRow.ErrorPanelVM;

            _pmiLoader = new LoadPMIFile();
            _loader = new ExperienceFileLoaded(_pmiLoader);
            _loader.LoadInBackground(modelFile.Id, experiences);

            _progressPanelVM.ShowProgress("Processing PMI...", null, false);
            StartCoroutine(MonitorLoad());
        }

        /// <summary>
        /// Coroutine - monitors the loading of the PMI.
        /// Shows progress/errors to the user.
        /// </summary>
        private IEnumerator MonitorLoad()
        {
            // Checked once per frame, pushing the loader's progress to the panel until it reports
            // completion.
            while (!_loader.IsComplete)
            {
                _progressPanelVM.SetProgress(_loader.Progress, false);
                yield return null;
            }

            try
            {
                // A cancelled load shows neither an error nor definitions; only the finally block
                // runs.
                if (!_loader.WasCancelled) //Successfull load
                {
                    if (_loader.IsError) //Load but PMI is not valid
                    {
                        _errorPanelVM.ShowError("PMI Load Error", _loader.Error, true);
                    }
                    else //Load and PMI valid
                    {
                        // Passes the loader's PMIDefinitions list; the view model makes its first
                        // entry current.
                        _pmiViewModel.ShowPMIView(_pmiLoader.PMIDefinitions, _modelRoot);

                        _linkedPreviewRow.SetPreviewRowDetails();

                        // Without a LayoutBehaviour instance this experience is selected in the
                        // panel straight away.
                        if (LayoutBehaviour.Instance == null)
                        {
                            PMIInterfacePanel.Instance.OnPMISelected(this);
                        }
                    }
                }
            }
            finally
            {
                // Runs on success, error, cancellation or an exception in the display calls, so
                // progress always ends at 1 and the loader reference is dropped.
                _loader = null;
                _progressPanelVM.SetProgress(1f, false);
            }
        }

        #endregion

    }
}
