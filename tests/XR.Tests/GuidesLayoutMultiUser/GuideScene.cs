using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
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
using XR.General;
using XR.ModelSelect;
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
        protected MediaPanel MediaPanel;
        protected GuidesCommentsPanel CommentsPanel;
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

        /// <summary>A tool activator in the guide file, to be used on the given step (hidden on the others).</summary>
        protected static void AddActivator(GuideXML xml, ActivatorType type, Guid onStep)
        {
            var tool = xml.Tools.Find(t => t.Name == type.ToString());
            if (tool == null) xml.Tools.Add(tool = new ToolXML { Name = type.ToString() });
            var instance = new ToolInstanceXML { Name = type.ToString() };
            foreach (var step in StepIds(xml))
                instance.States.Add(new StepStateXML { StepId = step, Active = step == onStep, Position = "0.5 1.2 0.8", Rotation = "0 0 0" });
            tool.Instances.Add(instance);
        }

        protected static List<Guid> StepIds(GuideXML xml) => xml.Tasks.SelectMany(t => t.Steps).Select(s => s.StepID).ToList();

        protected static T Button<T>(Component panel, string field) => GetField<T>(panel, field);

        /// <summary>
        /// The author's thumbnail of a tool (in the media panel, opened on its tools tab), by its name.
        /// </summary>
        protected Tallafen.Guides.UI.Thumbnail ToolThumbnail(string name)
        {
            MediaPanel.SetPanelActiveState(true);
            Button<Button>(MediaPanel, "_showToolsButton").onClick.Invoke();
            Tallafen.Guides.UI.Thumbnail found = null;
            Assert.True(RunUntil(() => (found = GetField<GameObject>(MediaPanel, "_thumbnailContainer")
                .GetComponentsInChildren<Tallafen.Guides.UI.Thumbnail>().FirstOrDefault(t => GetField<TMP_Text>(t, "_nameText").text == name)) != null, 5),
                "No thumbnail " + name);
            return found;
        }

        /// <summary>The guide file inside an uploaded package.</summary>
        protected GuideXML ReadPackage(byte[] package)
        {
            var file = Path.Combine(DataPath, Guid.NewGuid() + ".exp");
            File.WriteAllBytes(file, package);
            var loader = new LoadGuideFile();
            Assert.True(loader.LoadFromZip(file, out var error), error);
            return loader.GuideXML;
        }

        /// <summary>The guide that was opened, as the guide listing gave it.</summary>
        protected Guide Opened;

        /// <summary>
        /// The web service (stubs/WebService) on a data folder holding the guide's package in the folder "Line 1", with a
        /// server that supports guides (its preferences); the guides scene opened on the guide as a user opens it: the
        /// guide picked from the guide listing, then VRStart's part (the layout is in, then GuidesManager.LoadGuide),
        /// up to the start panel being ready.
        /// </summary>
        protected void OpenGuide(GuideXML xml)
        {
            UseWebService(ServeDataFolder(data =>
            {
                string guides = Directory.CreateDirectory(Path.Combine(data, "guides")).FullName;
                File.WriteAllBytes(Path.Combine(guides, xml.Id.ToString()), new SaveGuide().SaveToZipBytes(xml));
                File.WriteAllText(Path.Combine(guides, xml.Id + ".xml"), $"<Guide><Name>{xml.Name}</Name><Folder>Line 1</Folder><ProductionLayoutId>{Guid.NewGuid()}</ProductionLayoutId></Guide>");
                Directory.CreateDirectory(Path.Combine(data, "ClientApp", "VR"));
                File.WriteAllText(Path.Combine(data, "ClientApp", "VR", "Preferences"), "<ArrayOfPreference><Preference><Name>GuidesSupport</Name><Value>true</Value></Preference></ArrayOfPreference>");
            }).Url);
            // Connected as start-up leaves it: online, with the server's preferences.
            LicensingManager.Instance.SetWorkOfflineStatus(false);
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing));
            BuildGuideScene();
            ApplicationManager.Instance.SetProgressIndicator(AddWired<ProgressPanelViewModel>());
            AddWired<SelectableRefreshManager>();
            FrameLoop.Step();

            Opened = ListGuides().Single(g => g.Id == xml.Id);
            Guides.LoadGuide(Opened);
            if (!RunUntil(() => GuideModelsManager.Instance.StartingModelsLoaded && ShapesManager.Instance.StartingShapesLoaded, 10))
                throw new TimeoutException("The guide did not load.");
            FrameLoop.Step();
        }

        /// <summary>The guide listing of model selection (its guides view), refreshed from the web service.</summary>
        protected Guide[] ListGuides()
        {
            var listing = ListingManager.Instance;
            ModelListingSelectable[] listed = null;
            listing.ChangeDisplayMode(EMenuType.Main, EDataViewMode.Guides, new SelectableListingFilterOptions());
            // Read as model selection reads it once the refresh is complete.
#pragma warning disable CS0612
            listing.RefreshCompleteAction = () => listed = listing.GetCurrentListing(false);
#pragma warning restore CS0612
            listing.RefreshListingData();
            Assert.True(RunUntil(() => listed != null, 10), "The guides were not listed.");
            return listed.OfType<Guide>().ToArray();
        }

        /// <summary>The guide file of a listed guide, as the program downloads it to its cache.</summary>
        protected GuideXML Download(Guide guide)
        {
            var download = Managers.Get<FileCacheManager>().RequestGuideAsync(guide);
            Await(download);
            return ReadPackage(File.ReadAllBytes(download.Result));
        }

        protected void BuildGuideScene()
        {
            BuildRig();

            // The layout scene the guide stands in: its manager (loaded, nothing loading) and the component root.
            Standby<ProductionLayoutManager>();
            var components = Wired<ComponentManager>(null);
            SetStatic(typeof(BaseComponentManagerBase), "Instance", components);
            Go("Station").transform.SetParent(components.transform, false);
            AddWired<Solrelia.PointClouds.PointCloudManager>();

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
            MediaPanel = AddWiredTo<MediaPanel>(canvas.transform, ("_cadPositionToggle", cadToggle),
                ("_thumbnailPrefab", WiredPrefab<Tallafen.Guides.UI.Thumbnail>("Thumbnail").gameObject));
            var settings = AddWiredTo<SettingsPanel>(canvas.transform);
            QuitPanel = AddWiredTo<QuitGuidePanel>(canvas.transform, ("_layoutRects", new RectTransform[0]));
            AddWiredTo<ProgressPanel>(canvas.transform);
            CommentsPanel = Wired<GuidesCommentsPanel>(canvas.transform, ("_commentButtons", new GuidesCommentEntry[0]), ("_layoutRects", new RectTransform[0]));
            SetField(CommentsPanel, "_commentsManager", Add<GuidesCommentsManagerVR>(("_commentsPanel", CommentsPanel)));
            CommentsPanel.gameObject.SetActive(true);
            AddWiredTo<GuidesUIVR>(canvas.transform,
                ("_guidesCanvasGroup", canvas),
                ("_canvasGroups", new List<CanvasGroup> { canvas }),
                ("_startPanel", StartPanel),
                ("_stepPanel", StepPanel),
                ("_endPanel", EndPanel),
                ("_outlinePanelVM", OutlinePanel),
                ("_mediaPanel", MediaPanel),
                ("_settingsPanel", settings),
                ("_quitPanel", QuitPanel),
                ("_commentsPanel", CommentsPanel));

            Add<AuthorMenuManager>(("_authorMenu", Child<AuthorMenu>(null, false)));
            AddWired<TetherSphere>(("_tetherLine", Wired<TetherLineBehaviour>(null)));
            AddWired<CameraSystem>();
            Add<GuideModelsManager>(("_guidesManager", Guides), ("_modelHolder", Go("Models").transform));
            Add<GuideMediaManager>(("_mediaContainer", Go("Media").transform));
            AddWired<ShapesManager>(("_guidesManager", Guides), ("_modelsManager", GuideModelsManager.Instance));
            var clothPrefab = Prefab("Cloth activator", typeof(ToolActivator), typeof(BoxCollider));
            var toolbox = AddWired<ToolboxVR>(("_clothObject", clothPrefab));
            foreach (var (field, tool) in new[] { ("_flatScrewdriver", GuidesTool.FlatScrewdriver), ("_combiWrench", GuidesTool.Combiwrench),
                ("_phillipsScrewdriver", GuidesTool.PhillipsScrewdriver), ("_cloth", GuidesTool.Cloth), ("_pliers", GuidesTool.Pliers),
                ("_pistolGun", GuidesTool.PistolGun), ("_adjustableWrench", GuidesTool.AdjustableWrench) })
            {
                // The tools hang in the toolbox, their models hidden until one is equipped.
                var toolComponent = GetField<Tool>(toolbox, field);
                SetField(toolComponent, "_toolType", tool);
                toolComponent.gameObject.SetActive(true);
            }
            AddWiredTo<AuthorMenuInfoPanel>(canvas.transform);
        }
    }
}
