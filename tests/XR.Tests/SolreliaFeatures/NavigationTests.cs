using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Move around in VR with the right controller (walk, fly, teleport, snap-turn).</summary>
    public class NavigationTests : EngineTest
    {
        readonly XRRig _rig;

        public NavigationTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>The navigation objects of the player scene: navigation, teleportation with its rays and markers, the fade.</summary>
        NavigationBehaviour AddNavigation(out TeleportationManager teleport)
        {
            var go = new GameObject("Navigation");
            go.transform.SetParent(_rig.Root.transform, false);
            var provider = go.AddComponent<TeleportationProvider>();

            var fade = go.AddComponent<CameraFadeManager>();
            var plane = new GameObject("Fade Plane").AddComponent<MeshRenderer>();
            plane.transform.SetParent(_rig.Head, false);
            SetField(fade, "_fadePlaneRenderer", plane);
            SetField(fade, "_fadePlaneMatOriginal", new Material(Shader.Find("Unlit/Color")) { color = Color.clear });

            // The right controller's teleport ray: an XRI ray interactor read through DaltaRiaRayInteractor.
            var right = _rig.Right.Object;
            right.transform.localRotation = Quaternion.Euler(30, 0, 0);
            var xrRay = right.AddComponent<XRRayInteractor>();
            var switcher = go.AddComponent<EventSystemSwitcher>();
            var ray = right.AddComponent<DaltaRiaRayInteractor>();
            SetField(ray, "_eventSystemSwitcher", switcher);
            SetField(ray, "_xrRayInteractor", xrRay);
            SetField(ray, "_raycastLayerMask", (LayerMask)Physics.AllLayers);

            teleport = go.AddComponent<TeleportationManager>();
            var nav = go.AddComponent<NavigationBehaviour>();
            SetField(teleport, "_hmdTransform", _rig.Head);
            SetField(teleport, "_playerRootTransform", _rig.OriginObject.transform);
            SetField(teleport, "_navigationBehaviour", nav);
            SetField(teleport, "_cameraFadeManager", fade);
            SetField(teleport, "_teleportProvider", provider);
            SetField(teleport, "_daltaRiaRayInteractor", ray);
            SetField(teleport, "_xrRayInteractor", xrRay);
            SetField(teleport, "_pointerRay", Child(go, "Pointer Ray"));
            SetField(teleport, "_teleportRay", Child(go, "Teleport Ray"));
            SetField(teleport, "_teleportMarker", Child(go, "Teleport Marker"));
            SetField(teleport, "_teleportDirectionPointer", Child(go, "Direction Pointer", active: false));
            SetField(teleport, "_headEndPositionIndicator", Child(go, "Head Indicator").transform);
            SetField(teleport, "_headEndPositionLineRenderer", Child(go, "Head Line").AddComponent<LineRenderer>());
            SetField(teleport, "_teleportLineRenderer", Child(go, "Teleport Line").AddComponent<LineRenderer>());

            SetField(nav, "_xrOrigin", _rig.OriginObject.transform);
            SetField(nav, "_hmdTransform", _rig.Head);
            SetField(nav, "_gestureManager", _rig.Gestures);
            SetField(nav, "_teleportationManager", teleport);
            SetField(nav, "_mixedRealityManager", _rig.MixedReality);
            return nav;
        }

        static GameObject Child(GameObject parent, string name, bool active = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.SetActive(active);
            return go;
        }

        [Fact]
        public void TheRightThumbstickWalksLevelTheMenuButtonCyclesToTeleportAndReleasingTheStickTeleportsOntoTheFloor()
        {
            var nav = AddNavigation(out _);
            var floor = new GameObject("Floor");
            floor.AddComponent<BoxCollider>().size = new Vector3(100, 0.1f, 100);
            floor.transform.position = new Vector3(0, -0.05f, 0);
            floor.AddComponent<TeleportationArea>();
            _rig.Wake();
            // The player scene starts navigation, and the scenery gives it the room's bounds.
            nav.StartNavigation();
            nav.SetNavigationBounds(new Bounds(Vector3.zero, new Vector3(40, 20, 40)));
            FrameLoop.Step();

            // Walk: looking down at 45 degrees, a full forward push moves the rig forward and keeps it on the floor.
            _rig.Head.localRotation = Quaternion.Euler(45, 0, 0);
            var right = _rig.Right;
            right.Stick(new Vector2(0, 1));
            FrameLoop.Run(30);
            right.Stick(Vector2.zero);
            FrameLoop.Run(5);
            var walked = _rig.OriginObject.transform.position;
            Assert.True(walked.z > 0.5f, "walked " + walked);
            Assert.Equal(0f, walked.y, 3);
            Assert.True(nav.IsNavigationActive);

            // Menu twice: Walk -> Fly -> Teleport.
            for (int i = 0; i < 2; i++)
            {
                right.Press(right.Menu);
                FrameLoop.Step();
                right.Release(right.Menu);
                FrameLoop.Step();
            }
            Assert.True(nav.IsTeleportActive);

            // Touch the stick to aim, click and release it to teleport where the ray meets the floor.
            _rig.Head.localRotation = Quaternion.identity;
            bool teleported = false;
            nav.OnTeleportPerformed += () => teleported = true;
            right.Press(right.ThumbstickTouch);
            FrameLoop.Run(3);
            Assert.True(nav.IsPerformingTeleportSelection);
            var target = right.Object.transform.position;
            right.Press(right.ThumbstickClick);
            FrameLoop.Step();
            right.Release(right.ThumbstickClick);
            Assert.True(RunUntil(() => teleported, 5));

            // The camera stands on the floor point the ray hit, ahead of where the rig was.
            var head = _rig.Head.position;
            Assert.True(head.z > walked.z + 1f, "head " + head + " walked " + walked);
            Assert.Equal(1.6f, head.y, 2);
        }
    
        /// <summary>Pushes the right stick fully in a direction for a number of frames, then lets it go.</summary>
        void Push(Vector2 stick, int frames)
        {
            _rig.Right.Stick(stick);
            FrameLoop.Run(frames);
            _rig.Right.Stick(Vector2.zero);
            FrameLoop.Run(5);
        }

        [Fact]
        public void WalkingStopsAtTheRoomBoundsAndFlyingLetsTheHeadButNotTheRigReachTheFloor()
        {
            var nav = AddNavigation(out _);
            _rig.Wake();
            nav.StartNavigation();
            // A four-metre room, floor at zero.
            nav.SetNavigationBounds(new Bounds(new Vector3(0, 2, 0), new Vector3(4, 4, 4)));
            FrameLoop.Step();

            // A long walk forward ends at the bounds' edge, two metres out.
            Push(new Vector2(0, 1), 300);
            Assert.Equal(2f, _rig.OriginObject.transform.position.z, 3);

            // A stick resting inside the dead zone moves nothing.
            var before = _rig.OriginObject.transform.position;
            Push(new Vector2(0.05f, 0.05f), 60);
            Assert.Equal(before, _rig.OriginObject.transform.position);

            // Fly (one menu press), looking straight down: the rig sinks until the head, 1.6 m above it, is at the floor.
            _rig.Right.Press(_rig.Right.Menu);
            FrameLoop.Step();
            _rig.Right.Release(_rig.Right.Menu);
            _rig.Head.localRotation = Quaternion.Euler(90, 0, 0);
            Push(new Vector2(0, 1), 300);
            Assert.Equal(-1.6f, _rig.OriginObject.transform.position.y, 3);
            Assert.Equal(0f, _rig.Head.position.y, 3);
        }

        [Fact]
        public void TheRightButtonSnapTurnsNinetyDegreesAboutTheHeadAndTeleportsAreRefusedWhileNotAllowed()
        {
            var nav = AddNavigation(out var teleport);
            _rig.AddPlayer();
            _rig.Wake();
            nav.StartNavigation();
            FrameLoop.Step();
            _rig.Head.localPosition = new Vector3(0.3f, 1.6f, 0.2f);
            var head = _rig.Head.position;

            // Two quick presses: the second comes while the first turn is still fading, and is ignored.
            _rig.Right.Press(_rig.Right.Rotate);
            FrameLoop.Step();
            _rig.Right.Release(_rig.Right.Rotate);
            _rig.Right.Press(_rig.Right.Rotate);
            FrameLoop.Step();
            _rig.Right.Release(_rig.Right.Rotate);
            FrameLoop.Run(30);
            Assert.Equal(90f, _rig.OriginObject.transform.eulerAngles.y, 2);
            Assert.True((_rig.Head.position - head).magnitude < 1e-4f, "head moved to " + _rig.Head.position);

            // While teleporting is not allowed (as during a path recording), a teleport request does nothing.
            bool allowedChanged = false;
            nav.TeleportIsAllowedStateChanged += allowed => allowedChanged = !allowed;
            nav.TeleportIsAllowed = false;
            Assert.True(allowedChanged);
            var origin = _rig.OriginObject.transform.position;
            nav.TeleportToPoint(PlayerPositioningType.FeetPosition, new Vector3(5, 0, 5));
            FrameLoop.Run(30);
            Assert.Equal(origin, _rig.OriginObject.transform.position);

            // Allowed again, the same request moves the feet there.
            nav.TeleportIsAllowed = true;
            nav.TeleportToPoint(PlayerPositioningType.FeetPosition, new Vector3(5, 0, 5));
            FrameLoop.Run(30);
            Assert.True((new Vector3(_rig.Head.position.x, 0, _rig.Head.position.z) - new Vector3(5, 0, 5)).magnitude < 1e-3f, "head over " + _rig.Head.position);
        }

        [Fact]
        public void LeavingTeleportWithTheMenuButtonWhileAimingGivesTheTriggerBackToThePointer()
        {
            _rig.AddPointers();
            var nav = AddNavigation(out _);
            _rig.Wake();
            nav.StartNavigation();
            FrameLoop.Step();
            int pointerPresses = 0;
            _rig.Right.Gesture.TriggerPressed += () => pointerPresses++;
            var right = _rig.Right;

            // Menu twice: Walk -> Fly -> Teleport; touching the stick starts an aim.
            for (int i = 0; i < 2; i++)
            {
                right.Press(right.Menu);
                FrameLoop.Step();
                right.Release(right.Menu);
                FrameLoop.Step();
            }
            right.Press(right.ThumbstickTouch);
            FrameLoop.Step();
            Assert.True(nav.IsPerformingTeleportSelection);

            // While aiming, the trigger does not reach the pointer.
            right.Press(right.Trigger);
            FrameLoop.Step();
            right.Release(right.Trigger);
            FrameLoop.Step();
            Assert.Equal(0, pointerPresses);

            // The menu button, pressed while still touching the stick, moves on to Walk.
            right.Press(right.Menu);
            FrameLoop.Step();
            right.Release(right.Menu);
            right.Release(right.ThumbstickTouch);
            FrameLoop.Step();
            Assert.False(nav.IsTeleportActive);
            Assert.False(nav.IsPerformingTeleportSelection);

            // The trigger reaches the pointer's handler again.
            right.Press(right.Trigger);
            FrameLoop.Step();
            right.Release(right.Trigger);
            FrameLoop.Step();
            Assert.Equal(1, pointerPresses);
        }

        [Fact]
        public void AGestureStartedWhileTheStickWalksEndsTheWalkForGoodOnceTheStickIsLetGo()
        {
            var nav = AddNavigation(out _);
            _rig.Wake();
            nav.StartNavigation();
            FrameLoop.Step();

            _rig.Right.Stick(new Vector2(0, 1));
            FrameLoop.Step();
            Assert.True(_rig.Gestures.IsNavigating);

            // A zoom started from a menu while the stick is still pushed overrides navigation.
            _rig.Gestures.StartZoomGesture();
            _rig.Right.Stick(Vector2.zero);
            FrameLoop.Step();
            Assert.False(nav.IsNavigationActive);
            Assert.False(_rig.Gestures.IsNavigating);
        }
    }
}
