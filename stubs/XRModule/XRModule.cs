// Stand-in for Unity's engine XR module (UnityEngine.XR: XRNode, InputTrackingState, InputDevice,
// InputDevices, XRSettings). No headset is connected and no XR display runs: a device asked for at a
// node is not valid and has no name, and XRSettings keeps the values written to it.
namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftEye = 0,
        RightEye = 1,
        CenterEye = 2,
        Head = 3,
        LeftHand = 4,
        RightHand = 5,
        GameController = 6,
        TrackingReference = 7,
        HardwareTracker = 8
    }

    [System.Flags]
    public enum InputTrackingState : uint
    {
        None = 0,
        Position = 1 << 0,
        Rotation = 1 << 1,
        Velocity = 1 << 2,
        AngularVelocity = 1 << 3,
        Acceleration = 1 << 4,
        AngularAcceleration = 1 << 5,
        All = (1 << 6) - 1
    }

    /// <summary>A device known to the XR input subsystem. The default value is no device: not valid, no name.</summary>
    public struct InputDevice : System.IEquatable<InputDevice>
    {
        readonly ulong m_DeviceId;
        readonly string m_Name;

        internal InputDevice(ulong deviceId, string name)
        {
            m_DeviceId = deviceId;
            m_Name = name;
        }

        public bool isValid => m_DeviceId != 0;
        public string name => m_Name;

        public bool Equals(InputDevice other) => m_DeviceId == other.m_DeviceId;
        public override bool Equals(object obj) => obj is InputDevice other && Equals(other);
        public override int GetHashCode() => m_DeviceId.GetHashCode();
        public static bool operator ==(InputDevice a, InputDevice b) => a.Equals(b);
        public static bool operator !=(InputDevice a, InputDevice b) => !a.Equals(b);
    }

    public static class InputDevices
    {
        /// <summary>
        /// The device tracked at the node. The XR input subsystem reports devices only while an XR loader runs;
        /// none runs here (XRGeneralSettings' manager has no active loader), so every node gives the invalid device.
        /// </summary>
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
    }

    public static class XRSettings
    {
        static float s_EyeTextureResolutionScale = 1f;

        /// <summary>Kept as written (Unity clamps it to 0..10); it takes effect when an XR display runs.</summary>
        public static float eyeTextureResolutionScale
        {
            get => s_EyeTextureResolutionScale;
            set => s_EyeTextureResolutionScale = Mathf.Clamp(value, 0f, 10f);
        }
    }
}
