/*
 * Sets up the spray-gun tool with a position offset chosen by device platform and one rotation
 * offset shared by every platform. This is applied only on the first Initialise call.
 */
namespace XR.ProductionLayout
{
    /// <summary>
    /// A specialized selectable tool.
    /// </summary>
    public class SprayGun : LayoutTool
    {
        /// <summary>
        /// Holds the same values as INDEX_OFFSET and WINDOWSMR_OFFSET; only VIVE_OFFSET differs,
        /// with a zero x component.
        /// </summary>
        readonly UnityEngine.Vector3 OCULUS_OFFSET = new UnityEngine.Vector3(0.015f, -0.044f, -0.045f);
        readonly UnityEngine.Vector3 VIVE_OFFSET = new UnityEngine.Vector3(0f, -0.044f, -0.045f);
        readonly UnityEngine.Vector3 INDEX_OFFSET = new UnityEngine.Vector3(0.015f, -0.044f, -0.045f);
        readonly UnityEngine.Vector3 WINDOWSMR_OFFSET = new UnityEngine.Vector3(0.015f, -0.044f, -0.045f);
        readonly UnityEngine.Vector3 ROTATION_OFFSET = new UnityEngine.Vector3(235.51f, 181.5f, -0.851f);

        public override void Initialise()
        {
            // Once _hasInitialised is true, later calls skip both the base setup and the offsets.
            if (!_hasInitialised)
            {
                base.Initialise();
                // A platform without a case here gets no SetValues call, so the tool keeps
                // whatever offsets it already had.
                switch (XR.General.BaseDeviceManager.Instance.CurrentDevicePlatform)
                {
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
                    // This case has no constant of its own and reuses VIVE_OFFSET.
                    case XRServer.DevicePlatform.HTCFocus3:
                        SetValues(VIVE_OFFSET, ROTATION_OFFSET);
                        break;
                }
            }
        }
    }
}
