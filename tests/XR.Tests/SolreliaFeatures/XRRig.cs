/*
 * Builds a test copy of the program's XR player rig: one virtual touch-controller device per hand,
 * the XR origin with a head camera, and the shared managers, all created under a single inactive
 * root. The constructor makes the managers and both hands and fills their private fields by
 * reflection through EngineTest_SetField. AddPointers, AddControllers and AddPlayer then add more
 * components to the same managers object and hands, and each returns the rig so calls can be
 * chained. Wake activates the root last, so every component wakes with its fields already set.
 * Hand's Press, Release and Stick drive input without hardware, and Dispose removes the test
 * devices from the Input System.
 */
using System;
using Solrelia.MixedReality;
using Solrelia.OpenXR;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// A touch controller as an Input System layout gives it (what the OpenXR interaction profiles add to
    /// XRController): thumbstick, trigger, grip and the buttons the program binds.
    /// </summary>
    public class TestTouchController : XRControllerWithRumble
    {
        /// <summary>
        /// AddControl in the constructor creates each control under the name that XRRig.Bind puts
        /// after the slash of a binding path, for example
        /// "&lt;XRController&gt;{RightHand}/trigger". A renamed control needs the matching Bind
        /// call renamed too.
        /// </summary>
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
        /// <summary>
        /// Holds one hand's object, its components, its virtual device and the actions bound to
        /// that device. Tests use it to drive input. Each input method first writes the device
        /// state and then simulates the action phase, so code that reads the control value and code
        /// that reacts to the action callback see the same input.
        /// </summary>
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
                // ControlOf picks the control that backs the action. Writing 1 to it before
                // simulating the performed phase keeps the control's value and the callback in
                // agreement, for buttons and for axes such as trigger and grip.
                var control = ControlOf(action);
                UnityEngine.InputSystem.LowLevel.InputState.Change(control, 1f);
                action.SimulatePerformed(1f, control);
            }

            public void Release(InputAction action)
            {
                // This is the reverse of Press: the control goes back to 0 and the action gets a
                // cancel, not a performed phase with 0.
                UnityEngine.InputSystem.LowLevel.InputState.Change(ControlOf(action), 0f);
                action.SimulateCanceled();
            }

            public void Stick(Vector2 value)
            {
                UnityEngine.InputSystem.LowLevel.InputState.Change(Device.thumbstick, value);
                // A zero vector counts as the stick at rest, so it cancels the action. Any other
                // value, for example (0, 0.5), performs the action with that value and the
                // thumbstick control as its source.
                if (value == Vector2.zero) Thumbstick.SimulateCanceled();
                else Thumbstick.SimulatePerformed(value, Device.thumbstick);
            }

            /// <summary>
            /// Matches the action by reference against this hand's own action fields. An action
            /// that isn't listed, Thumbstick included, falls through to thumbstickTouched, which is
            /// why the stick is driven through Stick instead.
            /// </summary>
            InputControl ControlOf(InputAction action)
                => action == Trigger ? Device.trigger : action == Grip ? (InputControl)Device.grip : action == Menu ? Device.menu
                 : action == Rotate ? Device.secondaryButton : action == ThumbstickClick ? Device.thumbstickClicked : Device.thumbstickTouched;
        }

        /// <summary>
        /// Parent of everything the rig creates. It stays inactive until Wake, so none of the
        /// components added below runs its wake-up while its fields are still unset.
        /// </summary>
        public readonly GameObject Root;
        public readonly GameObject OriginObject;
        public readonly XROrigin Origin;
        public readonly Camera Camera;
        public readonly Transform Head;
        /// <summary>
        /// Besides the gesture manager, its GameObject is the managers object that AddPointers,
        /// AddControllers and AddPlayer add their components to.
        /// </summary>
        public readonly GestureManager Gestures;
        public readonly ControllerTooltipsManager Tooltips;
        public readonly MixedRealityManager MixedReality;
        public readonly Hand Right;
        public readonly Hand Left;

        public XRRig()
        {
            // The application manager exists from the program's first scene on, before any player rig.
            _ = ApplicationManager.Instance;
            // The root is deactivated before any child exists. Each GameObject created below is
            // then inactive in the hierarchy from the moment it is parented.
            Root = new GameObject("XR Rig");
            Root.SetActive(false);

            // The managers come first in the scene, so they wake before the rig's hands.
            var managers = new GameObject("Managers");
            // Passing false to SetParent keeps the child's local values, so the positions set
            // afterwards are relative to the parent.
            managers.transform.SetParent(Root.transform, false);
            Gestures = managers.AddComponent<GestureManager>();
            Tooltips = managers.AddComponent<ControllerTooltipsManager>();
            var hints = new GameObject("Hint Tooltips");
            hints.transform.SetParent(managers.transform, false);
            // Sets the private field that the scene would normally assign. A misspelled or removed
            // field name throws MissingFieldException here, at construction.
            EngineTest_SetField(Tooltips, "_hintTooltipsContainer", hints);
            MixedReality = managers.AddComponent<MixedRealityManager>();

            OriginObject = new GameObject("XR Origin");
            OriginObject.transform.SetParent(Root.transform, false);
            Origin = OriginObject.AddComponent<XROrigin>();
            // The "MainCamera" tag lets code that looks up Camera.main find this camera. At local
            // height 1.6 it stands in for a standing player's head above the origin.
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.SetParent(OriginObject.transform, false);
            cameraObject.transform.localPosition = new Vector3(0, 1.6f, 0);
            Camera = cameraObject.AddComponent<Camera>();
            Head = cameraObject.transform;
            Origin.Camera = Camera;


            // The right hand is primary and the left secondary. Both sit at local height 1.2 and
            // 0.3 in front of the origin, offset 0.2 to either side.
            Right = MakeHand("Right Controller", ControllerPriority.Primary, ControllerHandedness.Right, new Vector3(0.2f, 1.2f, 0.3f));
            Left = MakeHand("Left Controller", ControllerPriority.Secondary, ControllerHandedness.Left, new Vector3(-0.2f, 1.2f, 0.3f));
            // The gesture manager gets its two gesture handlers by priority: right as primary,
            // left as secondary, matching the priorities given to MakeHand.
            EngineTest_SetField(Gestures, "_primaryControllerGestureHandler", Right.Gesture);
            EngineTest_SetField(Gestures, "_secondaryControllerGestureHandler", Left.Gesture);
        }

        Hand MakeHand(string name, ControllerPriority priority, ControllerHandedness handedness, Vector3 position)
        {
            var hand = new Hand { Object = new GameObject(name) };
            hand.Object.transform.SetParent(OriginObject.transform, false);
            hand.Object.transform.localPosition = position;
            // Registers a new device with the test layout under this device name. Each hand gets
            // its own device, so input on one hand never reaches the other's actions.
            hand.Device = InputSystem.AddDevice<TestTouchController>("OculusTouchControllerOpenXR");
            // The usage set here is what the "{RightHand}" or "{LeftHand}" part of Bind's binding
            // paths matches, so each action resolves to its own hand's device only.
            InputSystem.SetDeviceUsage(hand.Device, handedness == ControllerHandedness.Right ? "RightHand" : "LeftHand");

            // The controller handler and the gesture handler are given references to each other,
            // and the gesture handler also gets the shared gesture manager.
            hand.Handler = hand.Object.AddComponent<SolreliaControllerHandler>();
            EngineTest_SetField(hand.Handler, "_controllerPriority", priority);
            EngineTest_SetField(hand.Handler, "_controllerHandedness", handedness);
            hand.Gesture = hand.Object.AddComponent<GestureHandler>();
            EngineTest_SetField(hand.Handler, "_gestureHandler", hand.Gesture);
            EngineTest_SetField(hand.Gesture, "_attachedControllerHandler", hand.Handler);
            EngineTest_SetField(hand.Gesture, "_gestureManager", Gestures);
            // An empty child of the hand whose transform is passed to the gesture handler as its
            // idle location.
            var idle = new GameObject("Idle Location");
            idle.transform.SetParent(hand.Object.transform, false);
            EngineTest_SetField(hand.Gesture, "_controllerIdleTransformLocation", idle.transform);

            // The controller is added after the handler and gesture components so that its fields
            // can point at components that already exist.
            hand.Controller = hand.Object.AddComponent<DaltaRiaController>();
            EngineTest_SetField(hand.Controller, "_solreliaControllerHandler", hand.Handler);
            EngineTest_SetField(hand.Controller, "_gestureManager", Gestures);
            string usage = handedness == ControllerHandedness.Right ? "RightHand" : "LeftHand";
            // Each Bind call stores a new action in the controller's private field and returns
            // that same instance. Tests that press through Hand therefore drive the action the
            // controller holds.
            hand.Thumbstick = Bind(hand.Controller, "_thumbstickAction", usage, "thumbstick");
            hand.ThumbstickClick = Bind(hand.Controller, "_thumbstickClickAction", usage, "thumbstickClicked");
            hand.ThumbstickTouch = Bind(hand.Controller, "_thumbstickTouchAction", usage, "thumbstickTouched");
            hand.Trigger = Bind(hand.Controller, "_triggerAction", usage, "trigger");
            hand.Grip = Bind(hand.Controller, "_gripAction", usage, "grip");
            hand.Menu = Bind(hand.Controller, "_menuAction", usage, "menu");
            hand.Rotate = Bind(hand.Controller, "_rotateAction", usage, "secondaryButton");
            return hand;
        }

        /// <summary>
        /// The action is named after the field with its underscores trimmed, so "_triggerAction"
        /// becomes "triggerAction". Its path for the left trigger is
        /// "&lt;XRController&gt;{LeftHand}/trigger". The action is wrapped in an
        /// InputActionProperty, the type the controller's field holds, and is not enabled here.
        /// </summary>
        static InputAction Bind(DaltaRiaController controller, string field, string usage, string control)
        {
            var action = new InputAction(field.Trim('_'), InputActionType.Value, "<XRController>{" + usage + "}/" + control);
            EngineTest_SetField(controller, field, new InputActionProperty(action));
            return action;
        }

        /// <summary>
        /// These three stay null until AddPointers or AddControllers sets them.
        /// </summary>
        public GazeManager Gaze { get; private set; }
        public SolreliaControllerManager Controllers { get; private set; }
        public VRControllerDisplayManager ControllerDisplay { get; private set; }

        /// <summary>
        /// The pointer rays of both hands as the player scene holds them: the smoothed pointer, XRI's ray interactor
        /// read through DaltaRiaRayInteractor, the gaze ray handler, and the gaze, pointer-smoothing and event
        /// system managers. The right hand's ray is the pointer ray, the left hand's the menu ray.
        /// </summary>
        public XRRig AddPointers()
        {
            // Everything below goes onto the managers object the constructor made, next to the
            // gesture manager.
            var managers = Gestures.gameObject;
            Gaze = managers.AddComponent<GazeManager>();
            var switcher = managers.AddComponent<EventSystemSwitcher>();
            var smoothing = managers.AddComponent<SmoothPointerManager>();
            EngineTest_SetField(Gestures, "_gazeManager", Gaze);
            // The arrays are filled in the foreach order, so index 0 is always the right hand and
            // index 1 the left.
            var rays = new DaltaRiaRayInteractor[2];
            var pointers = new SmoothPointerHandler[2];
            var gazeRays = new GazeRayHandler[2];
            int i = 0;
            foreach (var hand in new[] { Right, Left })
            {
                var pointer = new GameObject("Pointer");
                pointer.transform.SetParent(hand.Object.transform, false);
                var curve = hand.Object.AddComponent<BezierCurvePath>();
                var smooth = hand.Object.AddComponent<SmoothPointerHandler>();
                EngineTest_SetField(smooth, "_pointerTransform", pointer.transform);
                EngineTest_SetField(smooth, "_pointerTargetTransform", hand.Object.transform);
                EngineTest_SetField(smooth, "_bezierCurvePath", curve);
                // The smoothed pointer follows the hand's own transform along its Bezier path and
                // is active from the start.
                EngineTest_SetField(smooth, "_pointerStartsActive", true);
                // The toolkit's ray interactor is added first, because the DaltaRiaRayInteractor
                // added next is given it as its _xrRayInteractor.
                var xrRay = hand.Object.AddComponent<UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor>();
                var ray = hand.Object.AddComponent<DaltaRiaRayInteractor>();
                EngineTest_SetField(ray, "_eventSystemSwitcher", switcher);
                EngineTest_SetField(ray, "_smoothPointerHandler", smooth);
                EngineTest_SetField(ray, "_xrRayInteractor", xrRay);
                // Physics.AllLayers is cast to LayerMask to match the field's type, and the rays
                // test against every layer.
                EngineTest_SetField(ray, "_raycastLayerMask", (LayerMask)Physics.AllLayers);
                var gazeRay = hand.Object.AddComponent<GazeRayHandler>();
                EngineTest_SetField(gazeRay, "_gazeManager", Gaze);
                EngineTest_SetField(gazeRay, "_rayInteractor", ray);
                EngineTest_SetField(hand.Handler, "_smoothPointerHandler", smooth);
                EngineTest_SetField(hand.Handler, "_gazeRayHandler", gazeRay);
                rays[i] = ray; pointers[i] = smooth; gazeRays[i] = gazeRay; i++;
            }
            EngineTest_SetField(Gaze, "_daltaRiaRayInteractors", rays);
            // By the right-then-left order, the right hand's gaze ray becomes the pointer ray and
            // the left hand's the menu ray.
            EngineTest_SetField(Gaze, "_pointerRay", gazeRays[0]);
            EngineTest_SetField(Gaze, "_menuRay", gazeRays[1]);
            EngineTest_SetField(smoothing, "_smoothPointerHandlers", pointers);
            // The list holds four settings. The first turns smoothing off. The next three raise
            // both values step by step: position 0.002, 0.005, 0.01 and rotation 0.5, 1.5, 3.
            EngineTest_SetField(smoothing, "_pointerSmoothingSettingList", new System.Collections.Generic.List<PointerSmoothingSettings>
            {
                new PointerSmoothingSettings { UseSmoothing = false },
                new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.002f, RotationSmoothing = 0.5f },
                new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.005f, RotationSmoothing = 1.5f },
                new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.01f, RotationSmoothing = 3f },
            });
            return this;
        }

        /// <summary>
        /// The controller manager of the player scene with each hand's tracking, display, haptics and hand-model
        /// handlers, the controller display manager with the given controller definitions, and the device manager.
        /// The tracking and display handlers find their device through a reference to the hand's tracking-state action.
        /// </summary>
        public XRRig AddControllers(params ControllerTypeDefinition[] definitions)
        {
            var managers = Gestures.gameObject;
            // A DeviceManager is added onto the managers object; no fields are set on it.
            managers.AddComponent<XR.General.DeviceManager>();
            Controllers = managers.AddComponent<SolreliaControllerManager>();
            ControllerDisplay = managers.AddComponent<VRControllerDisplayManager>();
            EngineTest_SetField(Controllers, "_rightController", Right.Handler);
            EngineTest_SetField(Controllers, "_leftController", Left.Handler);
            EngineTest_SetField(Controllers, "_gestureManager", Gestures);
            EngineTest_SetField(ControllerDisplay, "_controllerManager", Controllers);
            EngineTest_SetField(ControllerDisplay, "_controllerTypeDefinitions", definitions);
            // The first definition is the fallback. Calling AddControllers() with no arguments
            // leaves the definitions empty and the fallback null.
            EngineTest_SetField(ControllerDisplay, "_fallbackControllerTypeDefinition", definitions.Length > 0 ? definitions[0] : null);
            foreach (var hand in new[] { Right, Left })
            {
                string usage = hand == Right ? "RightHand" : "LeftHand";
                // One reference wraps an action bound to the hand's trackingState control. The
                // tracking handler and the display handler share it. It is enabled at once, while
                // the hand's other actions are not.
                var trackingState = InputActionReference.Create(new InputAction(usage + " tracking", InputActionType.Value, "<XRController>{" + usage + "}/trackingState"));
                trackingState.action.Enable();
                // Visuals hierarchy: a parent that the tracking handler shows and hides, with
                // separate holders for the controller model and the hand model.
                var visuals = new GameObject("Controller Visuals");
                visuals.transform.SetParent(hand.Object.transform, false);
                var modelHolder = new GameObject("Controller Model Holder");
                modelHolder.transform.SetParent(visuals.transform, false);
                var handHolder = new GameObject("Hand Model Holder");
                handHolder.transform.SetParent(visuals.transform, false);
                var handModel = handHolder.AddComponent<HandModelBehaviour>();
                // The hand model gets a bare Animator with no controller assigned.
                EngineTest_SetField(handModel, "_handAnimator", handHolder.AddComponent<Animator>());

                var tracking = hand.Object.AddComponent<ControllerTrackingHandler>();
                EngineTest_SetField(tracking, "_actionReference", trackingState);
                EngineTest_SetField(tracking, "_controller", visuals);
                var display = hand.Object.AddComponent<ControllerDisplayHandler>();
                EngineTest_SetField(display, "_controllerInputAction", trackingState);
                var haptics = hand.Object.AddComponent<ControllerHapticsHandler>();
                // The haptic action is PassThrough and bound to "*", so it matches every control
                // of the hand's device, not one button.
                EngineTest_SetField(haptics, "_hapticAction", new InputActionProperty(new InputAction(usage + " haptic", InputActionType.PassThrough, "<XRController>{" + usage + "}/*")));
                var handDisplay = hand.Object.AddComponent<HandDisplayHandler>();
                EngineTest_SetField(handDisplay, "_controllerModelHolder", modelHolder);
                EngineTest_SetField(handDisplay, "_handModelHolder", handHolder);
                EngineTest_SetField(handDisplay, "_handModelBehaviour", handModel);
                // The four handlers made above are linked to the hand's controller handler.
                EngineTest_SetField(hand.Handler, "_controllerTrackingHandler", tracking);
                EngineTest_SetField(hand.Handler, "_controllerDisplayHandler", display);
                EngineTest_SetField(hand.Handler, "_controllerHapticsHandler", haptics);
                EngineTest_SetField(hand.Handler, "_handDisplayHandler", handDisplay);
            }
            return this;
        }

        /// <summary>
        /// The player's runtime managers: IRManager naming the XR origin as the player (for a Quest headset, the SDK
        /// for which IRManager sets a player), and IRPlayerManager, which reads the head from the gaze manager's
        /// camera. Needs AddPointers for the gaze manager.
        /// </summary>
        public XRRig AddPlayer()
        {
            var managers = Gestures.gameObject;
            var ir = managers.AddComponent<IRManager>();
            // Sets the SDK field and hands over the XR origin's transform as the player that
            // IRManager is to use.
            EngineTest_SetField(ir, "_currentVRSDK", VRSDK.OculusQuest);
            EngineTest_SetField(ir, "_xrOrigin", OriginObject.transform);
            // IRPlayerManager is added with no fields set. The summary above gives its dependency
            // on the gaze manager that AddPointers makes.
            managers.AddComponent<IRPlayerManager>();
            return this;
        }

        /// <summary>Wakes the rig (and whatever the test parented under Root).</summary>
        public XRRig Wake()
        {
            // Activating the root wakes every inactive child in one step, including anything a
            // test has parented under Root. Objects outside Root are not affected.
            Root.SetActive(true);
            return this;
        }

        public void Dispose()
        {
            // Only devices of the test layout are removed. The rig's GameObjects are left for the
            // test to destroy.
            foreach (var device in InputSystem.devices)
                if (device is TestTouchController) InputSystem.RemoveDevice(device);
        }

        /// <summary>
        /// Walks up from the runtime type through each base type with DeclaredOnly, so a private
        /// field declared on a base class is still found. The first type that declares the name
        /// wins. If no type in the chain declares it, MissingFieldException is thrown naming the
        /// runtime type.
        /// </summary>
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
