/*
 * Pointed-tip sealer gun tool with no behaviour of its own beyond choosing, on first
 * initialisation, the local position and Euler-angle offsets for the current device platform, used
 * when it is equipped without grip-locator placement.
 */
using UnityEngine;
using XR.ProductionLayout;
using XR.General;

namespace XR.ProductionLayout
{
    public class PointedTipSealerGun : LayoutTool
    {
        private readonly Vector3 OCULUS_OFFSET = new Vector3(0.014f, -0.091f, -0.04f);
        private readonly Vector3 VIVE_OFFSET = new Vector3(0f, -0.091f, -0.04f);
        private readonly Vector3 INDEX_OFFSET = new Vector3(0.014f, -0.091f, -0.04f);
        private readonly Vector3 WINDOWSMR_OFFSET = new Vector3(0.014f, -0.091f, -0.04f);
        /// <summary>
        /// Euler angles in degrees, applied as localEulerAngles and shared by all listed platforms.
        /// </summary>
        private readonly Vector3 ROTATION_OFFSET = new Vector3(247f, 177f, 6.8f);

        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                // HoloLens, HoloLens 2, Magic Leap and unlisted platforms leave both offsets at
                // zero; Vive and HTC Focus 3 use the offset without an x shift.
                switch (BaseDeviceManager.Instance.CurrentDevicePlatform)
                {
                    case XRServer.DevicePlatform.HoloLens:
                        break;
                    case XRServer.DevicePlatform.HoloLens2:
                        break;
                    case XRServer.DevicePlatform.MagicLeap:
                        break;
                    case XRServer.DevicePlatform.Oculus:
                        SetValues(OCULUS_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.Vive:
                        SetValues(VIVE_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.Index:
                        SetValues(INDEX_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.WindowsMR:
                        SetValues(WINDOWSMR_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.HTCFocus3:
                        SetValues(VIVE_OFFSET, ROTATION_OFFSET);
                        break;
                }
            }
        }
    }
}
