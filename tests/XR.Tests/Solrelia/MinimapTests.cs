using Solrelia.Minimap;
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static XR.Tests.Solrelia.ScenePieces;

namespace XR.Tests.Solrelia
{
    /// <summary>J11: the minimap panel (an orthographic camera drawn into the panel) with its zoom and pan buttons.</summary>
    public class MinimapTests : EngineTest
    {
        readonly XRRig _rig;

        public MinimapTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>The CoreUI scene's minimap: the manager with its camera high above the floor, the panels manager and the minimap panel.</summary>
        MinimapPanel MakeMinimap(out Camera camera)
        {
            var root = new GameObject("Minimap");
            root.SetActive(false);
            Panels(root);
            var manager = root.AddComponent<MinimapManager>();
            camera = Add<Camera>(root, "Minimap Camera");
            camera.orthographic = true;
            camera.transform.position = new Vector3(0, 50, 0);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            SetField(manager, "_minimapCamera", camera);
            SetField(manager, "_cameraClippingPlaneVisualiser", Child(camera.gameObject, "Clipping Plane"));
            // Serialized lists, empty in the scene.
            SetField(manager, "_collaborationUserElements", new System.Collections.Generic.List<MinimapElement>());
            SetField(manager, "_pinElements", new System.Collections.Generic.List<MinimapElement>());
            SetField(manager, "_waypointElements", new System.Collections.Generic.List<MinimapElement>());

            var panel = Add<MinimapPanel>(root, "Minimap Panel");
            panel.gameObject.AddComponent<RectTransform>();
            TitleBar(panel);
            SetField(panel, "_mapImage", Add<RawImage>(panel.gameObject, "Map"));
            var elements = Add<RectTransform>(panel.gameObject, "Elements");
            elements.sizeDelta = new Vector2(400, 400);
            SetField(panel, "_mapElementsRT", elements);
            SetField(panel, "_elementIndicatorParent", elements.transform);
            SetField(panel, "_layersButton", Add<Button>(panel.gameObject, "Layers"));
            SetField(panel, "_mapControlButton", Add<Button>(panel.gameObject, "Map Control"));
            SetField(panel, "_layersInterface", Child(panel.gameObject, "Layers Interface"));
            SetField(panel, "_otherUsersLayerToggle", Child(panel.gameObject, "Users Layer"));
            SetField(panel, "_markersLayerToggle", Child(panel.gameObject, "Markers Layer"));
            SetField(panel, "_mapControlInterface", Child(panel.gameObject, "Map Control Interface"));
            SetField(panel, "_mapZoomButtonIn", Add<ButtonBehaviour>(panel.gameObject, "Zoom In"));
            SetField(panel, "_mapZoomButtonOut", Add<ButtonBehaviour>(panel.gameObject, "Zoom Out"));
            SetField(panel, "_cameraDepthSlider", Add<Slider>(panel.gameObject, "Depth"));
            root.SetActive(true);
            return panel;
        }

        [Fact]
        public void ThePanelShowsTheMinimapCameraAndItsButtonsZoomPanAndRecentreItOnThePlayer()
        {
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            var panel = MakeMinimap(out var camera);
            _rig.Wake();
            menus.Wake();
            FrameLoop.Step();

            // The CoreUI scene sets the panel up: linked to the camera, unavailable until a model is open.
            panel.Initialise();
            Assert.Same(panel.TargetRenderTexture, camera.targetTexture);
            Assert.Equal(20f, camera.orthographicSize);
            Assert.False(panel.PanelAvailable);
            Assert.Equal(45f, camera.nearClipPlane);

            // A model is open: the start scene makes the minimap available, and the user opens it.
            MinimapManager.Instance.SetMinimapAvailability(true);
            Assert.True(panel.PanelAvailable);
            Assert.Contains(panel, PanelsManager.Instance.AllAvailablePanels);
            panel.ShowPanel();

            panel.OnZoomInOutButtonPressed(1);
            Assert.Equal(15f, camera.orthographicSize);
            panel.OnPanLeftRightButtonPressed(1);
            Assert.Equal(new Vector3(3.75f, 50, 0), camera.transform.position);
            panel.OnPanUpDownButtonPressed(-1);
            Assert.Equal(new Vector3(3.75f, 50, -3.75f), camera.transform.position);

            // Zoomed all the way in, the zoom-in button is disabled.
            for (int i = 0; i < 5; i++) panel.OnZoomInOutButtonPressed(1);
            Assert.Equal(5f, camera.orthographicSize);
            Assert.False(GetField<ButtonBehaviour>(panel, "_mapZoomButtonIn").interactable);

            // Recentre on the player: the camera goes above the head.
            _rig.OriginObject.transform.position = new Vector3(7, 0, -2);
            panel.OnPanRecentrePlayerButtonPressed();
            Assert.Equal(new Vector3(7, 50, -2), camera.transform.position);
            panel.OnZoomResetButtonPressed();
            Assert.Equal(20f, camera.orthographicSize);
        }
    }
}
