using System;
using System.Collections.Generic;
using System.Linq;
using Solrelia.OpenXR;
using Tallafen.Guides;
using Tallafen.Guides.Comments;
using Tallafen.Guides.Tether;
using Tallafen.Guides.UI;
using Tallafen.Guides.XML;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.ProductionLayout;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>
    /// The "ExperienceGuides" scene as the guides code expects it: the guides manager and its helpers, the
    /// guide UI with its panels, and the parts of the rig and of the layout scene it reaches.
    /// </summary>
    public abstract class GuideSceneTest : SceneTest
    {
        protected GuidesManager Guides;
        protected GuideStartPanel StartPanel;
        protected StepPanel StepPanel;
        protected GuideEndPanel EndPanel;
        protected QuitGuidePanel QuitPanel;
        protected OutlinePanelViewModel OutlinePanel;
        protected FakeWebService Web;

        protected GuideSceneTest(Xunit.Abstractions.ITestOutputHelper output) : base(output)
        {
            // The auto playback manager is one for the process: leave it off for the next test.
            OnDispose(() => Tallafen.Guides.AutoPlayback.AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false));
        }

        /// <summary>A guide file: tasks of the given step counts.</summary>
        protected static GuideXML NewGuide(string name, params int[] stepsPerTask)
        {
            var xml = new GuideXML { Id = Guid.NewGuid(), Name = name };
            for (int t = 0; t < stepsPerTask.Length; t++)
            {
                var task = new TaskXML { TaskID = Guid.NewGuid(), Name = "Task " + (t + 1) };
                for (int s = 0; s < stepsPerTask[t]; s++)
                    task.Steps.Add(new StepXML { StepID = Guid.NewGuid(), Name = "Step " + (s + 1) });
                xml.Tasks.Add(task);
            }
            return xml;
        }

        protected static List<Guid> StepIds(GuideXML xml) => xml.Tasks.SelectMany(t => t.Steps).Select(s => s.StepID).ToList();

        protected static T Button<T>(Component panel, string field) => GetField<T>(panel, field);

        /// <summary>
        /// The guide served by the web service and the guides scene opened on it (VRStart's part: the layout is
        /// in, then GuidesManager.LoadGuide), up to the start panel being ready.
        /// </summary>
        protected void OpenGuide(GuideXML xml)
        {
            var package = new SaveGuide().SaveToZipBytes(xml);
            Web = StartWebService();
            Web.On("GET", "Guides/" + xml.Id, r => FakeWebService.Response.Bytes(package));
            BuildGuideScene();
            FrameLoop.Step();

            Guides.LoadGuide(new Guide { Id = xml.Id, Name = xml.Name, FolderId = Guid.NewGuid(), ProductionLayoutId = Guid.NewGuid(), ModifiedDate = DateTime.UtcNow });
            if (!RunUntil(() => GuideModelsManager.Instance.StartingModelsLoaded && ShapesManager.Instance.StartingShapesLoaded, 10))
                throw new TimeoutException("The guide did not load.");
            FrameLoop.Step();
        }

        protected void BuildGuideScene()
        {
            MainCamera();

            // The rig: gestures, controllers (no grab behaviours in guides), the grab manager, the menus.
            Add<GestureManager>(
                ("_primaryControllerGestureHandler", Child<GestureHandler>(null, false)),
                ("_secondaryControllerGestureHandler", Child<GestureHandler>(null, false)));
            var controllers = Standby<SolreliaControllerManager>();
            SetField(controllers, "_rightController", Child<SolreliaControllerHandler>());
            SetField(controllers, "_leftController", Child<SolreliaControllerHandler>());
            Add<GrabManager>(("_floorIndicator", Go("Floor indicator")));
            Standby<InteractionMenuManager>();
            Standby<AddComponentPanel>();
            Standby<VRStart>();
            Standby<OverlayMenuManager>();
            SetField(Standby<Solrelia.Minimap.MinimapManager>(), "_minimapPanel", Child<Solrelia.Minimap.MinimapPanel>(null, false));

            // The layout scene the guide stands in: its manager (loaded, nothing loading) and the component root.
            Standby<ProductionLayoutManager>();
            var components = Wired<ComponentManager>(null);
            SetStatic(typeof(BaseComponentManagerBase), "Instance", components);
            Go("Station").transform.SetParent(components.transform, false);

            // The guides scene.
            Guides = Add<GuidesManager>(("_objectsToKeep", new List<GameObject>()));
            AddWired<GuideSnapCommentManager>();
            var curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            var reverse = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            Add<AnimationCurves>(("_linearCurve", curve), ("_expCurve", curve), ("_logCurve", curve), ("_positiveQuadratic", curve),
                ("_reverseExpCurve", reverse), ("_reverseLogCurve", reverse), ("_negativeQuadratic", reverse));
            Standby<GuidesGrabBehaviour>();

            var canvas = Go("Guides canvas").AddComponent<CanvasGroup>();
            StartPanel = AddWiredTo<GuideStartPanel>(canvas.transform, ("_difficultyToggles",
                Enumerable.Range(0, 4).Select(i => Child<Toggle>()).ToArray()), ("_progressPanel", null), ("_errorPanel", null));
            StepPanel = AddWiredTo<StepPanel>(canvas.transform);
            EndPanel = AddWiredTo<GuideEndPanel>(canvas.transform);
            OutlinePanel = AddWiredTo<OutlinePanelViewModel>(canvas.transform);
            var cadToggle = Child<Toggle>();
            cadToggle.graphic = cadToggle.gameObject.AddComponent<Image>();
            cadToggle.gameObject.AddComponent<CanvasGroup>();
            cadToggle.gameObject.AddComponent<ButtonBehaviour>();
            var media = AddWiredTo<MediaPanel>(canvas.transform, ("_cadPositionToggle", cadToggle));
            var settings = AddWiredTo<SettingsPanel>(canvas.transform);
            QuitPanel = AddWiredTo<QuitGuidePanel>(canvas.transform, ("_layoutRects", new RectTransform[0]));
            AddWiredTo<ProgressPanel>(canvas.transform);
            AddWiredTo<GuidesUIVR>(canvas.transform,
                ("_guidesCanvasGroup", canvas),
                ("_canvasGroups", new List<CanvasGroup> { canvas }),
                ("_startPanel", StartPanel),
                ("_stepPanel", StepPanel),
                ("_endPanel", EndPanel),
                ("_outlinePanelVM", OutlinePanel),
                ("_mediaPanel", media),
                ("_settingsPanel", settings),
                ("_quitPanel", QuitPanel));

            Add<AuthorMenuManager>(("_authorMenu", Child<AuthorMenu>(null, false)));
            AddWired<TetherSphere>(("_tetherLine", Child<TetherLineBehaviour>(null, false)));
            Add<GuideModelsManager>(("_guidesManager", Guides), ("_modelHolder", Go("Models").transform));
            Add<GuideMediaManager>(("_mediaContainer", Go("Media").transform));
            AddWired<ShapesManager>(("_guidesManager", Guides), ("_modelsManager", GuideModelsManager.Instance));
            Add<ToolboxVR>(("_activatorContainer", Go("Activators").transform));
        }
    }
}
