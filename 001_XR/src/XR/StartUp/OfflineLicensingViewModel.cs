/*
 * Adapts the shared offline-licensing panel to VR by switching two status graphics before
 * delegating to the base class. It drives a blocking panel and hides the work-offline button while
 * enabled.
 */
using XR.General;
using UnityEngine;
using XR.Utility;

namespace XR.StartUp
{
    /// <summary>
    /// Manages the UI and logic surrounding the Offline Licensing panel.
    /// </summary>
    public class OfflineLicensingViewModel : BaseOfflineLicensingViewModel
    {
        [Header("VR Settings")]
        [SerializeField] private GameObject _workOfflineButton = default;
        [SerializeField] private GameObject _offlineLicensesOnGraphic = default;
        [SerializeField] private GameObject _offlineLicensingOnGraphic = default;
        [SerializeField] private GameObject _blockingPanel = default;
        [SerializeField] private ErrorPanelViewModel _detailsErrorPanel = default;

        /// <summary>
        /// The retained-licences graphic is shown and the licensing graphic hidden before the base
        /// view runs.
        /// </summary>
        public override void ViewRetainedLicensesStatus()
        {
            //Update graphic
            _offlineLicensesOnGraphic.SetActive(true);
            _offlineLicensingOnGraphic.SetActive(false);

            //Call shared functionality
            base.ViewRetainedLicensesStatus();
        }

        public override void ViewRetainLicensesUI()
        {
            //Update graphic
            _offlineLicensesOnGraphic.SetActive(false);
            _offlineLicensingOnGraphic.SetActive(true);

            //Call shared functionality
            base.ViewRetainLicensesUI();
        }
        protected override void SetBlockingState(bool isBlocking)
        {
            _blockingPanel.SetActive(isBlocking);
        }

        #region UNITY

        /// <summary>
        /// Hides the work-offline button and shows the retained-licences state each time the panel
        /// is enabled; OnDisable shows the button again.
        /// </summary>
        protected override void OnEnable()
        {
            if(_workOfflineButton != null)
            {
                _workOfflineButton.SetActive(false);
            }

            // Update surrounding UI 
            ViewRetainedLicensesStatus();

            //Call shared functionality
            base.OnEnable();
        }

        private void OnDisable()
        {
            if(_workOfflineButton != null)
            {
                _workOfflineButton.SetActive(true);
            }
        }
        #endregion
    }
}
