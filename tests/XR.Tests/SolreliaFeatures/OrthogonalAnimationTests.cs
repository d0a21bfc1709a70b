using System;
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using UnityEngine;
using UnityEngine.Animations;
using Xunit;
using Xunit.Abstractions;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.ModelLoad;
using XR.ProductionLayout;
using XR.Tests.GuidesLayoutMultiUser;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Orthogonal (start-to-end linear) part animations, set up in the path analysis panel and played alongside path recording.</summary>
    public class OrthogonalAnimationTests : SceneTest
    {
        public OrthogonalAnimationTests(ITestOutputHelper output) : base(output) { }

        OrthogonalAnimationManager _animations;
        PathAnalysisPanel _panel;
        PathAnalysisOrthogAnimModeInterface _page;
        ComponentManager _components;
        OrthogonalAnimationManipulationHandler _box;

        /// <summary>
        /// The layout scene's path analysis and animation parts over a web service from before licence features
        /// (which licenses time and motion), woken as the layout behaviour wakes them.
        /// </summary>
        void BuildLayoutScene()
        {
            StartWebService();
            LicensingManager.Instance.RefreshClientFunctionality();
            Assert.True(RunUntil(() => !LicensingManager.Instance.IsProcessingClientFunctionalities, 10));
            SetStatic(typeof(TimeAndMotionLicenseManager), "_instance", Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));

            BuildRig();
            // The interaction menu shows when the mode takes it over: it fades its canvas in and out, and links the
            // controller canvas's diagnostics panel.
            var menu = InteractionMenuManager.Instance;
            GetField<GameObject>(menu, "_interactionMenuCanvasGO").AddComponent<CanvasGroup>();
            SetField(menu, "_fadeInCurve", AnimationCurve.Linear(0, 0, 1, 1));
            SetField(menu, "_fadeOutCurve", AnimationCurve.Linear(0, 1, 1, 0));
            StandbyWired<ControllerCanvasManager>();
            SetField(StandbyWired<InteractionMenuLayoutManager>(), "_activeActionKey", "LayoutActiveActions");
            StandbyWired<LayoutBehaviour>();
            StandbyWired<NavigationBehaviour>();
            StandbyWired<MenuRowLayoutManipulate>();
            var manageRow = StandbyWired<MenuRowLayoutManage>();
            var tabletop = GetField<InteractionMenuToggle>(manageRow, "_tabletopViewToggle");
            // The menu row's tabletop toggle, as the menu prefab holds it (a toggle in a canvas group).
            tabletop.gameObject.AddComponent<UnityEngine.UI.Toggle>();
            tabletop.gameObject.AddComponent<CanvasGroup>();
            tabletop.Initialise();
            AddWired<GlobalMaterialsManager>(("PulseCurve", AnimationCurve.Linear(0, 0, 1, 1)));
            Add<LibraryManager>();
            Add<AssemblyDictionary>();
            // The navigation manager builds its walkable mesh into its first child.
            var navigation = Make<NavigationManager>();
            var navigationMesh = new GameObject("Navigation Mesh");
            navigationMesh.transform.SetParent(navigation.transform, false);
            navigationMesh.AddComponent<MeshFilter>();
            navigationMesh.AddComponent<MeshCollider>();
            navigation.gameObject.SetActive(true);
            _components = AddWired<ComponentManager>(("_resetManager", Add<ResetComponentManager>()));

            var pathAnalysis = Wired<PathAnalysisManager>(null, ("_recordingManager", AddWired<PathRecordingManager>()));
            pathAnalysis.Panel.gameObject.AddComponent<RectTransform>(); // a panel of the layout's UI
            // The animation's manipulation box: its visuals (handles) under the box root that carries the parts.
            var boxVisuals = new GameObject("Box Visuals");
            boxVisuals.transform.SetParent(Go("Orthogonal Manipulation Box").transform, false);
            _box = AddWired<OrthogonalAnimationManipulationHandler>(("_manipulationBoxVisualsTransform", boxVisuals.transform));
            _animations = AddWired<OrthogonalAnimationManager>(("_manipulationHandler", _box));
            pathAnalysis.EnsureInstance();
            pathAnalysis.Initialise();
            _animations.Initialise();
            _panel = pathAnalysis.Panel;
            _page = GetField<PathAnalysisOrthogAnimModeInterface>(_panel, "_orthogAnimPage");
            // The mode's page is a page of the panel, which it sends back to (e.g. to start recording).
            SetField(_page, "_mainPanel", _panel);
        }

        /// <summary>
        /// A one-part model loaded into the layout: its mesh node bound to the model's assembly, then added to the
        /// layout as a movable component and placed.
        /// </summary>
        ComponentInstance AddLoadedPart(string name, Vector3 position, int instanceId)
        {
            var definition = new AssemblyDefinition(name);
            definition.AddNode(name, name, new string[0]);
            var container = new GameObject(name);
            var mesh = new GameObject(name + " Mesh");
            mesh.transform.SetParent(container.transform, false);
            mesh.AddComponent<MeshRenderer>();
            var node = mesh.AddComponent<MeshNodeViewModel>();
            node.RendererBounds = node.MeshBounds = new Bounds(Vector3.zero, Vector3.one);
            var file = new CADFile { Name = name, Id = Guid.NewGuid() };
            new CADAssembly(definition).AssignMonoBehaviours(container, file, instanceId);
            _components.Add(container, file, new LayoutComponent { Type = ComponentType.Movable }, instanceId, false);
            container.transform.position = position;
            return container.GetComponent<ComponentInstance>();
        }

        /// <summary>
        /// Sets up the part's animation on the mode's page as the user does: chooses to set one up, picks the part
        /// (as the layout's pointer selection hands it over), drags it to its start and confirms, drags it to its
        /// end and confirms (it goes back to its start), then sets whether it starts with a path recording and
        /// confirms the settings with the default speed.
        /// </summary>
        OrthogonalAnimationComponent SetUpAnimation(ComponentInstance part, Vector3 start, Vector3 end, bool startOnPathStart = true)
        {
            _page.OnSelectComponentModeButtonPressed();
            _animations.ComponentPartSelected(part);
            Assert.Equal(OrthogAnimState.SetStartPosition, _animations.OrthogonalAnimationState);
            part.transform.position = start;
            _page.OnConfirmComponentStartPosition();
            // The end is dragged in the manipulation box, once it is built round the part.
            Assert.True(RunUntil(() => !_box.ProcessingEncapsulate, 5));
            part.transform.position = end;
            _page.OnConfirmEndPositionButtonPressed();
            Assert.Equal(start, part.transform.position);
            _page.OnStartOnPathStartValueToggled(startOnPathStart);
            var animation = _animations.CurrentComponent;
            _page.OnConfirmSettingsButtonPressed();
            Assert.Equal(OrthogAnimState.EndConfirmationMode, _animations.OrthogonalAnimationState);
            return animation;
        }

        [Fact]
        public void APartSetUpWithAStartAndAnEndMovesFromStartToEndOverItsTimeWhenAllAnimationsPlay()
        {
            BuildLayoutScene();
            var part = AddLoadedPart("Press", new Vector3(2, 0, 1), 1);
            _panel.OnEnterOrthogonalAnimationModeButtonPressed();
            Assert.True(RunUntil(() => _animations.InOrthogonalAnimationMode, 5));

            // A 1.5 m move at the default speed of 0.5 m/s takes 3 s.
            var animation = SetUpAnimation(part, new Vector3(0, 0, 1), new Vector3(1.5f, 0, 1));
            Assert.Equal(animation, Assert.Single(_animations.ActiveOrthogonalAnimations));
            Assert.Equal(3f, animation.TargetTime, 3);

            // Play all: after 1.5 s the part is half way; it reaches its end at 3 s, then (looping) starts again.
            _animations.PlayAllAnimations();
            FrameLoop.Run(90);
            Assert.True((part.transform.position - new Vector3(0.75f, 0, 1)).magnitude < 0.01f, "part at " + part.transform.position);
            float furthest = 0;
            int frames = 90;
            while (part.transform.position.x >= furthest && frames < 400)
            {
                furthest = part.transform.position.x;
                FrameLoop.Step();
                frames++;
            }
            Assert.InRange(furthest, 1.48f, 1.5f);
            Assert.InRange(frames, 179, 181);
            Assert.Equal(new Vector3(0, 0, 1), part.transform.position);
        }

        /// <summary>
        /// What a path recording follows: the headset's player (a Quest rig: its origin and head), the hands' idle
        /// places that the hand trackers follow while no controller is tracked, and the tracker prefab's constraint
        /// with its one source.
        /// </summary>
        static void AddRecordedPlayer()
        {
            Add<DeviceManager>();
            var ir = IRManager.Instance;
            SetField(ir, "_currentVRSDK", VRSDK.OculusQuest);
            SetField(ir, "_xrOrigin", Go("XR Origin").transform);
            ir.gameObject.SetActive(true);
            Add<IRPlayerManager>();
            foreach (var hand in new[] { GestureManager.Instance.PrimaryControllerGestureHandler, GestureManager.Instance.SecondaryControllerGestureHandler })
                SetField(hand, "_controllerIdleTransformLocation", Go("Idle Location").transform);
            var tracker = GetField<PathAnalysisControllerTransformTracker>(PathAnalysisManager.Instance, "_controllerTransformTrackerPrefab");
            GetField<ParentConstraint>(tracker, "_parentConstraint").AddSource(new ConstraintSource { weight = 1f });
            FrameLoop.Step();
        }

        [Fact]
        public void APathRecordingPlaysTheAnimationsThatStartWithThePathAndItsEndPutsThemBackAtTheirStart()
        {
            BuildLayoutScene();
            AddRecordedPlayer();
            var press = AddLoadedPart("Press", new Vector3(2, 0, 1), 1);
            var door = AddLoadedPart("Door", new Vector3(-2, 0, 1), 2);
            _panel.OnEnterOrthogonalAnimationModeButtonPressed();
            Assert.True(RunUntil(() => _animations.InOrthogonalAnimationMode, 5));
            SetUpAnimation(press, new Vector3(0, 0, 1), new Vector3(1.5f, 0, 1));
            SetUpAnimation(door, new Vector3(-2, 0, 1), new Vector3(-2, 1, 1), startOnPathStart: false);
            _page.OnRecordPathButtonPressed();
            Assert.False(_animations.InOrthogonalAnimationMode);

            // The recording starts: the press plays from its start, the door waits at its start.
            PathAnalysisManager.Instance.StartNewUserTransformRecording();
            FrameLoop.Run(60);
            Assert.True((press.transform.position - new Vector3(0.5f, 0, 1)).magnitude < 0.01f, "press at " + press.transform.position);
            Assert.Equal(new Vector3(-2, 0, 1), door.transform.position);

            // The recording stops: the press is put back at its start.
            PathAnalysisManager.Instance.StopRecorderGroup();
            Assert.Equal(new Vector3(0, 0, 1), press.transform.position);
            FrameLoop.Run(10);
            Assert.Equal(new Vector3(0, 0, 1), press.transform.position);
        }
    }
}
