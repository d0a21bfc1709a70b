using System;
using Solrelia.MixedReality;
using Solrelia.OpenXR;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;

namespace XR.Tests.Solrelia
{
    /// <summary>
    /// A touch controller as an Input System layout gives it (what the OpenXR interaction profiles add to
    /// XRController): thumbstick, trigger, grip and the buttons the program binds.
    /// </summary>
    public class TestTouchController : XRControllerWithRumble
    {
        public Vector2Control thumbstick { get; }
        public ButtonControl thumbstickClicked { get; }
        public ButtonControl thumbstickTouched { get; }
        public AxisControl trigger { get; }
        public AxisControl grip { get; }
        public ButtonControl menu { get; }
        public ButtonControl secondaryButton { get; }

        public TestTouchController()
        {
            thumbstick = AddControl<Vector2Control>("thumbstick");
            thumbstickClicked = AddControl<ButtonControl>("thumbstickClicked");
            thumbstickTouched = AddControl<ButtonControl>("thumbstickTouched");
            trigger = AddControl<AxisControl>("trigger");
            grip = AddControl<AxisControl>("grip");
            menu = AddControl<ButtonControl>("menu");
            secondaryButton = AddControl<ButtonControl>("secondaryButton");
        }
    }

    /// <summary>
    /// The XR player rig of the program's scenes, built as the scene holds it: the XR origin with its head
    /// camera, one controller object per hand (DaltaRiaController reading its Input System actions, the
    /// controller handler and the gesture handler), the shared gesture manager, tooltips manager and mixed
    /// reality manager. Everything is made inactive, wired, and woken together by Wake().
    /// </summary>
    public sealed class XRRig : IDisposable
    {
        public sealed class Hand
        {
            public GameObject Object;
            public DaltaRiaController Controller;
            public SolreliaControllerHandler Handler;
            public GestureHandler Gesture;
            public TestTouchController Device;
            public InputAction Thumbstick, ThumbstickClick, ThumbstickTouch, Trigger, Grip, Menu, Rotate;

            /// <summary>Presses a button (or pulls an axis fully), as the device would drive the action.</summary>
            public void Press(InputAction action)
            {
                var control = ControlOf(action);
                UnityEngine.InputSystem.LowLevel.InputState.Change(control, 1f);
                action.SimulatePerformed(1f, control);
            }

            public void Release(InputAction action)
            {
                UnityEngine.InputSystem.LowLevel.InputState.Change(ControlOf(action), 0f);
                action.SimulateCanceled();
            }

            public void Stick(Vector2 value)
            {
                UnityEngine.InputSystem.LowLevel.InputState.Change(Device.thumbstick, value);
                if (value == Vector2.zero) Thumbstick.SimulateCanceled();
                else Thumbstick.SimulatePerformed(value, Device.thumbstick);
            }

            InputControl ControlOf(InputAction action)
                => action == Trigger ? Device.trigger : action == Grip ? (InputControl)Device.grip : action == Menu ? Device.menu
                 : action == Rotate ? Device.secondaryButton : action == ThumbstickClick ? Device.thumbstickClicked : Device.thumbstickTouched;
        }

        public readonly GameObject Root;
        public readonly GameObject OriginObject;
        public readonly XROrigin Origin;
        public readonly Camera Camera;
        public readonly Transform Head;
        public readonly GestureManager Gestures;
        public readonly ControllerTooltipsManager Tooltips;
        public readonly MixedRealityManager MixedReality;
        public readonly Hand Right;
        public readonly Hand Left;

