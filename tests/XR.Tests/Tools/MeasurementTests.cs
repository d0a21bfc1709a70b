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
    /// <summary>J1: measure with the rulers, from the measure menu's toggles, the pointer and the trigger.</summary>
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
            var root = PrefabObject(rulerType + "Ruler");
            var ruler = root.AddComponent<RulerLine>();
            var axis = new GameObject("Axis").transform;
            axis.SetParent(root.transform, false);
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
            bar.SetParent(axis, false);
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

            ToolsScene.SetField(ruler, "rulerType", System.Enum.Parse(typeof(RulerLine).GetNestedType("RulerType", System.Reflection.BindingFlags.NonPublic), rulerType));
            SetField(ruler, "_rulerLine", bar);
            SetField(ruler, "_rulerLineStartNode", End("Start"));
            if (rulerType == "PointToPoint" || rulerType == "Offset") SetField(ruler, "_rulerLineEndNode", End("End"));
            SetField(ruler, "rulerText", text);
            SetField(ruler, "_draggableAnnotationHandler", label);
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
            var snapIndicator = new GameObject("VertexSnapIndicator");
            snapIndicator.transform.SetParent(_measure.transform, false);
            snapIndicator.AddComponent<LineRenderer>();
            // The indicator's sphere is only drawn: it has no collider for the pointer to hit.
            var snapSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.DestroyImmediate(snapSphere.GetComponent<Collider>());
            snapSphere.transform.SetParent(snapIndicator.transform, false);
            SetField(_measure, "vertexSnapIndicator", snapIndicator);
            LayerMask cadModel = LayerMask.GetMask("CADModel");
            SetField(_measure, "measureCompatibleLayers", cadModel);
            SetField(_measure, "measurementLayer", (LayerMask)LayerMask.GetMask("Measurement"));
            SetField(_measure, "_CADModelLayer", cadModel);
            Widgets(_measure);
            _measure.gameObject.SetActive(true);

            var container = new GameObject("ModelContainer").transform;
            _model = LoadModel(WritePumpGlb(DataPath), container);
            hideShow.SetInitialInstances(_model.Components);
            FrameLoop.Step();
        }

        void PullTriggerFromTo(Vector3 from, Vector3 to)
        {
            _rig.Aim(from);
            _rig.RightTrigger(true);
            _rig.Aim(to);
            _rig.Aim(to);
            _rig.RightTrigger(false);
            FrameLoop.Step();
        }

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
            Assert.Equal(new Vector3(0.5f, 0.5f, -0.5f), ruler.AttachmentPointStart.position);
            Assert.Equal(new Vector3(-0.5f, -0.5f, -0.5f), ruler.AttachmentPointEnd.position);
            Assert.Same(_model.Part("MESH_Body"), ruler.AttachmentPointStart.parent);
            Assert.Equal("1414.214mm", Label(ruler));
            Assert.Equal("Point to point", UndoManager.Instance.UndoAction.ShortDescription);

            // Inches, from the units toggle.
            _measure.MeasureUnits(false);
            FrameLoop.Step();
            Assert.Equal("55.678in", Label(ruler));

            // Undo takes the ruler away; redo puts it back on the same part.
            UndoManager.Instance.UndoAsync().Wait();
            FrameLoop.Step();
            Assert.Empty(_measure.GetComponentsInChildren<RulerLine>());
            UndoManager.Instance.RedoAsync().Wait();
            FrameLoop.Step();
            var restored = _measure.GetComponentsInChildren<RulerLine>().Single();
            Assert.Equal(new Vector3(0.5f, 0.5f, -0.5f), restored.AttachmentPointStart.position);
            Assert.Equal("55.678in", Label(restored));
            AssertNoExceptions();
        }
    }
}
