using System;
using System.IO;
using System.Linq;
using System.Text;
using SharpGLTF.Schema2;
using TS_Ungroup;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.Tests.GuidesLayoutMultiUser;
using XR.Tests.Tools;
using XR.UndoRedo;

namespace XR.Tests.Solrelia2
{
    /// <summary>
    /// J18: a layout opened on a model whose Ungroup experience names a grouped node and its sub-model; in ungroup
    /// mode the trigger on that node swaps it for the detailed sub-model from the package, and undo swaps it back.
    /// </summary>
    public class UngroupTests : SceneTest
    {
        public UngroupTests(ITestOutputHelper output) : base(output) { }

        static readonly DateTime Modified = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        PlayerRig _rig;
        LoadedModel _model;
        LayoutBehaviour _layout;

        /// <summary>The layout is loaded, and with it the ungroup experience if one was asked for.</summary>
        bool LayoutLoaded() => ProductionLayoutManager.Instance.HasLayoutLoaded
            && GetField<ExperienceFileLoaded>(ProductionLayoutManager.Instance, "_ungroupExpFileLoader") == null;

        /// <summary>The layout menu's ungroup mode toggle is offered.</summary>
        static bool UngroupToggleShown() =>
            GetField<Component>(Solrelia.InteractionMenu.MenuRowLayoutManipulate.Instance, "_ungroupModeToggle").gameObject.activeSelf;

        /// <summary>The detailed Fixings: the Pump file's bolt mesh placed as two bolts and two nuts, in a scene of its own.</summary>
        byte[] FixingsDetail()
        {
            var model = ModelRoot.Load(ToolsScene.WritePumpGlb(Directory.CreateDirectory(Path.Combine(DataPath, "detail")).FullName));
            var scene = model.UseScene("Fixings detail");
            foreach (var (name, x, y) in new[] { ("Bolt1", 0.4f, 0.55f), ("Nut1", 0.4f, 0.45f), ("Bolt2", -0.4f, 0.55f), ("Nut2", -0.4f, 0.45f) })
            {
                var node = scene.CreateNode(name);
                node.Mesh = model.LogicalMeshes.Single(m => m.Name == "BoltMesh");
                node.LocalMatrix = System.Numerics.Matrix4x4.CreateTranslation(x, y, 0.4f);
            }
            model.DefaultScene = scene;
            return model.WriteGLB().ToArray();
        }

        /// <summary>An experience package of the model, where the cache keeps it once downloaded.</summary>
        void Cache(Experience experience, byte[] package)
        {
            string path = Path.Combine(XR.General.Managers.Get<FileCacheManager>().CachePath, _model.File.Id + experience.File);
            File.WriteAllBytes(path, package);
            File.SetLastWriteTimeUtc(path, Modified);
        }

