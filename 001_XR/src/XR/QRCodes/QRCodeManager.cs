/*
 * Decides whether QR code tracking should run. Monitoring is on only while mixed reality mode is
 * on and QR codes are reported as supported. Each of the two setters stores its flag and
 * recomputes that combined state. Actual changes are logged and forwarded to the mixed reality
 * utility kit. A static Instance is published in Awake and cleared on destroy.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using XR.Utility;

namespace XR.QRCodes
{
    public class QRCodeManager : MonoBehaviour
    {
        [SerializeField] private MixedRealityUtilityKitManager _mixedRealityUtilityKit = null;
        [SerializeField] private QRCodeTrackable _qrCodeTrackablePrefab = null;

        private bool _isMixedRealityModeOn = false;
        private bool _areQRCodesSupported = false;
        private bool _areQRCodesVisible = false;

        /// <summary>
        /// Mirrors what was last sent to the utility kit, so that repeated requests for the same
        /// state can be skipped.
        /// </summary>
        private bool _isMonitoringQRCodes = false;

        private Transform _xrOrigin = null;

        public static QRCodeManager Instance { get; private set; }

        public void Initialize(Transform xrOrigin)
        {
            _xrOrigin = xrOrigin;
        }

        public void SetMixedRealityState(bool isMixedRealityModeOn)
        {
            _isMixedRealityModeOn = isMixedRealityModeOn;
            SetQRCodeMonitoringState(_isMixedRealityModeOn && _areQRCodesSupported);
        }

        public void SetQRCodeSupportedState(bool areQRCodesSupported)
        {
            _areQRCodesSupported = areQRCodesSupported;
            SetQRCodeMonitoringState(_isMixedRealityModeOn && _areQRCodesSupported);
        }

        public void SetQRCodeVisibilityState(bool isVisible)
        {
            _areQRCodesVisible = isVisible;
        }

        private void SetQRCodeMonitoringState(bool isMonitoringQRCodes)
        {
            // Example: with mode on and support off the result is false; when support later turns
            // on, the result flips to true and only then is the kit told to start.
            if (_isMonitoringQRCodes != isMonitoringQRCodes)
            {
                VerboseDebug.Log($"[QRCode] Tracking QR Codes changed to {isMonitoringQRCodes}", LogType.Log);
                _isMonitoringQRCodes = isMonitoringQRCodes;
                if (_mixedRealityUtilityKit != null)
                    _mixedRealityUtilityKit.SetQRCodeTrackingState(isMonitoringQRCodes);
            }
        }

        private void OnOffsetPositionChanged()
        {
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            Solrelia.OpenXR.NavigationBehaviour.Instance.OnTeleportPerformed += OnOffsetPositionChanged;
            // Setting the flag to true first makes the following false request count as a change,
            // so the kit is explicitly told to stop tracking at startup instead of the call being
            // skipped.
            _isMonitoringQRCodes = true;
            SetMixedRealityState(false);
        }

        private void OnDestroy()
        {
            // Clears the instance only if it still points here, so a newer manager that replaced
            // it in Awake is not wiped.
            if (Instance == this)
                Instance = null;

            Solrelia.OpenXR.NavigationBehaviour.Instance.OnTeleportPerformed -= OnOffsetPositionChanged;
        }
    }
}
