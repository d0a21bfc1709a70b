/*
 * Builds the measurement behaviour with hand-made ruler prefabs for the point-to-point, offset,
 * floor and position kinds, and loads the pump model. Rulers are drawn by aiming the rig and
 * holding the trigger between two points. The tests check where the ends attach, each kind's label
 * in millimetres or inches, undo and redo of a ruler's creation and of delete all, and the
 * discarding of a ruler released off the model. They also check vertex snapping and the id a local
 * ruler takes after one received from the session. The last theory checks RulerDisplayManager's
 * unit conversion and rounding on its own.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using XR.Assembly;
using XR.General;
using XR.Measurement;
using XR.UndoRedo;
using XR.Visibility;
using Xunit;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>Measure with the rulers, from the measure menu's toggles, the pointer and the trigger.</summary>
    public class MeasurementTests : ToolsTest
    {
        PlayerRig _rig;
        LoadedModel _model;
        MeasurementBehaviour _measure;

        /// <summary>
        /// A ruler prefab: the line (bar between two end caps on an axis the ruler turns along the measurement), the
        /// two attach points that are moved onto the parts, the draggable label, and for the offset ruler its three
        /// axis legs.
        /// </summary>
        static RulerLine RulerPrefab(string rulerType)
        {
            // The RulerLine sits on the root. The axis, the label and the attach points are all
            // parented under it.
            var root = PrefabObject(rulerType + "Ruler");
            var ruler = root.AddComponent<RulerLine>();
            var axis = new GameObject("Axis").transform;
            axis.SetParent(root.transform, false);
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
            bar.SetParent(axis, false);
            // A thin cylinder of unit length along its local y.
            bar.localScale = new Vector3(0.005f, 1f, 0.005f);
            // Each end cap is a small sphere on the axis, paired with an attach point. The point
            // is parented to the root rather than the axis, so it does not turn with the axis.
            RulerEndNode End(string name)
            {
                var node = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                node.name = name;
                node.transform.SetParent(axis, false);
                node.transform.localScale = Vector3.one * 0.02f;
                var end = node.AddComponent<RulerEndNode>();
                var point = new GameObject(name + "Point");
                point.transform.SetParent(root.transform, false);
                point.AddComponent<RulerAttachPoint>();
                SetField(end, "_attachmentPoint", point.transform);
                return end;
            }
            var labelObject = new GameObject("Label");
            labelObject.transform.SetParent(root.transform, false);
            var label = labelObject.AddComponent<DraggableAnnotationHandler>();
            var canvas = new GameObject("TextCanvas");
            canvas.transform.SetParent(label.transform, false);
            var textObject = new GameObject("Text");
            textObject.transform.SetParent(canvas.transform, false);
            var text = textObject.AddComponent<TextMeshProUGUI>();
            SetField(label, "_textCanvas", canvas.transform);
            Widgets(label);

            // RulerType is a non-public nested enum, so the value is parsed from the kind's name
            // through reflection. A name not in the enum makes Enum.Parse throw.
            SetField(ruler, "rulerType", System.Enum.Parse(typeof(RulerLine).GetNestedType("RulerType", System.Reflection.BindingFlags.NonPublic), rulerType));
            SetField(ruler, "_rulerLine", bar);
            SetField(ruler, "_rulerLineStartNode", End("Start"));
            // A position ruler is a single point; the others have an end cap (the floor ruler's sits on the floor).
            if (rulerType != "Position") SetField(ruler, "_rulerLineEndNode", End("End"));
            SetField(ruler, "rulerText", text);
            SetField(ruler, "_draggableAnnotationHandler", label);
            // Only the bar counts as a main line renderer, and the label has no annotation line
            // renderers.
            SetField(ruler, "_mainRulerLineRenderers", new List<Renderer> { bar.GetComponent<Renderer>() });
            SetField(ruler, "_labelAnnotationLineRenderers", new List<Renderer>());
            if (rulerType == "Offset")
            {
                SetField(ruler, "offsetAxis", Enumerable.Range(0, 3).Select(i =>
                {
                    var leg = new GameObject("Axis" + i).transform;
                    leg.SetParent(axis, false);
                    return leg;
                }).ToArray());
            }
            Widgets(ruler);
            return ruler;
        }

        void LoadScene()
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            _rig = PlayerRig.Create();
            var hideShow = Make<HideShowManager>();
            hideShow.gameObject.SetActive(true);
            Make<RulerDisplayManager>().gameObject.SetActive(true);

            // The measurement behaviour of the start scene with its ruler prefabs.
            _measure = Make<MeasurementBehaviour>();
            SetField(_measure, "PointsRulerPrefab", RulerPrefab("PointToPoint"));
            SetField(_measure, "OffsetRulerPrefab", RulerPrefab("Offset"));
            SetField(_measure, "FloorRulerPrefab", RulerPrefab("PointToFloor"));
            SetField(_measure, "PositionPrefab", RulerPrefab("Position"));
            // The vertex snap indicator: a line renderer with a sphere under it.
            var snapIndicator = new GameObject("VertexSnapIndicator");
            snapIndicator.transform.SetParent(_measure.transform, false);
            snapIndicator.AddComponent<LineRenderer>();
            // The indicator's sphere is only drawn: it has no collider for the pointer to hit.
            var snapSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.DestroyImmediate(snapSphere.GetComponent<Collider>());
            snapSphere.transform.SetParent(snapIndicator.transform, false);
            SetField(_measure, "vertexSnapIndicator", snapIndicator);
            // The same CADModel mask serves as the layers a measurement may hit and as the model
            // layer. The Measurement layer is set separately.
            LayerMask cadModel = LayerMask.GetMask("CADModel");
            SetField(_measure, "measureCompatibleLayers", cadModel);
            SetField(_measure, "measurementLayer", (LayerMask)LayerMask.GetMask("Measurement"));
            SetField(_measure, "_CADModelLayer", cadModel);
            Widgets(_measure);
            _measure.gameObject.SetActive(true);

            var container = new GameObject("ModelContainer").transform;
            _model = LoadModel(WritePumpGlb(DataPath), container);
            // The hide-show manager gets the model's components as its starting instances before
            // the first frame.
            hideShow.SetInitialInstances(_model.Components);
            FrameLoop.Step();
        }

        /// <summary>
        /// Presses the trigger while aiming at from, aims at to twice while the trigger is held,
        /// then releases and lets a frame pass.
        /// </summary>
        void PullTriggerFromTo(Vector3 from, Vector3 to)
        {
            _rig.Aim(from);
            _rig.RightTrigger(true);
            _rig.Aim(to);
            _rig.Aim(to);
            _rig.RightTrigger(false);
            FrameLoop.Step();
        }

        /// <summary>
        /// Reads the ruler's first TextMeshPro text, which is its label.
        /// </summary>
        static string Label(RulerLine ruler) => ruler.GetComponentInChildren<TextMeshProUGUI>().text;

        [Fact]
        public void ADistanceDrawnWithTheTriggerSnapsToCornersShowsItsLengthAndCanBeUndone()
        {
            LoadScene();

            // Measure menu: millimetres, point to point.
            _measure.MeasureUnits(true);
            _measure.MeasurePoint(true);

            // From near one corner of the body's front face to near the opposite one: the ends snap to the corners.
            PullTriggerFromTo(new Vector3(0.4f, 0.4f, -0.5f), new Vector3(-0.4f, -0.4f, -0.5f));

            var ruler = _measure.GetComponentsInChildren<RulerLine>().Single();
            // Both hits are 0.1 from a corner of the 1 m face at z = -0.5. Snapping moves the ends
            // to (0.5, 0.5) and (-0.5, -0.5), attached under the body part.
            Assert.Equal(new Vector3(0.5f, 0.5f, -0.5f), ruler.AttachmentPointStart.position);
            Assert.Equal(new Vector3(-0.5f, -0.5f, -0.5f), ruler.AttachmentPointEnd.position);
            Assert.Same(_model.Part("MESH_Body"), ruler.AttachmentPointStart.parent);
            // Trace: the face diagonal is sqrt(1² + 1²) = 1.41421 m, shown as 1414.214mm. In
            // inches that is 1414.214 / 25.4 = 55.678.
            Assert.Equal("1414.214mm", Label(ruler));
            Assert.Equal("Point to point", UndoManager.Instance.UndoAction.ShortDescription);

            // Inches, from the units toggle.
            _measure.MeasureUnits(false);
            FrameLoop.Step();
            Assert.Equal("55.678in", Label(ruler));

            // Undo takes the ruler away; redo puts it back on the same part.
            Await(UndoManager.Instance.UndoAsync());
            FrameLoop.Step();
            Assert.Empty(_measure.GetComponentsInChildren<RulerLine>());
            Await(UndoManager.Instance.RedoAsync());
            FrameLoop.Step();
            var restored = _measure.GetComponentsInChildren<RulerLine>().Single();
            // Redo restores the ruler at the same corner and keeps the inch unit chosen after it
            // was created.
            Assert.Equal(new Vector3(0.5f, 0.5f, -0.5f), restored.AttachmentPointStart.position);
            Assert.Equal("55.678in", Label(restored));
            AssertNoExceptions();
        }

        /// <summary>Each kind of ruler: its label, and undo and redo of its creation.</summary>
        [Theory]
        [InlineData("Point", "1414.214mm")]
        [InlineData("Offset", "Offset:\n<color=red>X</color> = 1000mm\n<color=blue>Y</color> = 0mm\n<color=green>Z</color> = 1000mm\n(1414.214mm)")]
        [InlineData("Floor", "500mm")]
        [InlineData("Position", "Position:\nX = 500mm\nY = -500mm\nZ = 500mm")]
        public void EachRulerKindShowsItsMeasureAndUndoRedoTakesItAwayAndBack(string kind, string label)
        {
            LoadScene();
            _measure.MeasureUnits(true);
            // Point and offset rulers need two ends. Floor and position rulers are drawn by
            // pressing and releasing on one point.
            bool twoPoints = kind == "Point" || kind == "Offset";
            switch (kind)
            {
                case "Point": _measure.MeasurePoint(true); break;
                case "Offset": _measure.MeasureOffset(true); break;
                case "Floor": _measure.MeasureFloor(true); break;
                case "Position": _measure.MeasurePosition(true); break;
            }
            var a = new Vector3(0.4f, 0.4f, -0.5f);
            PullTriggerFromTo(a, twoPoints ? new Vector3(-0.4f, -0.4f, -0.5f) : a);

            var ruler = _measure.GetComponentsInChildren<RulerLine>().Single();
            // The start snaps to the corner at y = 0.5, and the floor ruler's 500mm matches that
            // height of 0.5 m.
            Assert.Equal(label, Label(ruler));
            Assert.Equal(new Vector3(0.5f, 0.5f, -0.5f), ruler.AttachmentPointStart.position);

            Await(UndoManager.Instance.UndoAsync());
            FrameLoop.Step();
            Assert.Empty(_measure.GetComponentsInChildren<RulerLine>());
            Await(UndoManager.Instance.RedoAsync());
            FrameLoop.Step();
            var restored = _measure.GetComponentsInChildren<RulerLine>().Single();
            Assert.Equal(label, Label(restored));
            // Redo recreates the ruler with the same instance id, so the restored ruler is the
            // same ruler by id.
            Assert.Equal(ruler.InstanceId, restored.InstanceId);
            AssertNoExceptions();
        }

        [Fact]
        public void DeleteAllAsksFirstAndItsUndoBringsEveryRulerBack()
        {
            LoadScene();
            _measure.MeasureUnits(true);
            _measure.MeasurePoint(true);
            PullTriggerFromTo(new Vector3(0.4f, 0.4f, -0.5f), new Vector3(-0.4f, -0.4f, -0.5f));
            // The second ruler's ends snap 1 m apart in x and 0.2 m apart in y, so its length is
            // sqrt(1000² + 200²) = 1019.804mm.
            PullTriggerFromTo(new Vector3(0.4f, 1.05f, -0.5f), new Vector3(-0.4f, 0.95f, -0.5f));
            Assert.Equal(2, _measure.GetComponentsInChildren<RulerLine>().Length);

            // The menu's delete all: nothing goes until the question is answered.
            _measure.MeasureDeleteAll();
            Assert.Equal(2, _measure.GetComponentsInChildren<RulerLine>().Length);
            // Answering yes on the rig menu's question dialog carries out the delete. Undo then
            // brings both rulers back.
            _rig.Menu.QuestionDlg.Yes();
            FrameLoop.Step();
            Assert.Empty(_measure.GetComponentsInChildren<RulerLine>());

            Await(UndoManager.Instance.UndoAsync());
            FrameLoop.Step();
            // The labels are sorted because the order of the restored rulers is not asserted.
            Assert.Equal(new[] { "1019.804mm", "1414.214mm" }, _measure.GetComponentsInChildren<RulerLine>().Select(Label).OrderBy(l => l).ToArray());
            AssertNoExceptions();
        }

        [Fact]
        public void ARulerReleasedOffTheModelIsDiscardedAndSnapOffKeepsTheHitPoint()
        {
            LoadScene();
            _measure.MeasurePoint(true);
            // The end point at x = 3 misses the model, so no ruler remains and nothing is added to
            // undo.
            PullTriggerFromTo(new Vector3(0.4f, 0.4f, -0.5f), new Vector3(3f, 0.4f, -0.5f));
            Assert.Empty(_measure.GetComponentsInChildren<RulerLine>());
            Assert.Null(UndoManager.Instance.UndoAction);

            // Vertex snap off (the menu's toggle): the ends stay where the pointer hit.
            _measure.VertexSnap(false);
            PullTriggerFromTo(new Vector3(0.4f, 0.4f, -0.5f), new Vector3(-0.4f, 0.4f, -0.5f));
            var ruler = _measure.GetComponentsInChildren<RulerLine>().Single();
            // Without snapping, the ends equal the hit points to within 0.0001.
            Assert.True(Vector3.Distance(new Vector3(0.4f, 0.4f, -0.5f), ruler.AttachmentPointStart.position) < 1e-4f);
            Assert.True(Vector3.Distance(new Vector3(-0.4f, 0.4f, -0.5f), ruler.AttachmentPointEnd.position) < 1e-4f);
            AssertNoExceptions();
        }

        [Fact]
        public void ALocalRulerTakesTheIdAfterTheHighestIdReceivedFromTheSession()
        {
            LoadScene();
            _measure.MeasureUnits(true);
            // A ruler received from the session (as the network listener delivers it) with id 7; its ends are on
            // no part, so they are placed in the measurement's own space.
            _measure.MeasurementPointToPoint(7, new[]
            {
                new XRServer.StringVector3Struct { StringValue = "", VectorValue = new Vector3(0.5f, 2f, -0.5f) },
                new XRServer.StringVector3Struct { StringValue = "", VectorValue = new Vector3(-0.5f, 2f, -0.5f) },
            });
            FrameLoop.Step();
            // The received ruler's ends are 1 m apart in x at a height of 2, so its label reads
            // 1000mm.
            var received = _measure.GetComponentsInChildren<RulerLine>().Single();
            Assert.Equal(7, received.InstanceId);
            Assert.Equal("1000mm", Label(received));

            _measure.MeasurePoint(true);
            PullTriggerFromTo(new Vector3(0.4f, 0.4f, -0.5f), new Vector3(-0.4f, -0.4f, -0.5f));
            // The local ruler takes the next id after the received 7, so the ids are 7 and 8.
            Assert.Equal(new[] { 7, 8 }, _measure.GetComponentsInChildren<RulerLine>().Select(r => r.InstanceId).OrderBy(i => i).ToArray());
            AssertNoExceptions();
        }

        /// <summary>RulerDisplayManager's units and rounding: three places at most, no trailing zeros, scene units over the scale.</summary>
        [Theory]
        [InlineData(MeasurementUnitType.Millimeters, 1f, 1.5f, "1500mm")]
        [InlineData(MeasurementUnitType.Millimeters, 1f, 0.0012346f, "1.235mm")]
        [InlineData(MeasurementUnitType.Millimeters, 1f, 2f, "2000mm")]
        [InlineData(MeasurementUnitType.Inches, 1f, 0.0254f, "1in")]
        [InlineData(MeasurementUnitType.Inches, 1f, 0.5f, "19.685in")]
        [InlineData(MeasurementUnitType.Millimeters, 2f, 1f, "500mm")]
        [InlineData(MeasurementUnitType.Millimeters, 0f, 1f, "1000mm")]
        [InlineData(MeasurementUnitType.Millimeters, -4f, 0.25f, "250mm")]
        public void DistancesAreShownInTheChosenUnitRoundedToThreePlaces(MeasurementUnitType units, float scale, float value, string shown)
        {
            // Each case divides the value in metres by the scale, then multiplies by 1000 for
            // millimetres or divides by 0.0254 for inches, and rounds to three places. For
            // example, 0.5 / 0.0254 = 19.6850 shows as 19.685in, and 0.0012346 m = 1.2346 mm
            // rounds to 1.235mm. A scale of 0 or -4 leaves the value undivided, as the 1000mm and
            // 250mm cases show.
            var display = Make<RulerDisplayManager>();
            display.gameObject.SetActive(true);
            display.SetGlobalScale(scale);
            // DimensionUnits is static, so the unit chosen here stays set for whatever runs after
            // this case.
            MeasurementConfiguration.DimensionUnits = units;
            Assert.Equal(shown, display.GetDistanceString(value));
        }
    }
}
