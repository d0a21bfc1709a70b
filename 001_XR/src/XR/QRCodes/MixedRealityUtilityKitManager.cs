using System;
using UnityEngine;

namespace XR.QRCodes
{
    /// <summary>
    /// The headset's QR code tracking (its scene understanding). It keeps whether QR monitoring
    /// is wanted and tells whether codes are actually being tracked. Tracking needs a headset that
    /// offers QR code detection; none is connected here, so tracking is reported as not supported
    /// and no code is ever seen.
    /// </summary>
    public class MixedRealityUtilityKitManager : MonoBehaviour
    {
        private bool _isTrackingRequested;

        /// <summary>
        /// Raised with IsTracking whenever monitoring is switched on or off.
        /// </summary>
        public event Action<bool> TrackingStateChanged;

        /// <summary>
        /// True when the connected headset offers QR code detection.
        /// </summary>
        public bool IsQRCodeTrackingSupported => false;

        /// <summary>
        /// True while monitoring is wanted.
        /// </summary>
        public bool IsTrackingRequested => _isTrackingRequested;

        /// <summary>
        /// True while codes are being tracked: monitoring is wanted and the headset supports it.
        /// </summary>
        public bool IsTracking => _isTrackingRequested && IsQRCodeTrackingSupported;

        /// <summary>
        /// The number of codes the headset currently sees.
        /// </summary>
        public int TrackedQRCodeCount => 0;

        public void SetQRCodeTrackingState(bool isTracking)
        {
            if (_isTrackingRequested == isTracking)
            {
                return;
            }

            _isTrackingRequested = isTracking;
            TrackingStateChanged?.Invoke(IsTracking);
        }

        private void OnDisable()
        {
            SetQRCodeTrackingState(false);
        }
    }
}
