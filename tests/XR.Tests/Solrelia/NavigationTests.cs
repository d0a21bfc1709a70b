using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using Xunit;

namespace XR.Tests.Solrelia
{
    /// <summary>J1: move around in VR with the right controller (walk, fly, teleport, snap-turn).</summary>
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
            SetField(ray, "_raycastLayerMask", (LayerMask)(-1));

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
    }
}
