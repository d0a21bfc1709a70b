/*
 * Sets up a start scene with a model view, a manipulation manager and handler, and a hand-built
 * manipulation box, then loads the generated pump model into the view's container. The tests drive
 * the box through the manager's toggle, the rig's pointer and trigger, the handler's constraint
 * hook and the undo manager. LoadScene keeps the scene object inactive while every handle, plane
 * and layer mask is wired by field name, and activates it only at the end. Each test calls
 * LoadScene first and ends by checking that no exception occurred.
 */
using System.Linq;
using Solrelia.ModelManipulation;
using UnityEngine;
using XR.Assembly;
using XR.UndoRedo;
using Xunit;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>Move the model with the manipulation box, from the menu's toggle, the pointer and the trigger.</summary>
    public class ManipulationTests : ToolsTest
    {
        PlayerRig _rig;
        LoadedModel _model;
        ManipulationManager _manager;
        ManipulationHandler _handler;
        /// <summary>
        /// The transform the box moves and turns. The model container and the box visuals both hang
        /// under it.
        /// </summary>
        Transform _modelView;

        /// <summary>A handle of the box: a small collider the pointer can select, of the given kind.</summary>
        ManipulationHandle Handle(Transform parent, string name, ManipulationHandle.HandleType type, int index = 0, bool cube = true)
        {
            // A cube primitive brings a collider and a mesh renderer, so the pointer can hit the
            // handle. With cube set to false, the object gets only an added mesh renderer.
            var go = cube ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject();
            go.name = name;
            go.transform.SetParent(parent, false);
            var handle = go.AddComponent<ManipulationHandle>();
            SetField(handle, "_manipulationHandler", _handler);
            SetField(handle, "_handleMeshRenderer", go.GetComponent<MeshRenderer>() ?? go.AddComponent<MeshRenderer>());
            // The type tells the handler which drag the handle starts. The index matches the
            // handle's position in the array Handles returns.
            SetField(handle, "_handleType", type);
            SetField(handle, "_handleIndex", index);
            Widgets(handle);
            return handle;
        }

        /// <summary>
        /// Makes count handles named name0, name1 and so on, with indexes 0 to count - 1, and
        /// returns their transforms in index order.
        /// </summary>
        Transform[] Handles(Transform parent, string name, ManipulationHandle.HandleType type, int count) =>
            Enumerable.Range(0, count).Select(i => Handle(parent, name + i, type, i).transform).ToArray();

        void LoadScene()
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            _rig = PlayerRig.Create();

            // The start scene's model view (the box turns and moves it), holding the model container and the box.
            var scene = new GameObject("StartScene");
            // The scene stays inactive until the end of LoadScene. Components added under it do
            // not run Awake or OnEnable before their fields are set.
            scene.SetActive(false);
            var modelViewObject = new GameObject("CADModelView");
            modelViewObject.transform.SetParent(scene.transform, false);
            Add<XR.CADModel.CADModelViewModel>(modelViewObject);
            _modelView = modelViewObject.transform;
            var container = new GameObject("ModelContainer").transform;
            container.SetParent(_modelView, false);

            _manager = new GameObject("ManipulationManager").AddComponent<ManipulationManager>();
            _manager.transform.SetParent(scene.transform, false);
            var handlerObject = new GameObject("ManipulationHandler");
            handlerObject.transform.SetParent(scene.transform, false);
            _handler = handlerObject.AddComponent<ManipulationHandler>();
            var sectionBox = handlerObject.AddComponent<SectionBoxUpdater>();
            // The box visuals sit under the model view, so they move with it.
            var visuals = new GameObject("ManipulationBoxVisuals").transform;
            visuals.SetParent(_modelView, false);
            var bounds = new GameObject("BoundsBox").transform;
            bounds.SetParent(visuals, false);
            // The single position handle is the box itself. The first test reads its scale after
            // the box is built around the model.
            var boxHandle = Handle(visuals, "BoxHandle", ManipulationHandle.HandleType.Position);
            SetField(_handler, "_manipulationManager", _manager);
            SetField(_handler, "_manipulationBoxVisuals", visuals.gameObject);
            SetField(_handler, "_manipulationBoxVisualsTransform", visuals);
            SetField(_handler, "BoundsBox", bounds);
            SetField(_handler, "BoxHandle", boxHandle.transform);
            // There are four handles per rotation axis, eight free-rotate handles and two per
            // orthogonal move axis. The constraint test reads the move-axis arrays back.
            SetField(_handler, "RotateXHandles", Handles(visuals, "RotateX", ManipulationHandle.HandleType.RotateX, 4));
            SetField(_handler, "RotateYHandles", Handles(visuals, "RotateY", ManipulationHandle.HandleType.RotateY, 4));
            SetField(_handler, "RotateZHandles", Handles(visuals, "RotateZ", ManipulationHandle.HandleType.RotateZ, 4));
            SetField(_handler, "FreeRotateHandles", Handles(visuals, "FreeRotate", ManipulationHandle.HandleType.FreeRotate, 8));
            SetField(_handler, "OrthogonalPosXHandles", Handles(visuals, "PositionX", ManipulationHandle.HandleType.OrthPositionX, 2));
            SetField(_handler, "OrthogonalPosYHandles", Handles(visuals, "PositionY", ManipulationHandle.HandleType.OrthPositionY, 2));
            SetField(_handler, "OrthogonalPosZHandles", Handles(visuals, "PositionZ", ManipulationHandle.HandleType.OrthPositionZ, 2));
            // Six sectioning handles and six section planes, one of each per side of the section
            // box, so the two arrays have the same length.
            var sectioningHandles = Handles(visuals, "Section", ManipulationHandle.HandleType.Sectioning, 6);
            var sectionPlanes = Enumerable.Range(0, 6).Select(i =>
            {
                var plane = new GameObject("SectionPlane" + i).transform;
                plane.SetParent(visuals, false);
                return plane;
            }).ToArray();
            var sectioningBox = new GameObject("SectioningBox").transform;
            sectioningBox.SetParent(visuals, false);
            SetField(_handler, "SectioningHandles", sectioningHandles);
            SetField(_handler, "SectionPlanes", sectionPlanes);
            SetField(_handler, "SectioningBox", sectioningBox.gameObject);
            // The section box: its six sides are the section planes, measured from the sectioning handles.
            SetField(sectionBox, "_sectioningBox", sectioningBox);
            SetField(sectionBox, "_sectioningBoxSides", sectionPlanes);
            SetField(sectionBox, "_sectioningBoxSideOrigins", sectioningHandles);
            SetField(_handler, "_sectionBoxUpdater", sectionBox);
            // These masks are looked up by layer name, so the CADModel, Ignore Raycast and Default
            // layers must exist in the project's layer settings.
            SetField(_handler, "_cadModelLayer", (LayerMask)LayerMask.GetMask("CADModel"));
            SetField(_handler, "_ignoreRaycastLayer", (LayerMask)LayerMask.GetMask("Ignore Raycast"));
            SetField(_handler, "LayerMask", (LayerMask)LayerMask.GetMask("Default", "CADModel"));
            Widgets(_handler);
            Widgets(sectionBox);
            SetField(_manager, "_manipulationHandler", _handler);
            SetField(_manager, "_sectionBoxUpdater", sectionBox);
            SetField(_manager, "_defaultParentTransform", _modelView);
            Widgets(_manager);
            // Activating the scene starts all its components together, with their references
            // already in place.
            scene.SetActive(true);

            // The model goes into the container under the model view. A frame then passes so the
            // loaded model's components start.
            _model = LoadModel(WritePumpGlb(DataPath), container);
            FrameLoop.Step();
        }

        [Fact]
        public void TheBoxHandleDraggedWithThePointerMovesTheModelAndUndoPutsItBack()
        {
            LoadScene();

            // Menu: the manipulation box (MenuRowNavigation's toggle).
            _manager.ToggleManipulationVisibility(true);
            // Turning the box on builds it around the model over frames, so the test waits until
            // the visuals are active.
            Assert.True(RunUntil(() => GetField<GameObject>(_handler, "_manipulationBoxVisuals").activeSelf, 2));
            Assert.True(_manager.ManipulationOn);
            var box = GetField<Transform>(_handler, "BoxHandle");
            Assert.True(box.localScale.x > 1f, "the box encloses the model");

            // Grab the box in front of the model, and pull it half a metre to the right.
            var grab = new Vector3(0f, 0.5f, box.position.z - box.lossyScale.z / 2f);
            _rig.Aim(grab);
            // The aim must land on the box handle itself, not on the model inside it.
            Assert.Same(box.gameObject, _rig.Right.Gaze.FocusedObject);
            var before = _modelView.position;
            _rig.RightTrigger(true);
            var right = _rig.Right.Root.transform;
            var distance = Vector3.Distance(right.position, grab);
            // With the trigger held, the right hand is turned toward a point half a metre right of
            // the grab point. Over three frames, the drag carries the model the same way.
            right.rotation = Quaternion.LookRotation(grab + Vector3.right * 0.5f - right.position);
            FrameLoop.Run(3);
            _rig.RightTrigger(false);
            FrameLoop.Step();

            var moved = _modelView.position - before;
            // The move is accepted between 0.4 and 0.6 on x, and y must equal zero to one decimal
            // place.
            Assert.True(moved.x > 0.4f && moved.x < 0.6f, "moved " + moved);
            Assert.Equal(0f, moved.y, 1);
            // Releasing the trigger records the move as an undo action. Undoing it returns the
            // model view to within 0.0001 of where it started.
            Assert.NotNull(UndoManager.Instance.UndoAction);

            Await(UndoManager.Instance.UndoAsync());
            FrameLoop.Step();
            Assert.True(Vector3.Distance(before, _modelView.position) < 1e-4f);
            AssertNoExceptions();
        }

        [Fact]
        public void AMoveLockInYHidesTheYHandlesAndLeavesTheZHandlesToDrag()
        {
            LoadScene();
            _manager.ToggleManipulationVisibility(true);
            Assert.True(RunUntil(() => GetField<GameObject>(_handler, "_manipulationBoxVisuals").activeSelf, 2));

            // The part may not move up or down: its Y handles go, its X and Z handles stay.
            var constraints = new TransformConstraints(_modelView.position, _modelView.rotation, _modelView.parent, _modelView.localPosition, _modelView.localRotation);
            // The constraint is built from the model view's current pose with Y movement locked.
            // The handler must hide the Y move handles and keep the X and Z ones active.
            constraints.ConstrainYAxisManipulation(true);
            _handler.OnConstraintChange(constraints);
            Assert.All(GetField<Transform[]>(_handler, "OrthogonalPosYHandles"), h => Assert.False(h.gameObject.activeSelf));
            Assert.All(GetField<Transform[]>(_handler, "OrthogonalPosZHandles"), h => Assert.True(h.gameObject.activeSelf));
            Assert.All(GetField<Transform[]>(_handler, "OrthogonalPosXHandles"), h => Assert.True(h.gameObject.activeSelf));
            AssertNoExceptions();
        }

        [Fact]
        public void TheBoxTurnedOffWhileItIsBeingBuiltHidesAndCanBeTurnedOnAgain()
        {
            LoadScene();

            // The toggle on, and off again before the box is built.
            _manager.ToggleManipulationVisibility(true);
            // Right after the toggle the box is still being built, so the next toggle lands during
            // that build.
            Assert.True(_handler.ProcessingEncapsulate);
            _manager.ToggleManipulationVisibility(false);
            Assert.True(RunUntil(() => !_handler.ProcessingEncapsulate, 2));
            var visuals = GetField<GameObject>(_handler, "_manipulationBoxVisuals");
            // Once the build finishes, the off toggle wins and the visuals stay hidden.
            Assert.False(visuals.activeSelf);

            // The toggle on again: the box is built and shown.
            _manager.ToggleManipulationVisibility(true);
            // The next on toggle must still build and show the box, so the interrupted build must
            // not block a later one.
            Assert.True(RunUntil(() => visuals.activeSelf && !_handler.ProcessingEncapsulate, 2));
            AssertNoExceptions();
        }
    }
}
