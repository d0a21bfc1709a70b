// Stand-in for the engine's own XR module (UnityEngine.XR: InputDevices, InputDevice, XRNode,
// InputTrackingState, XRSettings): no headset or controller is connected, so every device looked up is
// invalid (no name) and XR rendering is off; the settings the project sets are kept.
using System;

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

    [Flags]
    public enum InputTrackingState : uint
    {
        None = 0,
        Position = 1,
        Rotation = 2,
        Velocity = 4,
        AngularVelocity = 8,
        Acceleration = 16,
        AngularAcceleration = 32,
        All = 63
    }

    /// <summary>An XR input device; the default one is invalid, as every device is here.</summary>
    public struct InputDevice
    {
        public string name => null;
    }

    public static class InputDevices
    {
        /// <summary>The device at a node: none is connected, so an invalid device.</summary>
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
    }

    public static class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
