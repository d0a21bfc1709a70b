/*
 * Checks how the grid room sizes itself to a loaded model. The constructor builds an XR rig with a
 * navigation behaviour and wakes it. It then builds the room inactive, sets its walls, floor
 * pieces, materials, view model and size buckets by reflection, and activates it last. Each test
 * reports a model diameter through the application manager. It then reads back the navigation
 * bounds, the room's collider, the wall scale and, after running frames, the wall positions.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>The grid room takes the size bucket of the loaded model and sets the navigation bounds to it.</summary>
    public class GridSceneryTests : EngineTest
    {
        /// <summary>
        /// Owns the rig objects and is disposed with the test.
        /// </summary>
        readonly XRRig _rig;
        /// <summary>
        /// Fully qualified, so this navigation type is the one named here and not another type of
        /// the same name.
        /// </summary>
        readonly global::Solrelia.OpenXR.NavigationBehaviour _navigation;
        readonly GridSceneryBehaviour _room;
        readonly Transform[] _walls = new Transform[4];

        /// <summary>
        /// Makes an object with a MeshRenderer, optionally parented, for each room piece the
        /// scenery expects to render.
        /// </summary>
        static GameObject Rendered(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshRenderer>();
            if (parent != null) go.transform.SetParent(parent);
            return go;
        }

        public GridSceneryTests()
        {
            // Created before anything else, so a CoroutineManager is already present when the rig
            // and the room wake.
            new GameObject("CoroutineManager").AddComponent<CoroutineManager>();
            _rig = new XRRig();
            var navigationObject = new GameObject("Navigation");
            // Passing false keeps the child's local pose at identity under the rig root.
            navigationObject.transform.SetParent(_rig.Root.transform, false);
            _navigation = navigationObject.AddComponent<global::Solrelia.OpenXR.NavigationBehaviour>();
            SetField(_navigation, "_gestureManager", _rig.Gestures);
            SetField(_navigation, "_mixedRealityManager", _rig.MixedReality);
            SetField(_navigation, "_xrOrigin", _rig.OriginObject.transform);
            SetField(_navigation, "_hmdTransform", _rig.Head);
            // The rig wakes before the room is built, so the navigation is running when the room
            // first sets its bounds.
            _rig.Wake();

            _room = Make<GridSceneryBehaviour>("GridRoom");
            // The room sizes this collider to match the navigation bounds, as the first test
            // checks.
            _room.gameObject.AddComponent<BoxCollider>();
            for (int i = 0; i < 4; i++)
            {
                _walls[i] = Rendered("Wall" + i, _room.transform).transform;
                // Each wall gets a rendered base child of its own.
                Rendered("WallBase", _walls[i]);
            }
            SetField(_room, "walls", _walls);
            SetField(_room, "teleportArea", Rendered("TeleportArea", _room.transform).transform);
            SetField(_room, "_floorGrid", Rendered("FloorGrid", _room.transform));
            SetField(_room, "_floorBase", Rendered("FloorBase", _room.transform));
            SetField(_room, "_floorCollider", new GameObject("FloorCollider"));
            SetField(_room, "_floorTeleportPlane", new GameObject("FloorTeleportPlane"));
            SetField(_room, "_realtimeReflectionProbe", new GameObject("Probe").AddComponent<ReflectionProbe>());
            SetField(_room, "_floorScaleThresholdWidth", 100);
            foreach (var material in new[] { "_floorBaseMaterial", "_floorBaseTransparentMaterial", "_floorGridMaterial", "_teleportAreaMaterial", "_wallBaseMaterial", "_wallGridMaterial" })
                SetField(_room, material, new Material(Shader.Find("Standard")));
            SetField(_room, "_worldSceneVM", Make<WorldSceneViewModel>());
            // Width, the model diameter it takes to exceed, height.
            SetField(_room, "_sizeSettings", new List<GridSizeOptions> { new GridSizeOptions(20, 0, 4), new GridSizeOptions(50, 15, 8), new GridSizeOptions(100, 40, 12) });
            // Activated only after every field is set, so the room wakes with all its references
            // in place.
            _room.gameObject.SetActive(true);
        }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        [Fact]
        public void ModelLoaded_GrowsTheRoomToTheModelsBucket_AndSetsTheNavigationBounds()
        {
            // Before any model loads, the room uses the first bucket: width 20 gives bounds of 20
            // − 1 = 19 and height 4, and the walls stand at half the width, 10.
            Assert.Equal(new Vector3(19, 4, 19), _navigation.MovementBounds.size);
            Assert.Equal(10f, _walls[0].localPosition.z, 3);

            // 22 exceeds 15 but not 40, so the 50-wide, 8-high bucket is chosen.
            ApplicationManager.Instance.ModelLoaded(22f);

            Assert.Equal(new Vector3(49, 8, 49), _navigation.MovementBounds.size);
            // The centre sits at half the height (8 / 2 = 4), so the bounds rest on the floor.
            Assert.Equal(new Vector3(0, 4, 0), _navigation.MovementBounds.center);
            Assert.Equal(new Vector3(49, 8, 49), _room.GetComponent<BoxCollider>().size);
            Assert.Equal(new Vector3(50, 4, 1), _walls[2].localScale);

            // The walls slide out over about two seconds.
            FrameLoop.Run(150);
            // After the slide, each wall sits at half the new width, ±25, on its own axis.
            Assert.Equal(25f, _walls[0].localPosition.z, 3);
            Assert.Equal(-25f, _walls[1].localPosition.z, 3);
            Assert.Equal(25f, _walls[2].localPosition.x, 3);
            Assert.Equal(-25f, _walls[3].localPosition.x, 3);
        }

        [Fact]
        public void AModelMustExceedABucketsDiameter_AndTheRoomNeverShrinks()
        {
            // 15 only equals the second bucket's diameter and does not exceed it, so the room
            // stays at the first bucket.
            ApplicationManager.Instance.ModelLoaded(15f);
            Assert.Equal(new Vector3(19, 4, 19), _navigation.MovementBounds.size);

            // 50 exceeds 40, so the room jumps straight to the 100-wide, 12-high bucket, past the
            // 50 one.
            ApplicationManager.Instance.ModelLoaded(50f);
            Assert.Equal(new Vector3(99, 12, 99), _navigation.MovementBounds.size);

            // A smaller model afterwards leaves the largest bucket reached in place.
            ApplicationManager.Instance.ModelLoaded(20f);
            Assert.Equal(new Vector3(99, 12, 99), _navigation.MovementBounds.size);
        }
    }
}
