/*
 * Tests surface-to-surface alignment of production-layout parts, each on a fresh XRRig that is
 * disposed with the test. Setup wakes the rig, the hand menus, the component manager, the
 * alignment managers and the CoreUI minimap; Faces then gives each part its alignment faces, and
 * Face picks one by index. The alignment tests switch alignment on, nominate a face to align to
 * and then a face to move, and run ConfirmAlignment until its callback fires, checking positions,
 * materials, part status and the undo step. The distance test adds the ruler prefab and checks
 * where a ruler's label stands relative to the camera.
 */
using Solrelia.Alignment;
using UnityEngine;
using UnityEngine.UI;
using XR.ProductionLayout;
using XR.UndoRedo;
using Xunit;
using static XR.Tests.SolreliaFeatures.ScenePieces;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Align one layout part's face onto another's (surface-to-surface alignment).</summary>
    public class AlignmentTests : EngineTest
    {
        /// <summary>
        /// Made in the constructor, so each test, which xUnit runs on a new instance, starts on its
        /// own rig.
        /// </summary>
        readonly XRRig _rig;

        public AlignmentTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>The layout's alignment managers with their surface prefabs and materials.</summary>
        AlignmentManager AddAlignment(Material defaultMaterial, out Material selected, out Material alignable)
        {
            var go = Child(_rig.Root, "Alignment");
            var manager = go.AddComponent<AlignmentManager>();
            var surface = Child(null, "Alignable Surface");
            // The surface prefab is kept inactive while its face and quad are added, so the face
            // does not wake before its mesh renderer is set; it is then switched on again.
            surface.SetActive(false);
            var face = surface.AddComponent<AlignableSurface>();
            var quad = Child(surface, "Quad");
            quad.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.01f);
            SetField(face, "_meshRenderer", quad.AddComponent<MeshRenderer>());
            surface.SetActive(true);
            SetField(manager, "alignableSurfacePrefab", surface);
            SetField(manager, "defaultMaterial", defaultMaterial);
            // The selected and alignable materials are handed back so the tests can check a face's
            // material by reference; the locked one is checked by its name.
            SetField(manager, "alignmentSelectedMaterial", selected = new Material(defaultMaterial) { name = "Selected" });
            SetField(manager, "alignableSelectedMaterial", alignable = new Material(defaultMaterial) { name = "Alignable" });
            SetField(manager, "alignmentLockedMaterial", new Material(defaultMaterial) { name = "Locked" });
            SetField(manager, "_exclusiveAlignmentToggle", Add<Toggle>(go, "Alignment Toggle"));
            var snapping = go.AddComponent<AlignmentSnappingManager>();
            var plane = Child(null, "Snapping Plane");
            plane.AddComponent<MeshRenderer>();
            // The snapping plane has only a renderer and stays inactive; the distance test gives
            // it a collider of its own.
            plane.SetActive(false);
            SetField(snapping, "SnappingPlane", plane);
            return manager;
        }

        /// <summary>Gives a loaded part its six alignment faces, as the layout loader does for every part.</summary>
        static AlignableObject Faces(ComponentInstance part)
        {
            // The part's first child is its mesh; the faces are generated from it and sit under
            // it, where Face looks for them.
            var mesh = part.transform.GetChild(0).gameObject;
            var alignable = mesh.AddComponent<AlignableObject>();
            alignable.GenerateAlignmentSurfaces(mesh);
            return alignable;
        }

        /// <summary>
        /// Includes inactive faces, which stay hidden while alignment is off; the index follows
        /// hierarchy order, in which the tests take 3 as a part's top and 2 as its bottom.
        /// </summary>
        static AlignableSurface Face(AlignableObject alignable, int side) => alignable.GetComponentsInChildren<AlignableSurface>(true)[side];

        /// <summary>The layout with its component and alignment managers, beside the CoreUI scene's minimap.</summary>
        (AlignmentManager, XR.ProductionLayout.ComponentManager, Material, Material, Material) Setup()
        {
            var material = new Material(Shader.Find("Standard")) { name = "Default" };
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            var components = LayoutPieces.AddComponentManager(_rig);
            var alignment = AddAlignment(material, out var selected, out var alignable);
            var minimapRoot = Child(null, "CoreUI");
            // The minimap's root stays inactive while its panels and minimap are built, and wakes
            // only after the rig and the hand menus have woken.
            minimapRoot.SetActive(false);
            Panels(minimapRoot);
            var minimap = Minimap(minimapRoot, out _);
            _rig.Wake();
            menus.Wake();
            minimapRoot.SetActive(true);
            FrameLoop.Step();
            minimap.Initialise();
            return (alignment, components, material, selected, alignable);
        }

        /// <summary>
        /// The distance tool's ruler prefab (a line between two caps under its pivot, and a label canvas) and the
        /// ruler display settings, as the layout scene holds them.
        /// </summary>
        void AddDistanceRulers()
        {
            var holder = Child(null, "Prefabs");
            // The holder stays inactive so the ruler prefab inside it never wakes; the distance
            // behaviour is given the prefab's ruler component.
            holder.SetActive(false);
            var prefab = Child(holder, "Alignment Distance Ruler");
            var ruler = prefab.AddComponent<AlignmentDistanceRuler>();
            var pivot = Child(prefab, "Line Pivot");
            SetField(ruler, "rulerLine", Child(pivot, "Line").transform);
            SetField(ruler, "rulerStart", Child(pivot, "Start Cap").transform);
            SetField(ruler, "rulerEnd", Child(pivot, "End Cap").transform);
            var canvas = Child(prefab, "Text Canvas");
            // Adding a RectTransform replaces the plain Transform, so the label canvas and its
            // text are UI objects.
            canvas.AddComponent<RectTransform>();
            SetField(ruler, "TextCanvas", canvas.transform);
            var text = Child(canvas, "Distance");
            text.AddComponent<RectTransform>();
            SetField(ruler, "RulerText", text.AddComponent<TMPro.TextMeshProUGUI>());
            var distance = Add<AlignmentDistanceBehaviour>(_rig.Root, "Alignment Distance");
            SetField(distance, "AlignmentDistanceRuler", ruler);
            // A mask of -1 has every bit set, so the distance behaviour's layer mask takes in all
            // layers.
            SetField(distance, "alignmentLayerMask", (LayerMask)(-1));
            Add<XR.Measurement.RulerDisplayManager>(_rig.Root, "Ruler Display");
        }

        [Fact]
        public void ADistanceRulersLabelStandsOffItsLineTowardTheViewer()
        {
            var (_, components, _, _, _) = Setup();
            AddDistanceRulers();
            AlignmentSnappingManager.Instance.GetSnappingPlane().AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.01f);
            // The crate is 1 m wide and centred at x 0, the table 1 m wide at x 1.3: the crate's
            // right face is at x 0.5 and the table's left face at x 0.8, so they are 0.3 m apart.
            var crate = LayoutPieces.AddPart(components, "Crate", new Vector3(1, 1, 1), new Vector3(0, 0.5f, 2), 1);
            Faces(LayoutPieces.AddPart(components, "Table", new Vector3(1, 1, 1), new Vector3(1.3f, 0.5f, 2), 2));
            var node = crate.transform.GetChild(0).gameObject;
            var rulers = node.AddComponent<ModelRulerManager>();
            rulers.SetAlignableObjectReference(Faces(crate));
            FrameLoop.Step();

            // The crate's rulers shown: the one to the table, 0.3 m from the crate's right face.
            rulers.EnableRulers();
            FrameLoop.Step();
            var ruler = rulers.GetAlignmentDistanceRulers()[0];
            Assert.True(ruler.GetVisibility());
            Assert.InRange(ruler.GetDistance(), 0.29f, 0.31f);
            // The label's canvas must be more than 0.05 m nearer the camera than the line's
            // midpoint.
            var middle = (ruler.GetStartPosition() + ruler.GetEndPosition()) / 2;
            var label = ruler.GetTextTransform().parent.position;
            var eye = _rig.Camera.transform.position;
            Assert.True(Vector3.Distance(eye, label) < Vector3.Distance(eye, middle) - 0.05f, "label at " + label + ", line centre " + middle);
        }

        [Fact]
        public void PickingTheTableTopThenTheCratesBottomAndConfirmingSetsTheCrateOnTheTableWithAnUndoStep()
        {
            var (alignment, components, material, selected, alignable) = Setup();
            // The table is 2 m square and 1 m high at y 0.5, so its top is at y 1; the 1 m crate
            // at y 2 has its bottom at y 1.5.
            var table = LayoutPieces.AddPart(components, "Table", new Vector3(2, 1, 2), new Vector3(0, 0.5f, 0), 1);
            var crate = LayoutPieces.AddPart(components, "Crate", new Vector3(1, 1, 1), new Vector3(3, 2, 1), 2);
            var tableFaces = Faces(table);
            var crateFaces = Faces(crate);

            // Alignment on: every part shows its faces.
            alignment.BeginAlignment();
            Assert.True(alignment.AlignmentActive);
            Assert.True(Face(crateFaces, 2).gameObject.activeInHierarchy);

            // The table's top face is the one to align to; the crate's bottom face is the one to move.
            alignment.ToggleNominateAlignmentSurface();
            Face(tableFaces, 3).OnSelect();
            Assert.Same(selected, Face(tableFaces, 3).GetSurfaceRenderer().sharedMaterial);
            // Once the table's top is chosen, its other faces are hidden.
            Assert.False(Face(tableFaces, 0).gameObject.activeSelf);
            alignment.ToggleNominateAlignableSurface();
            Face(crateFaces, 2).OnSelect();
            Assert.Same(alignable, Face(crateFaces, 2).GetSurfaceRenderer().sharedMaterial);

            bool done = false;
            // ConfirmAlignment is a coroutine that calls back when it finishes; it runs on the
            // manager until the callback sets done, within a limit of 2.
            alignment.StartCoroutine(alignment.ConfirmAlignment(() => done = true));
            // Setting the crate's bottom at y 1.5 onto the table top at y 1 lowers it by 0.5, to
            // (3, 1.5, 1), with x and z unchanged; the table does not move.
            Assert.True(RunUntil(() => done, 2));

            // The crate now stands on the table top, where it was over the floor plan.
            Assert.True((crate.transform.position - new Vector3(3, 1.5f, 1)).magnitude < 1e-5f, "crate at " + crate.transform.position);
            Assert.Equal(new Vector3(0, 0.5f, 0), table.transform.position);
            // The crate is recorded as moved in the layout data, and the move is the undo
            // manager's latest action.
            Assert.Equal(ComponentStatus.Moved, components.GetLayoutData(crate.gameObject).Status);
            Assert.IsType<AlignmentAction>(UndoManager.Instance.UndoAction);
            // The choice is cleared for the next alignment.
            Assert.Same(material, Face(crateFaces, 2).GetSurfaceRenderer().sharedMaterial);

            alignment.EndAlignment();
            Assert.False(alignment.AlignmentActive);
            Assert.False(Face(crateFaces, 2).gameObject.activeInHierarchy);
        }
    
        [Fact]
        public void ALockedPartCannotBeChosenToMoveSoConfirmingChangesNothing()
        {
            var (alignment, components, material, _, _) = Setup();
            var table = LayoutPieces.AddPart(components, "Table", new Vector3(2, 1, 2), new Vector3(0, 0.5f, 0), 1);
            var crate = LayoutPieces.AddPart(components, "Crate", new Vector3(1, 1, 1), new Vector3(3, 2, 1), 2, ComponentType.Locked);
            var tableFaces = Faces(table);
            var crateFaces = Faces(crate);
            alignment.BeginAlignment();

            alignment.ToggleNominateAlignmentSurface();
            Face(tableFaces, 3).OnSelect();
            alignment.ToggleNominateAlignableSurface();
            Face(crateFaces, 2).OnSelect();
            // Choosing a locked part's face shows it in the locked material instead of the
            // alignable one.
            Assert.NotSame(material, Face(crateFaces, 2).GetSurfaceRenderer().sharedMaterial);
            Assert.Equal("Locked", Face(crateFaces, 2).GetSurfaceRenderer().sharedMaterial.name);

            bool done = false;
            alignment.StartCoroutine(alignment.ConfirmAlignment(() => done = true));
            Assert.True(RunUntil(() => done, 2));
            // Confirming still completes, but the crate stays where it was and no undo step is
            // recorded.
            Assert.Equal(new Vector3(3, 2, 1), crate.transform.position);
            Assert.Null(UndoManager.Instance.UndoAction);
        }
    }
}