        public XRRig()
        {
            // The application manager exists from the program's first scene on, before any player rig.
            _ = ApplicationManager.Instance;
            Root = new GameObject("XR Rig");
            Root.SetActive(false);

            OriginObject = new GameObject("XR Origin");
            OriginObject.transform.SetParent(Root.transform, false);
            Origin = OriginObject.AddComponent<XROrigin>();
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.SetParent(OriginObject.transform, false);
            cameraObject.transform.localPosition = new Vector3(0, 1.6f, 0);
            Camera = cameraObject.AddComponent<Camera>();
            Head = cameraObject.transform;
            Origin.Camera = Camera;

            var managers = new GameObject("Managers");
            managers.transform.SetParent(Root.transform, false);
            Gestures = managers.AddComponent<GestureManager>();
            Tooltips = managers.AddComponent<ControllerTooltipsManager>();
            MixedReality = managers.AddComponent<MixedRealityManager>();

            Right = MakeHand("Right Controller", ControllerPriority.Primary, ControllerHandedness.Right, new Vector3(0.2f, 1.2f, 0.3f));
            Left = MakeHand("Left Controller", ControllerPriority.Secondary, ControllerHandedness.Left, new Vector3(-0.2f, 1.2f, 0.3f));
            EngineTest_SetField(Gestures, "_primaryControllerGestureHandler", Right.Gesture);
            EngineTest_SetField(Gestures, "_secondaryControllerGestureHandler", Left.Gesture);
        }

        Hand MakeHand(string name, ControllerPriority priority, ControllerHandedness handedness, Vector3 position)
        {
            var hand = new Hand { Object = new GameObject(name) };
            hand.Object.transform.SetParent(OriginObject.transform, false);
            hand.Object.transform.localPosition = position;
            hand.Device = InputSystem.AddDevice<TestTouchController>(name);
            InputSystem.SetDeviceUsage(hand.Device, handedness == ControllerHandedness.Right ? "RightHand" : "LeftHand");

            hand.Handler = hand.Object.AddComponent<SolreliaControllerHandler>();
            EngineTest_SetField(hand.Handler, "_controllerPriority", priority);
            EngineTest_SetField(hand.Handler, "_controllerHandedness", handedness);
            hand.Gesture = hand.Object.AddComponent<GestureHandler>();
            EngineTest_SetField(hand.Handler, "_gestureHandler", hand.Gesture);
            EngineTest_SetField(hand.Gesture, "_attachedControllerHandler", hand.Handler);
            EngineTest_SetField(hand.Gesture, "_gestureManager", Gestures);
            var idle = new GameObject("Idle Location");
            idle.transform.SetParent(hand.Object.transform, false);
            EngineTest_SetField(hand.Gesture, "_controllerIdleTransformLocation", idle.transform);

            hand.Controller = hand.Object.AddComponent<DaltaRiaController>();
            EngineTest_SetField(hand.Controller, "_solreliaControllerHandler", hand.Handler);
            EngineTest_SetField(hand.Controller, "_gestureManager", Gestures);
            string usage = handedness == ControllerHandedness.Right ? "RightHand" : "LeftHand";
            hand.Thumbstick = Bind(hand.Controller, "_thumbstickAction", usage, "thumbstick");
            hand.ThumbstickClick = Bind(hand.Controller, "_thumbstickClickAction", usage, "thumbstickClicked");
            hand.ThumbstickTouch = Bind(hand.Controller, "_thumbstickTouchAction", usage, "thumbstickTouched");
            hand.Trigger = Bind(hand.Controller, "_triggerAction", usage, "trigger");
            hand.Grip = Bind(hand.Controller, "_gripAction", usage, "grip");
            hand.Menu = Bind(hand.Controller, "_menuAction", usage, "menu");
            hand.Rotate = Bind(hand.Controller, "_rotateAction", usage, "secondaryButton");
            return hand;
        }

        static InputAction Bind(DaltaRiaController controller, string field, string usage, string control)
        {
            var action = new InputAction(field.Trim('_'), InputActionType.Value, "<XRController>{" + usage + "}/" + control);
            EngineTest_SetField(controller, field, new InputActionProperty(action));
            return action;
        }

        /// <summary>Wakes the rig (and whatever the test parented under Root).</summary>
        public XRRig Wake()
        {
            Root.SetActive(true);
            return this;
        }

        public void Dispose()
        {
            foreach (var device in InputSystem.devices)
                if (device is TestTouchController) InputSystem.RemoveDevice(device);
        }

        internal static void EngineTest_SetField(object target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
