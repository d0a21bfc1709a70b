/*
 * Builds a small layout scene and drives the line manager the way an equipped sealer tool would.
 * The scene has a component root wired to its reset manager, a tool manager holding the line
 * parent, a line manager with its materials and marker prefabs, and a nozzle ahead of the right
 * controller. Stroke moves the pressed right controller a fixed step each frame. The tests check
 * the drawn line, saving and reloading it through a layout package, the mesh shape of ribbon and
 * square lines, and lines built from segments received with a client id, including erasing them.
 */
using System.IO;
using System.Linq;
using MeshLineRenderer;
using UnityEngine;
using XR.ProductionLayout;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>A tool line drawn with the right trigger is kept in the layout (toolLines.xml) and drawn again when the layout is opened.</summary>
    public class ToolLinesTests : EngineTest
    {
        readonly XRRig _rig;
        readonly Transform _lineParent;
        readonly DrawMeshLineManager _lines;
        readonly Transform _rayOrigin;

        public ToolLinesTests()
        {
            _rig = new XRRig();
            _rig.AddPointers().AddControllers();

            // The layout scene: the component root, the tool manager's line parent, the line manager.
            var components = new GameObject("Components");
            // The root starts inactive, so Unity doesn't run Awake on the components added below
            // until it is activated, which lets the reset manager be wired in first.
            components.SetActive(false);
            SetField(components.AddComponent<ComponentManager>(), "_resetManager", components.AddComponent<ResetComponentManager>());
            var toolManager = Make<ToolManager>();
            _lineParent = new GameObject("SealerGunLines").transform;
            SetField(toolManager, "_sealerGunLineParent", _lineParent);
            _lines = Make<DrawMeshLineManager>();
            SetField(_lines, "_lineRendererMaterial", new Material(Shader.Find("Unlit/Color")));
            SetField(_lines, "_splineLineRendererMaterial", new Material(Shader.Find("Universal Render Pipeline/Lit")));
            foreach (var marker in new[] { "_triangleLineMarker", "_squareLineMarker", "_circleLineMarker" })
                SetField(_lines, marker, Prefabs.Make<MeshRenderer>(marker).gameObject);
            // The equipped tool's nozzle, ahead of the right controller.
            _rayOrigin = new GameObject("Nozzle").transform;
            // Passing false keeps the local position, so the nozzle stays 0.1 m ahead of the
            // controller as it moves.
            _rayOrigin.SetParent(_rig.Right.Object.transform, false);
            _rayOrigin.localPosition = new Vector3(0, 0, 0.1f);

            // The layout is still loading as its scene starts.
            ApplicationManager.Instance.SetEverythingLoaded(false);
            _rig.Wake();
            // The root is activated only after the rig is awake, so its components wake into a
            // scene whose controllers already exist.
            components.SetActive(true);
            // One frame lets the newly active components run Start.
            FrameLoop.Step();

            // What ToolManager does as it starts and a sealer tool is equipped.
            _lines.Initialise(toolManager);
            _lines.SetActiveState(true);
            _lines.SetRayOrigin(_rayOrigin);
            _lines.SetWidth(0.02f);
            _lines.SetColour(Color.red);
            _lines.SetSelectedLineType(LineType.Square);
            _lines.gameObject.SetActive(true);
        }

        public override void Dispose()
        {
            // The rig is released before the base teardown.
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>A stroke of the right trigger, 0.4 m to the right in 20 frames.</summary>
        void Stroke()
        {
            _rig.Right.Press(_rig.Right.Trigger);
            // The frame after the press records the stroke's starting point.
            FrameLoop.Step();
            for (int i = 1; i <= 20; i++)
            {
                // 20 steps of 0.02 m give 0.4 m in total, and with the starting point that makes
                // 21 points.
                _rig.Right.Object.transform.localPosition += new Vector3(0.02f, 0, 0);
                FrameLoop.Step();
            }
            _rig.Right.Release(_rig.Right.Trigger);
            FrameLoop.Step();
        }

        [Fact]
        public void AStrokeOfTheTrigger_DrawsALine_ThatTheSavedLayoutDrawsAgain()
        {
            Stroke();

            var drawn = Assert.Single(_lineParent.GetComponentsInChildren<MeshLineRenderer.MeshLineRenderer>());
            Assert.Equal(21, drawn.Points.Length);
            // The span is compared to 4 decimal places, which allows for float sums of 0.02.
            Assert.Equal(0.4f, drawn.Points[20].x - drawn.Points[0].x, 4);
            Assert.True(drawn.GetComponent<MeshFilter>().mesh.vertices.Length > 0);
            Assert.Equal(Color.red, drawn.Colour);

            // Saved into the layout package, and read back as the layout loader reads it.
            var saved = _lines.SaveToolLinesToLayout();
            string package = Path.Combine(DataPath, "layout.exp");
            File.WriteAllBytes(package, new SaveLayout().SaveToZipBytes(new Layout(), null, saved));
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(package, out _));
            var line = Assert.Single(loader.ToolMeshLines.Lines);
            // The stored line keeps the selected type, the width set in the constructor, and
            // EndSegment true for a finished stroke.
            Assert.Equal((LineType.Square, 0.02f, true), (line.LineType, line.Width, line.EndSegment));

            // Opening the layout again: the lines are drawn once everything has loaded.
            _lines.EraseLines();
            // Erasing takes effect over a frame, so the step comes before the check.
            FrameLoop.Step();
            Assert.Empty(_lineParent.GetComponentsInChildren<MeshLineRenderer.MeshLineRenderer>());
            _lines.LoadToolLinesFromLayout(loader.ToolMeshLines);
            FrameLoop.Run(5);
            // After 5 frames nothing is drawn yet, because loading waits until everything is
            // marked as loaded.
            Assert.Empty(_lineParent.GetComponentsInChildren<MeshLineRenderer.MeshLineRenderer>());
            ApplicationManager.Instance.SetEverythingLoaded(true);
            FrameLoop.Run(10);

            var redrawn = Assert.Single(_lineParent.GetComponentsInChildren<MeshLineRenderer.MeshLineRenderer>());
            // The points are compared as formatted strings, so float differences smaller than the
            // printed precision don't fail the test.
            Assert.Equal(drawn.Points.Select(p => p.ToString()), redrawn.Points.Select(p => p.ToString()));
            Assert.Equal(Color.red, redrawn.Colour);
            Assert.Equal(LineType.Square, redrawn.LineType);
        }
    
        /// <summary>The ribbon stays a flat strip of quads; a square line is extruded along its stroke with four sides.</summary>
        [Fact]
        public void ARibbonStroke_IsAFlatStrip_AndASquareStroke_IsExtrudedWithFourSides()
        {
            _lines.SetSelectedLineType(LineType.FlatRibbon);
            Stroke();
            _lines.SetSelectedLineType(LineType.Square);
            Stroke();

            // The lines come back in child order, and the ribbon was drawn first.
            var (ribbon, square) = (Drawn()[0], Drawn()[1]);
            Assert.Equal((LineType.FlatRibbon, LineType.Square), (ribbon.LineType, square.LineType));
            Assert.Null(ribbon.GetComponent<UnityEngine.Splines.SplineExtrude>());
            Assert.Equal(4 * ribbon.Points.Length, ribbon.GetComponent<MeshFilter>().sharedMesh.vertices.Length); // each side, front and back
            Assert.Equal(4, square.GetComponent<UnityEngine.Splines.SplineExtrude>().Sides);
            Assert.NotEmpty(square.GetComponent<MeshFilter>().sharedMesh.vertices);
        }

        MeshLineRenderer.MeshLineRenderer[] Drawn() => _lineParent.GetComponentsInChildren<MeshLineRenderer.MeshLineRenderer>();

        /// <summary>
        /// Each x becomes a point at y 1, z 0.5, encoded as a square line of width 0.03; final
        /// marks the last segment of a line.
        /// </summary>
        Vector3[] Segment(Color colour, bool final, params float[] xs)
            => _lines.EncodeLineSegmentData(xs.Length, xs.Select(x => new Vector3(x, 1f, 0.5f)).ToList(), LineType.Square, colour, 0.03f, final);

        [Fact]
        public void SegmentsFromTheSession_CarryTheirColourAsRGB_AndAnErasedLineTakesNoLateSegments()
        {
            // Marking everything as loaded lets received segments draw without waiting.
            ApplicationManager.Instance.SetEverythingLoaded(true);

            // Segments that share client id 7 build one line: two points in an open segment, then
            // a third in the final one.
            _lines.ReceiveSegment(7, Segment(new Color(1f, 0.5f, 0f, 0.2f), false, 0.1f, 0.2f));
            _lines.ReceiveSegment(7, Segment(new Color(1f, 0.5f, 0f, 0.2f), true, 0.3f));
            FrameLoop.Run(10);
            var line = Assert.Single(Drawn());
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, line.Points.Select(p => p.x));
            // Alpha 0.2 is not carried, so it arrives as 1, and green 0.5 arrives as 127/255.
            Assert.Equal(new Color(1f, 127f / 255f, 0f, 1f), line.Colour);
            Assert.Equal(0.03f, line.Width);

            _lines.EraseClientLine(7);
            FrameLoop.Step();
            Assert.Empty(Drawn());
            // A segment that arrives for an erased id draws nothing and, as the null save shows,
            // leaves no line to store.
            _lines.ReceiveSegment(7, Segment(Color.blue, true, 0.4f, 0.5f));
            FrameLoop.Run(10);
            Assert.Empty(Drawn());
            Assert.Null(_lines.SaveToolLinesToLayout());

            // Forgetting id 7 clears its erased state, so a new segment with that id starts a
            // fresh blue line.
            _lines.RemoveAndForgetLine(7);
            _lines.ReceiveSegment(7, Segment(Color.blue, true, 0.4f, 0.5f));
            FrameLoop.Run(10);
            Assert.Equal(Color.blue, Assert.Single(Drawn()).Colour);
        }
    }
}
