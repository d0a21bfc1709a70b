// Stand-in for the Input System's UnityEngine.InputSystem.InputAction (with InputAction.CallbackContext),
// InputActionPhase, InputActionType and InputBinding. An action keeps its enabled state, phase and value and
// raises started/performed/canceled. No device drives it: it changes only when it is told to through the
// stand-in's own entry below (SimulateStarted/SimulatePerformed/SimulateCanceled, for the start and the
// tests; they act only while the action is enabled, as Unity ignores input for disabled actions).
// Its controls are resolved from its binding paths against InputSystem.devices, so they are empty until
// a device is added.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public struct InputBinding
    {
        public InputBinding(string path, string action = null)
        {
            this.path = path;
            this.action = action;
        }

        public string path { get; set; }
        public string action { get; set; }
        public override string ToString() => path;
    }

    public sealed class InputAction
    {
        readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        InputActionPhase m_Phase = InputActionPhase.Disabled;
        object m_Value;
        int m_LastPerformedFrame = -1;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new InputBinding(binding, name));
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; }

        public bool enabled { get; private set; }
        public InputActionPhase phase => enabled ? m_Phase : InputActionPhase.Disabled;
        /// <summary>True in the frame in which the action was performed.</summary>
        public bool triggered => m_LastPerformedFrame >= 0 && m_LastPerformedFrame == Time.frameCount;
        /// <summary>The control that last drove the action; null while it is waiting.</summary>
        public InputControl activeControl { get; private set; }

        public ReadOnlyArray<InputBinding> bindings => m_Bindings.ToArray();

        /// <summary>The controls of the current devices that the binding paths match.</summary>
        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var found = new List<InputControl>();
                foreach (var binding in m_Bindings)
                    foreach (var device in InputSystem.devices)
                    {
                        var control = InputBindingPath.Match(binding.path, device);
                        if (control != null && !found.Contains(control)) found.Add(control);
                    }
                return found.ToArray();
            }
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            m_Phase = InputActionPhase.Waiting;
        }

        /// <summary>As in Unity, disabling an action that is in progress cancels it first.</summary>
        public void Disable()
        {
            if (!enabled) return;
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed) Cancel();
            enabled = false;
            m_Phase = InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (m_Value == null) return default;
            if (m_Value is TValue value) return value;
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from action '{name}' (its value is of type '{m_Value.GetType().Name}')");
        }

        // ---- the stand-in's entry (not Unity API): drives the action as a device would ----

        /// <summary>Starts the action with a value (e.g. a trigger beginning to move). Returns false if the action is disabled.</summary>
        public bool SimulateStarted(object value, InputControl control = null)
        {
            if (!enabled) return false;
            m_Value = value;
            activeControl = control;
            m_Phase = InputActionPhase.Started;
            Raise(started, InputActionPhase.Started);
            return true;
        }

        /// <summary>
        /// Performs the action with a value (a press, or a new value of a stick). From waiting, it is started
        /// first in the same call, as Unity does. Returns false if the action is disabled.
        /// </summary>
        public bool SimulatePerformed(object value, InputControl control = null)
        {
            if (!enabled) return false;
            if (m_Phase == InputActionPhase.Waiting && !SimulateStarted(value, control)) return false;
            m_Value = value;
            activeControl = control;
            m_Phase = InputActionPhase.Performed;
            m_LastPerformedFrame = Time.frameCount;
            Raise(performed, InputActionPhase.Performed);
            return true;
        }

        /// <summary>Cancels the action (a release): its value goes back to default and it waits again. Returns false if the action is disabled or idle.</summary>
        public bool SimulateCanceled()
        {
            if (!enabled || m_Phase == InputActionPhase.Waiting) return false;
            Cancel();
            return true;
        }

        void Cancel()
        {
            m_Value = null;
            activeControl = null;
            m_Phase = InputActionPhase.Canceled;
            Raise(canceled, InputActionPhase.Canceled);
            m_Phase = InputActionPhase.Waiting;
        }

        void Raise(Action<CallbackContext> handlers, InputActionPhase callbackPhase)
        {
            if (handlers == null) return;
            var context = new CallbackContext(this, callbackPhase, activeControl, m_Value);
            foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
            {
                try { handler(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public override string ToString() => name ?? "<Unnamed>";

        public readonly struct CallbackContext
        {
            readonly object m_Value;

            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control, object value)
            {
                this.action = action;
                this.phase = phase;
                this.control = control;
                m_Value = value;
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }
        }
    }

    /// <summary>Matches a binding path ("&lt;Layout&gt;{Usage}/control", "/DeviceName/control" or "*/control") against a device.</summary>
    static class InputBindingPath
    {
        internal static InputControl Match(string path, InputDevice device)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/', path.StartsWith("/") ? 1 : 0);
            if (slash < 0) return null;
            string devicePart = path.Substring(0, slash).TrimStart('/');
            string controlPart = path.Substring(slash + 1);

            string layout = null, usage = null;
            if (devicePart.StartsWith("<"))
            {
                int close = devicePart.IndexOf('>');
                if (close < 0) return null;
                layout = devicePart.Substring(1, close - 1);
                devicePart = devicePart.Substring(close + 1);
            }
            if (devicePart.StartsWith("{") && devicePart.EndsWith("}"))
            {
                usage = devicePart.Substring(1, devicePart.Length - 2);
                devicePart = "";
            }

            if (layout != null && !IsOfLayout(device, layout)) return null;
            if (usage != null && !device.usages.Contains(usage, StringComparer.OrdinalIgnoreCase)) return null;
            if (layout == null && devicePart != "*" && devicePart.Length > 0
                && !string.Equals(devicePart, device.name, StringComparison.OrdinalIgnoreCase)) return null;
            return device.TryGetChildControl(controlPart);
        }

        static bool IsOfLayout(InputDevice device, string layout)
        {
            for (var t = device.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
