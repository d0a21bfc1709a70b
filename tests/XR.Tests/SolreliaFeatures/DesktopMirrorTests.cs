/*
 * Checks that VdmDesktopManager turns right-controller input aimed at a mirrored desktop into
 * mouse-button state and typed keys. The constructor builds an XR rig with pointers and
 * controllers, creates the manager, and places a 1.6 by 0.9 metre "Desktop 0" quad two metres
 * ahead of the right controller, with a collider and a VdmDesktop. It then wakes the rig,
 * activates the desktop and runs two frames before any test asserts. Pull presses or releases an
 * action and steps one frame, so every assertion sees input that has already been processed.
 */
using TMPro;
using UnityEngine;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// A desktop mirrored into VR is driven with the controller: the trigger and grip on it press the mouse
    /// buttons, keys of the VR keyboard are typed. The desktop mirror stand-in captures no screen and records the
    /// mouse and key events it is handed.
    /// </summary>
    public class DesktopMirrorTests : EngineTest
    {
        readonly XRRig _rig;
        readonly VdmDesktopManager _mirror;
        readonly GameObject _desktop;

        public DesktopMirrorTests()
        {
            _rig = new XRRig();
            _rig.AddPointers().AddControllers();
            _mirror = new GameObject("VdmDesktopManager").AddComponent<VdmDesktopManager>();

            // The desktop's quad two metres in front of the right controller.
            _desktop = new GameObject("Desktop 0");
            // The desktop is kept inactive while its components are added, so VdmDesktop only
            // wakes once the mesh, collider and line renderer are all present.
            _desktop.SetActive(false);
            _desktop.transform.position = _rig.Right.Object.transform.position + new Vector3(0, 0, 2);
            // Scaling the unit quad gives a 16:9 surface of 1.6 m by 0.9 m.
            _desktop.transform.localScale = new Vector3(1.6f, 0.9f, 1f);
            // The quad is a unit square centred on its origin in the XY plane. Its UVs run from 0
            // to 1 across the corners, so a hit's texture coordinate covers the whole desktop.
            var quad = new Mesh
            {
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 }
            };
            _desktop.AddComponent<MeshFilter>().sharedMesh = quad;
            _desktop.AddComponent<MeshRenderer>();
            // The collider shares the render mesh, so the pointer ray hits exactly the visible
            // quad.
            _desktop.AddComponent<MeshCollider>().sharedMesh = quad;
            _desktop.AddComponent<LineRenderer>();
            _desktop.AddComponent<VdmDesktop>();

            _rig.Wake();
            _desktop.SetActive(true);
            // Two frames let the desktop join the manager's Desktops list and the gaze ray find
            // the quad before a test begins.
            FrameLoop.Run(2);
        }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        void Pull(XRRig.Hand hand, UnityEngine.InputSystem.InputAction action, bool press)
        {
            if (press) hand.Press(action); else hand.Release(action);
            FrameLoop.Step();
        }

        [Fact]
        public void TriggerAndGripOnTheDesktop_PressAndReleaseTheMouseButtons_AndKeysAreTyped()
        {
            Assert.Contains(_desktop.GetComponent<VdmDesktop>(), _mirror.Desktops);
            // Both button checks rely on the ray resting on the desktop.
            Assert.Same(_desktop, _rig.Gaze.PointerRay.Hit.collider.gameObject);

            Pull(_rig.Right, _rig.Right.Trigger, true);
            Assert.True(_mirror.LeftButtonDown);
            Pull(_rig.Right, _rig.Right.Trigger, false);
            Assert.False(_mirror.LeftButtonDown);

            Pull(_rig.Right, _rig.Right.Grip, true);
            Assert.True(_mirror.RightButtonDown);
            Pull(_rig.Right, _rig.Right.Grip, false);
            Assert.False(_mirror.RightButtonDown);
            // No screen is captured: the hit maps onto a screen of no pixels, its top left.
            Assert.Equal(Vector2Int.zero, _mirror.CursorPosition);

            // The key is built inactive with a TextMeshPro label reading "a", so
            // CharacterKeyViewModel finds its label when the key is activated and stepped one
            // frame.
            var key = new GameObject("Key A");
            key.SetActive(false);
            var label = new GameObject("Label");
            label.transform.SetParent(key.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = "a";
            var keyVM = key.AddComponent<CharacterKeyViewModel>();
            key.SetActive(true);
            FrameLoop.Step();
            keyVM.SimulatePress();
            // With caps toggled on, the same key sends "A", so the recorded presses are "a" and
            // then "A".
            keyVM.ToggleCaps(true);
            keyVM.SimulatePress();
            Assert.Equal(new[] { "a", "A" }, _mirror.KeyPresses);
        }

        [Fact]
        public void WithTheRayOffTheDesktop_TheTriggerSendsNoClick()
        {
            // Turning the controller 90 degrees about Y points its ray along +X, away from the
            // quad that sits along +Z.
            _rig.Right.Object.transform.localRotation = Quaternion.Euler(0, 90, 0);
            FrameLoop.Run(2);
            Assert.Null(_rig.Gaze.PointerRay.Hit.collider);

            Pull(_rig.Right, _rig.Right.Trigger, true);
            Assert.False(_mirror.LeftButtonDown);
            Pull(_rig.Right, _rig.Right.Grip, true);
            Assert.False(_mirror.RightButtonDown);
        }
    }
}