        static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            using var zip = new Ionic.Zip.ZipFile();
            foreach (var (name, data) in entries) zip.AddEntry(name, data);
            using var stream = new MemoryStream();
            zip.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// The Pump model loaded, then its layout opened: the layout scene's managers as far as the layout's load, the
        /// ungroup mode and the undo reach them, with the web service's preferences switching ungroup on or off.
        /// </summary>
        void OpenLayout(bool enableUngroup)
        {
            var web = StartWebService();
            web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text(enableUngroup
                ? "<ArrayOfPreference><Preference><Name>EnableUngroupStructure</Name><Value>true</Value></Preference></ArrayOfPreference>"
                : "<ArrayOfPreference/>"));
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing));
            // The transition clipping setting off (on unless the user turns it off); the player keeps it.
            bool transition = ApplicationManager.Instance.IsTransitionMode;
            ApplicationManager.Instance.SetTransitionMode(false);
            OnDispose(() => ApplicationManager.Instance.SetTransitionMode(transition));

            _rig = PlayerRig.Create();
            Wire(_rig.Minimap.MinimapPanel); // its zoom buttons, which the layout's load updates
            Add<AssemblyDictionary>();
            ApplicationManager.Instance.SetProgressIndicator(Panels.Progress());
            _model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), Go("ModelContainer").transform);

            // The model's layout and its ungroup package, naming the Fixings group and its sub-model.
            var layout = new Experience(Guid.NewGuid(), "Line 3", "FactoryLayout", Modified, "Line 3.exp");
            var ungroup = new Experience(Guid.NewGuid(), "Ungroup", "ungroup", Modified, "Pump_Ungroup.exp");
            _model.File.Experiences = new[] { layout, ungroup };
            Cache(layout, new SaveLayout().SaveToZipBytes(new Layout { name = "Line 3" }));
            Cache(ungroup, Zip(("ungroup.xml", Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\"?><AlternateGeometry><Object name=\"Fixings\" file=\"Fixings.bin\" /></AlternateGeometry>")),
                ("Fixings.bin", FixingsDetail())));
            ExperienceData.ModelId = _model.File.Id;
            ExperienceData.Experience = layout;

            // The CoreUI scene's product structure panel, which lists each loaded model (its row prefabs' widgets).
            var structure = Wired<XR.ProductStructure.ProductStructurePanel>(null);
            var groupRow = GetField<Component>(structure.ModelListingOverlay, "_groupedModelButtonPrefab");
            ToolsScene.Widgets(groupRow);
            ToolsScene.Widgets(GetField<Component>(groupRow, "_threeStateLockToggle"));
            ToolsScene.Widgets(GetField<Component>(structure.ModelListingOverlay, "_modelButtonPrefab"));
            SetStatic(typeof(XR.ProductStructure.BaseProductStructurePanel), "Instance", structure);
            // The layout's menu stands by (waking it needs the whole interaction menu), with its panels.
            var layoutMenu = Standby<InteractionMenuLayoutManager>();
            SetField(layoutMenu, "_progressPanelVM", Panels.Progress());
            SetField(layoutMenu, "_errorPanelVM", Panels.Error());
            Wire(layoutMenu);
            // The component list's Cintoo type toggle, which the layout shows.
            var cintooType = GetField<object>(layoutMenu.ComponentVM, "_cintooTypeStruct");
            cintooType.GetType().GetField("ToggleObject").SetValue(cintooType, Go("Cintoo"));
            SetField(layoutMenu.ComponentVM, "_cintooTypeStruct", cintooType);
            StandbyWired<Solrelia.InteractionMenu.MenuRowLayoutManipulate>();
            // The managers the loads and the removal touch; the load manager awake, its Start (which sets up the
            // model factory, already set up by the model's load) not run.
            StandbyWired<SaveExperienceManager>();
            Standby<Solrelia.GraphicsSettings.GraphicsSettingsManager>();
            Add<XR.Visibility.HideShowManager>();
            StandbyWired<XR.SwapMaterial.SwapMaterialManager>();
            StandbyWired<XR.ProductStructure.ProductStructureManager>();
            StandbyWired<XR.Animation.AnimationManager>();
            StandbyWired<Solrelia.Checklists.ChecklistsManager>();
            StandbyWired<NavigationManager>();
            StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
            StandbyWired<Solrelia.SwapComponent.SwapComponentManager>();
            var loader = Make<XR.CADLoad.LoadManager>();
            loader.enabled = false;
            loader.gameObject.SetActive(true);
            // The library the model listing filled (the Pump, a scenery model).
            var listed = new[] { _model.File };
            Standby<LibraryManager>().Refresh(ref listed);
            // The waypoints the layout processes once loaded (none): the scene holds an empty definition and a panel.
            var waypoints = Standby<XR.Waypoints.WaypointsManager>();
            SetField(waypoints, "_waypointsDefinition", new XR.Waypoints.WaypointsDefinition());
            var waypointsPanel = PanelsRig.Panel<XR.Waypoints.WaypointsPanel>("Waypoints");
            Wire(waypointsPanel);
            SetField(waypoints, "_waypointsPanel", waypointsPanel);
            Wire(waypoints);

            // The layout scene: its main-thread dispatcher, component root, ungroup manager, layout behaviour (standing
            // by) and layout manager.
            Add<DalriRa.MainThreadDispatcher>();
            var components = AddWired<ComponentManager>();
            _layout = StandbyWired<LayoutBehaviour>();
            SetField(_layout, "ungroupManager", AddWired<UngroupManager>());
            SetField(_layout, "_controllerTooltipsManager", _rig.Tooltips);
            SetField(_layout, "_compManager", components);
            SetField(_layout, "_layoutMenuManager", layoutMenu);
            // The layout's undo (its behaviour's Start); the history, one for the process, active as once anything moved.
            UndoManager.Instance.Activate();
            UndoManager.Instance.SetState(true);
            Add<ProductionLayoutManager>();
        }

        [Fact]
        public void TheTriggerOnAGroupedNode_SwapsItForItsSubModel_AndUndoBringsItBack()
        {
            OpenLayout(true);
            Assert.True(RunUntil(LayoutLoaded));
            Assert.True(UngroupToggleShown());
            var fixings = _model.Part("Fixings").gameObject;

            // Ungroup mode (the layout menu's toggle), then the trigger on a bolt of the grouped node.
            _layout.UngroupMode(true);
            _rig.Aim(_model.Part("MESH_Bolt1").position);
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);

            // The group gives way to the sub-model's parts, in its place, as a component of the layout.
            var node = fixings.GetComponent<UngroupNode>();
            Assert.True(RunUntil(() => node.UngroupedReplacement != null));
            var detail = node.UngroupedReplacement;
            Assert.False(fixings.activeSelf);
            Assert.Same(fixings.transform.parent, detail.parent);
            Assert.Equal(fixings.transform.localPosition, detail.localPosition);
            Assert.Equal(new[] { "MESH_Bolt1", "MESH_Nut1", "MESH_Bolt2", "MESH_Nut2" },
                detail.GetComponentsInChildren<MeshRenderer>().Select(r => r.name));
            var part = detail.GetComponent<ComponentInstance>();
            Assert.Same(part, BaseComponentManagerBase.Instance.GetComponentForInstance(part.InstanceId));
            Assert.Equal("Ungroup", UndoManager.Instance.UndoAction.ShortDescription);

            // Undo brings the group back and takes the sub-model out of the layout.
            Await(UndoManager.Instance.UndoAsync());
            Assert.True(RunUntil(() => detail == null));
            Assert.True(fixings.activeSelf);
            Assert.Null(BaseComponentManagerBase.Instance.GetComponentForInstance(part.InstanceId));
        }

        /// <summary>Without the EnableUngroupStructure preference the layout sets up no ungrouping.</summary>
        [Fact]
        public void WithoutTheUngroupPreference_TheLayoutOffersNoUngroup()
        {
            OpenLayout(false);
            Assert.True(RunUntil(LayoutLoaded));

            Assert.Null(_model.Part("Fixings").GetComponent<UngroupNode>());
            Assert.False(UngroupToggleShown());
        }
    }
}
