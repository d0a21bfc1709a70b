using Solrelia.Minimap;
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static XR.Tests.SolreliaFeatures.ScenePieces;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>The minimap panel (an orthographic camera drawn into the panel) with its zoom and pan buttons.</summary>
    public class MinimapTests : EngineTest
    {
        readonly XRRig _rig;

        public MinimapTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        MinimapPanel MakeMinimap(out Camera camera)
        {
            var root = new GameObject("Minimap");
            root.SetActive(false);
            Panels(root);
            var panel = Minimap(root, out camera);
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
