using QRCodes;
using TMPro;
using UnityEngine;
using XR.Assembly;
using XR.CADModel;
using XR.External;
using XR.General;
using Xunit;
using static XR.Tests.SolreliaFeatures.ScenePieces;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Align the user and the model to a QR code whose pose the tracker has given.</summary>
    public class QRCodeTests : EngineTest
    {
        readonly XRRig _rig;

        public QRCodeTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>The QR code the tracker found, with its centre at the given pose and its guides.</summary>
        QRCodePositionBehaviour QRCode(Vector3 position, Quaternion rotation, out Transform centre)
        {
            var qr = ScenePieces.Child(_rig.Root, "QR Code");
            var behaviour = qr.AddComponent<QRCodePositionBehaviour>();
            centre = ScenePieces.Child(qr, "Centre").transform;
            centre.SetPositionAndRotation(position, rotation);
            SetField(behaviour, "_centreQR", centre);
            SetField(behaviour, "_buttonActionText", Add<TextMeshProUGUI>(qr, "Button Text"));
            foreach (var guide in new[] { "_guideLine", "_offsetLine", "_originIndicator", "_offsetIndicator" })
                SetField(behaviour, guide, ScenePieces.Child(qr, guide).transform);
            return behaviour;
        }

        [Fact]
        public void TheQRButtonPutsTheUsersFloorUnderTheCodeFacingItAndStandsTheModelOnIt()
        {
            _rig.AddPointers();
            _rig.OriginObject.AddComponent<XROriginManager>();

            // A model open outside a layout: its view model, the mesh container and a root part one metre high.
            var model = ScenePieces.Child(_rig.Root, "Model");
            model.transform.position = new Vector3(-1, 0.2f, 5);
            model.AddComponent<CADModelViewModel>();
            var container = ScenePieces.Child(model, "Mesh Container");
            var part = ScenePieces.Child(container, "Press");
            part.AddComponent<MeshNodeViewModel>().MeshBounds = new Bounds(Vector3.zero, new Vector3(2, 1, 2));

            // The QR code the tracker found: lying flat on a table, turned a quarter to the right.
            var behaviour = QRCode(new Vector3(2, 0.9f, 3), Quaternion.Euler(0, 90, 0), out var centre);
            _rig.Wake();
            FrameLoop.Step();
            var file = new CADFile { Name = "Press", Id = System.Guid.NewGuid() };
            SetCurrentModel(file);
            AssemblyManager.Instance.ManageAssembly(container, file);

            Assert.Equal("Set XR Origin to floor and\nplace Model on QR Code", GetField<TMP_Text>(behaviour, "_buttonActionText").text);
            behaviour.OnQRCodeButtonPressed();

            // The user's origin stands on the floor under the code, facing the way the code points.
            var origin = _rig.OriginObject.transform;
            Assert.Equal(new Vector3(2, 0, 3), origin.position);
            Assert.True(Vector3.Angle(origin.forward, Vector3.right) < 0.01f, "origin faces " + origin.forward);
            // The model takes the code's turn and its lowest point (half its height below it) sits on the code.
            Assert.True(Quaternion.Angle(model.transform.rotation, centre.rotation) < 0.01f);
            Assert.True((model.transform.position - new Vector3(2, 1.4f, 3)).magnitude < 1e-4f, "model at " + model.transform.position);
            Assert.False(GetField<Transform>(behaviour, "_guideLine").gameObject.activeSelf);
        }

        /// <summary>A code lying a little tilted on its table still turns the user to face the way it points, level.</summary>
        [Fact]
        public void ATiltedCodeTurnsTheUserToItsHeadingOnly()
        {
            _rig.AddPointers();
            _rig.OriginObject.AddComponent<XROriginManager>();
            var behaviour = QRCode(new Vector3(1, 0.8f, 2), Quaternion.Euler(20, 45, 0), out _);
            var model = ScenePieces.Child(_rig.Root, "Model");
            model.AddComponent<CADModelViewModel>();
            var container = ScenePieces.Child(model, "Mesh Container");
            ScenePieces.Child(container, "Press").AddComponent<MeshNodeViewModel>().MeshBounds = new Bounds(Vector3.zero, Vector3.one);
            _rig.Wake();
            FrameLoop.Step();
            var file = new CADFile { Name = "Press", Id = System.Guid.NewGuid() };
            SetCurrentModel(file);
            AssemblyManager.Instance.ManageAssembly(container, file);

            behaviour.OnQRCodeButtonPressed();

            var origin = _rig.OriginObject.transform;
            Assert.True(Vector3.Angle(origin.forward, new Vector3(1, 0, 1)) < 0.01f, "origin faces " + origin.forward);
        }
    
        [Fact]
        public void ASavedQROffsetPutsThatPointOfTheModelOnAnUprightCodeAndTheGuideShowsIt()
        {
            _rig.AddPointers();
            _rig.OriginObject.AddComponent<XROriginManager>();
            var model = ScenePieces.Child(_rig.Root, "Model");
            model.AddComponent<CADModelViewModel>();
            var container = ScenePieces.Child(model, "Mesh Container");
            var part = ScenePieces.Child(container, "Frame");
            part.AddComponent<MeshNodeViewModel>().MeshBounds = new Bounds(Vector3.zero, Vector3.one);

            // A code fixed upright on a wall: its forward (out of the printed face) points up, its up along the wall.
            var behaviour = QRCode(new Vector3(4, 1.2f, 0), Quaternion.Euler(-90, 90, 0), out var centre);
            _rig.Wake();
            FrameLoop.Step();
            // The model's file keeps the point to put on the code, in the root's own space.
            var file = new CADFile { Name = "Frame", Id = System.Guid.NewGuid(), RendererRecommendations = new[]
                { new RendererRecommendation { Name = "QR_CODE_OFFSET", Value = "0,-0.5,0.25" } } };
            SetCurrentModel(file);
            AssemblyManager.Instance.ManageAssembly(container, file);

            // The guide marks the saved point and draws a line from the model's root to it.
            behaviour.OnShowPositionGuide();
            var offsetMarker = GetField<Transform>(behaviour, "_offsetIndicator");
            Assert.True(offsetMarker.gameObject.activeSelf);
            Assert.Equal(part.transform.TransformPoint(new Vector3(0, -0.5f, 0.25f)), offsetMarker.position);
            Assert.True(GetField<Transform>(behaviour, "_offsetLine").gameObject.activeSelf);
            // The point may also be typed with a space after each comma.
            file.RendererRecommendations[0].Value = "0, -0.5, 0.25";
            behaviour.OnShowPositionGuide();
            Assert.Equal(part.transform.TransformPoint(new Vector3(0, -0.5f, 0.25f)), offsetMarker.position);

            behaviour.OnQRCodeButtonPressed();
            // With the code's forward pointing up, the origin turns to face along the code's up instead.
            Assert.True(Vector3.Angle(_rig.OriginObject.transform.forward, Vector3.ProjectOnPlane(centre.up, Vector3.up)) < 0.01f);
            // The saved point, not the model's lowest point, lands on the code's centre.
            Assert.True((part.transform.TransformPoint(new Vector3(0, -0.5f, 0.25f)) - centre.position).magnitude < 1e-4f);
        }
    }
}
