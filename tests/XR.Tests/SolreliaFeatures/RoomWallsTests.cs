/*
 * Tests drawing room walls: the right controller's ray on a floor collider sets each wall's start
 * and end while the trigger is held. The constructor builds the wall prefab and its manager and
 * wires them by reflection. `AimAtFloor` and `Press` each advance one frame, so the manager sees
 * every new ray position and trigger state in turn. The tests check the wall's length, its height,
 * the full/ghost/line visibility cycle, removal with the grip, chaining from an existing wall's
 * nearer end, and that a wall of zero length is dropped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Room walls drawn on the floor with the right trigger, shown full, ghosted or as a line, and removed with the grip.</summary>
    public class RoomWallsTests : EngineTest
    {
        readonly XRRig _rig;
        readonly DynamicWallManager _walls;
        readonly Transform _hand;
        /// <summary>
        /// These layer indices feed both the floor's layer and the bit masks set on the wall prefab
        /// and the manager below.
        /// </summary>
        readonly int _floorLayer = LayerMask.NameToLayer("Floor");
        readonly int _wallLayer = LayerMask.NameToLayer("DynamicWalls");
        readonly TextMeshProUGUI _visibilityText;

        static GameObject Child(GameObject parent, string name) => HandMenuRig.Child(parent, name);

        public RoomWallsTests()
        {
            _rig = new XRRig();
            _rig.AddPointers().AddControllers();
            _rig.Wake();
            // Every aim in these tests rotates this transform; the ray is read from it after a
            // frame step.
            _hand = _rig.Right.Object.transform;

            var floor = new GameObject("Floor") { layer = _floorLayer };
            var floorCollider = floor.AddComponent<BoxCollider>();
            floorCollider.size = new Vector3(40, 0.1f, 40);
            // The box is 0.1 m tall and centred at -0.05, so its top face lies at y = 0, and floor
            // hits land at y = 0 as the asserts expect.
            floorCollider.center = new Vector3(0, -0.05f, 0);

            // The wall prefab: its visuals container with the wall box and the floor line, and its labels.
            var wall = Prefabs.Make<DynamicWallBehaviour>("Dynamic Wall");
            var visuals = Child(wall.gameObject, "Wall Objects");
            var box = Child(visuals, "Wall Box");
            box.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Wall Prefab" };
            box.AddComponent<BoxCollider>();
            SetField(wall, "_wallObjects", visuals.transform);
            SetField(wall, "_wallRenderer", box.GetComponent<MeshRenderer>());
            var line = Child(visuals, "Line").AddComponent<MeshRenderer>();
            line.sharedMaterial = new Material(Shader.Find("Unlit/Color")) { name = "Wall Line" };
            SetField(wall, "_lineRenderer", line);
            SetField(wall, "_wallLengthDisplay", Child(wall.gameObject, "Length").transform);
            SetField(wall, "_manualWallLengthDisplay", Child(wall.gameObject, "Manual Length").transform);
            SetField(wall, "_wallHeightDisplay", Child(wall.gameObject, "Height").transform);
            SetField(wall, "_wallLengthText", Child(wall.gameObject, "Length Text").AddComponent<TextMeshProUGUI>());
            SetField(wall, "_manualWallLengthInput", Child(wall.gameObject, "Length Input"));
            SetField(wall, "_manualWallLengthInputField", Child(wall.gameObject, "Length Field").AddComponent<TMP_InputField>());
            SetField(wall, "_manualWallHeightInputField", Child(wall.gameObject, "Height Field").AddComponent<TMP_InputField>());
            // A wall is placed on the floor layer only, while the manager's mask below also takes
            // the wall layer, so a drawing can start on an existing wall.
            SetField(wall, "_dynamicWallPlacementLayerMask", (LayerMask)(1 << _floorLayer));
            SetField(wall, "_dynamicWallLayerMask", (LayerMask)(1 << _wallLayer));
            // Layer 1 is Unity's built-in TransparentFX layer, so this mask is the value 2.
            SetField(wall, "_transparentFXLayerMask", (LayerMask)(1 << 1));

            _walls = Make<DynamicWallManager>();
            SetField(_walls, "_dynamicWallPrefab", wall.gameObject);
            SetField(_walls, "_toggleVisibilityIcon", Child(_walls.gameObject, "Visibility Icon").AddComponent<Image>());
            _visibilityText = Child(_walls.gameObject, "Visibility Text").AddComponent<TextMeshProUGUI>();
            SetField(_walls, "_visibilityText", _visibilityText);
            SetField(_walls, "_wallOpaqueMaterial", new Material(Shader.Find("Standard")) { name = "Wall" });
            SetField(_walls, "_wallTransparentMaterial", new Material(Shader.Find("Standard")) { name = "Wall Ghost" });
            SetField(_walls, "_dynamicWallPlacementLayerMask", (LayerMask)((1 << _floorLayer) | (1 << _wallLayer)));
            // The manager is activated only after every field is set, so its wake-up code finds
            // them; the step lets its first frame run.
            _walls.gameObject.SetActive(true);
            FrameLoop.Step();
        }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>Points the right controller's ray at a spot on the floor, 1.5 m ahead and x across.</summary>
        void AimAtFloor(float x)
        {
            var target = new Vector3(x, 0, 1.5f);
            // The rotation looks from the hand's current position to the floor point, so only the
            // direction changes and the hand stays where the rig put it.
            _hand.rotation = Quaternion.LookRotation(target - _hand.position);
            // One frame is stepped so the pointer ray is recast before the caller reads or acts on
            // it.
            FrameLoop.Step();
        }

        void Press(UnityEngine.InputSystem.InputAction action, bool down)
        {
            // Each press or release is followed by a frame, so the manager reacts before the next
            // step of the test.
            if (down) _rig.Right.Press(action); else _rig.Right.Release(action);
            FrameLoop.Step();
        }

        [Fact]
        public void AWallDrawnAlongTheFloor_TakesItsLengthFromTheRay_ChangesHowItShows_AndTheGripRemovesIt()
        {
            _walls.IsInDrawingMode(true);
            AimAtFloor(0f);
            // Pressing while the ray is on the floor at (0, 0, 1.5) starts the wall there; the
            // 0.02 m tolerance allows for ray and collider precision.
            Press(_rig.Right.Trigger, true);
            var wall = _walls.CurrentWall;
            Assert.NotNull(wall);
            Assert.True((wall.transform.position - new Vector3(0, 0, 1.5f)).magnitude < 0.02f);

            // Ten steps of 0.12 m move the hit point to x = 1.2, so the expected wall runs 1.2 m
            // along x.
            for (int i = 1; i <= 10; i++) AimAtFloor(0.12f * i);
            Press(_rig.Right.Trigger, false);
            // An extra frame after the release lets the drawing finish before `IsDrawing` is
            // checked.
            FrameLoop.Step();

            Assert.False(_walls.IsDrawing);
            Assert.True((wall.WallEnd - new Vector3(1.2f, 0, 1.5f)).magnitude < 0.03f);
            var visuals = wall.transform.Find("Wall Objects");
            // The visuals' x scale carries the wall's length, 1.2 m here, compared to one decimal
            // place.
            Assert.Equal(1.2f, visuals.localScale.x, 1);
            var box = visuals.Find("Wall Box");
            Assert.Equal(_wallLayer, box.gameObject.layer);
            // No height was set, so the box's y scale of 3 is the wall's default height.
            Assert.Equal(3f, box.localScale.y);

            // Full, ghost, line and full again.
            _walls.ChangeWallVisibility();
            Assert.Equal("Ghost Wall", _visibilityText.text);
            _walls.ChangeWallVisibility();
            Assert.Equal("Line", _visibilityText.text);
            Assert.False(box.GetComponent<MeshRenderer>().enabled);
            Assert.True(visuals.Find("Line").GetComponent<MeshRenderer>().enabled);
            _walls.ChangeWallVisibility();
            Assert.Equal("Full Wall", _visibilityText.text);
            Assert.True(box.GetComponent<MeshRenderer>().enabled);

            // The ray on the wall: the grip removes it.
            _hand.rotation = Quaternion.LookRotation(new Vector3(0.6f, 1.2f, 1.5f) - _hand.position);
            FrameLoop.Step();
            Assert.Same(box.gameObject, _rig.Gaze.PointerRay.Hit.collider.gameObject);
            Press(_rig.Right.Grip, true);
            FrameLoop.Step();
            // Unity's overloaded `==` reports a destroyed object as null even though the C#
            // reference still exists, which is why `Assert.Null` is not used here.
            Assert.True(wall == null);
        }
    
        /// <summary>
        /// Draws a wall from `fromX` to `toX` along z = 1.5 in five even steps. For example,
        /// `DrawWall(0, 1)` aims at x = 0.2, 0.4, 0.6, 0.8 and 1.0. The wall is captured at the
        /// press, because the manager's current wall may change after the release.
        /// </summary>
        DynamicWallBehaviour DrawWall(float fromX, float toX)
        {
            AimAtFloor(fromX);
            Press(_rig.Right.Trigger, true);
            var wall = _walls.CurrentWall;
            for (int i = 1; i <= 5; i++) AimAtFloor(fromX + (toX - fromX) * i / 5f);
            Press(_rig.Right.Trigger, false);
            FrameLoop.Step();
            return wall;
        }

        [Fact]
        public void AWallStartedOnAnotherContinuesFromItsNearerEnd_AndAWallOfNoLengthIsNotKept()
        {
            _walls.IsInDrawingMode(true);
            var first = DrawWall(0f, 1f);
            // A height of 2 m still contains the 1.2 m aim point used below, and it lets the test
            // check that a new wall takes its height from the wall it starts on.
            first.WallHeight = 2f;

            // Started on the first wall near its far end: the new wall starts at that end.
            _hand.rotation = Quaternion.LookRotation(new Vector3(0.9f, 1.2f, 1.5f) - _hand.position);
            FrameLoop.Step();
            Assert.Equal(_wallLayer, _rig.Gaze.PointerRay.Hit.collider.gameObject.layer);
            Press(_rig.Right.Trigger, true);
            var second = _walls.CurrentWall;
            Assert.NotSame(first, second);
            Assert.Equal(2f, second.WallHeight);
            // Releasing without moving gives a wall of no length; two frames are run before
            // checking that it has been destroyed.
            Press(_rig.Right.Trigger, false);
            FrameLoop.Run(2);
            Assert.True(second == null);

            var chained = new Vector3(1f, 0, 1.5f);
            // The zero-length wall is gone, so the ray hits the first wall again at x = 0.9, yet
            // the new wall is expected to start at its end, x = 1.
            _hand.rotation = Quaternion.LookRotation(new Vector3(0.9f, 1.2f, 1.5f) - _hand.position);
            FrameLoop.Step();
            Press(_rig.Right.Trigger, true);
            var third = _walls.CurrentWall;
            for (int i = 1; i <= 5; i++)
            {
                // Each step moves the hit point 0.2 m back along z, so after five steps it is at z
                // = 1.5 - 1.0 = 0.5.
                _hand.rotation = Quaternion.LookRotation(new Vector3(1f, 0, 1.5f - 0.2f * i) - _hand.position);
                FrameLoop.Step();
            }
            Press(_rig.Right.Trigger, false);
            FrameLoop.Step();
            // The third wall's end nearest the chained point lies within 0.03 m of it, so the wall
            // starts at the first wall's end rather than at the hit point.
            Assert.True((third.ClosestWallEnd(chained) - chained).magnitude < 0.03f);
            Assert.True((third.WallEnd - new Vector3(1f, 0, 0.5f)).magnitude < 0.05f);
        }
    }
}
