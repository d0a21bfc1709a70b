/*
 * Sealer gun tool that only sets, once, its fallback equip offsets by device platform; the layout
 * tool base does the width, colour and equip handling.
 */
using UnityEngine;
using XR.ProductionLayout;
using XR.General;

namespace XR.ProductionLayout
{
    public class SealerGun : LayoutTool
    {
        /// <summary>
        /// Controller offsets differ only in x: Vive (also used for HTC Focus 3) has none, the
        /// others 0.007.
        /// </summary>
        private readonly Vector3 OCULUS_OFFSET = new Vector3(0.007f, -0.054f, -0.097f);
        private readonly Vector3 VIVE_OFFSET = new Vector3(0f, -0.054f, -0.097f);
        private readonly Vector3 INDEX_OFFSET = new Vector3(0.007f, -0.054f, -0.097f);
        private readonly Vector3 WINDOWSMR_OFFSET = new Vector3(0.007f, -0.054f, -0.097f);
        /// <summary>
        /// Degrees, applied as localEulerAngles in the fallback equip path; the same for every
        /// listed platform.
        /// </summary>
        private readonly Vector3 ROTATION_OFFSET = new Vector3(270f, 180f, 0f);

        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                // No offset is set for HoloLens, HoloLens 2, Magic Leap or unlisted platforms, so
                // they stay at zero.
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
