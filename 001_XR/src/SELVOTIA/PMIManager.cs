/*
 * Adds panel behaviour on top of the base PMI manager. The panel starts hidden on first
 * initialisation, opens by itself when the first PMI experience arrives, and closes when no
 * experiences remain. ClearPMIPanels resets the first-open flag, so the next PMI after a clear
 * opens the panel again.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace SELVOTIA
{
    public class PMIManager : BasePMIManager
    {
        /// <summary>
        /// Stops the panel from reopening for every later experience.
        /// </summary>
        private bool _hasDoneFirstTimePopup = false;

        public override void SetPMIAvailable(bool available)
        {
            _pmiInterfacePanel.SetPanelIsAvailable(available);
        }

        public override void ManageNewPMIExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> pmiExperiences)
        {
            base.ManageNewPMIExperience(instanceId, modelTransform, modelFile, pmiExperiences);

            if(!_hasDoneFirstTimePopup)
            {
                // Open the PMI panel when you open the first PMI instance
                _pmiInterfacePanel.SetPanelIsShowing(true);
                _hasDoneFirstTimePopup = true;
            }
        }

        public override void ClearPMIPanels()
        {
            base.ClearPMIPanels();

            _hasDoneFirstTimePopup = false;
        }

        public override void Initialise()
        {
            // Once _hasInitialised is true, the whole call is skipped, including hiding the panel.
            if (!_hasInitialised)
            {
                base.Initialise();
                _pmiInterfacePanel.SetPanelIsShowing(false);
            }
        }

        protected override void UpdatePMIUIToggleAvailability()
        {
            base.UpdatePMIUIToggleAvailability();

            // The base update runs first, so this check sees the current count of loaded
            // experiences.
            if (_pmiExperienceManagers.Count < 1)
            {
                // No PMI are loaded - close the panel
                if (_pmiInterfacePanel.gameObject.activeInHierarchy)
                {
                    _pmiInterfacePanel.SetPanelVisibility(false);
                }
            }
        }
    }
}
