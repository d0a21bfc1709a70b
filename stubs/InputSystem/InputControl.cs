// Stand-in for the Input System's controls (UnityEngine.InputSystem.InputControl, InputControl<TValue> and
// UnityEngine.InputSystem.Controls: AxisControl, ButtonControl, IntegerControl, Vector2Control,
// Vector3Control, QuaternionControl) and UnityEngine.InputSystem.LowLevel.InputState.Change. A control
// belongs to a device and holds its current value; no hardware feeds it, so a value changes only when
// InputState.Change writes one (as Unity's own input tests do).
using System;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }

        /// <summary>Path of the control, e.g. "/XRControllerWithRumble/trackingState".</summary>
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        public abstract object ReadValueAsObject();
        internal abstract void WriteValueFromObject(object value);

        public override string ToString() => $"{GetType().Name}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        TValue m_Value;

        public TValue ReadValue() => m_Value;
        public override object ReadValueAsObject() => m_Value;
        internal override void WriteValueFromObject(object value)
        {
            if (!(value is TValue typed))
                throw new ArgumentException($"Control '{path}' holds values of type {typeof(TValue).Name}, not {value?.GetType().Name ?? "null"}");
            m_Value = typed;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        /// <summary>The value at which the button counts as pressed; below 0 the default press point (0.5) applies.</summary>
        public float pressPoint = -1f;
        public float pressPointOrDefault => pressPoint >= 0f ? pressPoint : 0.5f;
        public bool isPressed => ReadValue() >= pressPointOrDefault;
    }

    public class IntegerControl : InputControl<int> { }
    public class Vector2Control : InputControl<Vector2> { }
    public class Vector3Control : InputControl<Vector3> { }
    public class QuaternionControl : InputControl<Quaternion> { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        /// <summary>Writes a new current value into a control (of a device that InputSystem.AddDevice added).</summary>
        public static void Change<TValue>(InputControl control, TValue value)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            control.WriteValueFromObject(value);
        }
    }
}
