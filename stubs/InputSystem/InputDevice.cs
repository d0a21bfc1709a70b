// Stand-in for the Input System's devices: UnityEngine.InputSystem.InputDevice, TrackedDevice, InputSystem
// (devices, AddDevice, RemoveDevice, SetDeviceUsage, onDeviceChange), InputDeviceChange, and
// UnityEngine.InputSystem.XR (XRController, XRControllerWithRumble). No hardware is connected:
// InputSystem.devices is empty until a caller adds a device with AddDevice, as Unity's own input tests do.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled,
        UsageChanged,
        ConfigurationChanged
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal readonly List<string> m_Usages = new List<string>();

        public InputDevice()
        {
            device = this;
            name = GetType().Name;
        }

        public int deviceId { get; internal set; }
        /// <summary>True while the device is in InputSystem.devices.</summary>
        public bool added { get; internal set; }
        public ReadOnlyArray<string> usages => m_Usages.ToArray();

        public override object ReadValueAsObject() => null;
        internal override void WriteValueFromObject(object value) => throw new InvalidOperationException("A device has no value of its own; write to one of its controls");

        /// <summary>Creates a child control of this device (what the device's layout does in Unity).</summary>
        protected TControl AddControl<TControl>(string controlName) where TControl : InputControl, new()
        {
            var control = new TControl { name = controlName, device = this, parent = this };
            m_Children.Add(control);
            return control;
        }

        /// <summary>The child control with the given name (case-insensitive, as Unity's paths are), or null.</summary>
        public InputControl TryGetChildControl(string controlName)
        {
            foreach (var c in m_Children)
                if (string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }

    public class TrackedDevice : InputDevice
    {
        public TrackedDevice()
        {
            trackingState = AddControl<IntegerControl>("trackingState");
            isTracked = AddControl<ButtonControl>("isTracked");
            devicePosition = AddControl<Vector3Control>("devicePosition");
            deviceRotation = AddControl<QuaternionControl>("deviceRotation");
        }

        /// <summary>Holds UnityEngine.XR.InputTrackingState flags as an integer.</summary>
        public IntegerControl trackingState { get; }
        public ButtonControl isTracked { get; }
        public Vector3Control devicePosition { get; }
        public QuaternionControl deviceRotation { get; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static int s_NextDeviceId = 1;

        /// <summary>The connected devices; none until AddDevice is called.</summary>
        public static ReadOnlyArray<InputDevice> devices => s_Devices.ToArray();

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            if (!string.IsNullOrEmpty(name)) device.name = name;
            device.deviceId = s_NextDeviceId++;
            device.added = true;
            s_Devices.Add(device);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !s_Devices.Remove(device)) return;
            device.added = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>Gives the device one usage (e.g. "LeftHand"), as bindings like "&lt;XRController&gt;{LeftHand}/..." match.</summary>
        public static void SetDeviceUsage(InputDevice device, string usage)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            device.m_Usages.Clear();
            if (!string.IsNullOrEmpty(usage)) device.m_Usages.Add(usage);
            onDeviceChange?.Invoke(device, InputDeviceChange.UsageChanged);
        }
    }
}

namespace UnityEngine.InputSystem.XR
{

    public class XRController : TrackedDevice { }

    public class XRControllerWithRumble : XRController
    {
        /// <summary>The last impulse sent (amplitude 0..1, duration in seconds); the device plays it when real hardware backs it.</summary>
        public float lastImpulseAmplitude { get; private set; }
        public float lastImpulseDuration { get; private set; }

        public void SendImpulse(float amplitude, float duration)
        {
            lastImpulseAmplitude = Mathf.Clamp01(amplitude);
            lastImpulseDuration = Mathf.Max(0f, duration);
        }
    }
}
