using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Solrelia.SwapComponent;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using XR.Assembly;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.Tests.GuidesLayoutMultiUser;
using XR.Tests.Tools;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Swap a layout component for an alternative model (linked from the cached models), and reset it.</summary>
    public class SwapComponentTests : SceneTest
    {
        public SwapComponentTests(ITestOutputHelper output) : base(output) { }

        PlayerRig _rig;
        FakeWebService _web;
        ProductionLayoutManager _layout;
        SwapComponentManager _swap;
        SwapComponentPanel _panel;

        /// <summary>A model on the service (its info and binary glTF); gives its listing entry.</summary>
        string Serve(string name, byte[] glb)
        {
            var id = Guid.NewGuid();
            string xml = $"<CADFile><Id>{id}</Id><Name>{name}</Name><FileSize>{glb.Length}</FileSize><ModifiedDate>2024-05-01T10:00:00Z</ModifiedDate></CADFile>";
            _web.On("GET", $"Models/{id}/info", r => FakeWebService.Response.Text($"<ArrayOfCADFile>{xml}</ArrayOfCADFile>"));
            _web.On("GET", $"binarymodels/{id}", r => FakeWebService.Response.Bytes(glb));
            return xml;
        }

        /// <summary>A valve: one small tetrahedron, as binary glTF.</summary>
        static byte[] ValveGlb()
        {
            var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
            var points = new[] { 0f, 0f, 0f, 0.4f, 0f, 0f, 0f, 0.4f, 0f, 0f, 0f, 0.4f };
            var indices = new uint[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };
            var positions = model.CreateAccessor();
            positions.SetVertexData(model.UseBufferView(points.SelectMany(BitConverter.GetBytes).ToArray()), 0, 4,
                new SharpGLTF.Memory.AttributeFormat(SharpGLTF.Schema2.DimensionType.VEC3));
            var triangles = model.CreateAccessor();
            triangles.SetIndexData(model.UseBufferView(indices.SelectMany(BitConverter.GetBytes).ToArray()), 0, indices.Length,
                SharpGLTF.Schema2.IndexEncodingType.UNSIGNED_INT);
            var mesh = model.CreateMesh("ValveMesh");
            var primitive = mesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", positions);
            primitive.SetIndexAccessor(triangles);
            primitive.Material = model.CreateMaterial("Brass");
            model.UseScene("Valve").CreateNode("Valve").Mesh = mesh;
            return model.WriteGLB().ToArray();
        }

        /// <summary>
        /// A new layout on the pump model, with the service's preferences (EnableSwapComponent as given) and its
        /// models (pump, valve) in the file cache as the model selection left them; the ExperienceLayout scene with
        /// its production layout, component and load managers and the swap component manager with its panels.
        /// </summary>
        void OpenLayout(bool swapEnabled)
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            _rig = PlayerRig.Create();
            _web = new FakeWebService();
            OnDispose(_web.Dispose);
            var cache = ToolsScene.Services(_web);
            _web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text(
                $"<ArrayOfPreference><Preference><Name>EnableSwapComponent</Name><Value>{swapEnabled}</Value></Preference></ArrayOfPreference>"));
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing));
            string listing = Serve("Pump", File.ReadAllBytes(ToolsScene.WritePumpGlb(DataPath))) + Serve("Valve", ValveGlb());
            _web.On("GET", "models", r => FakeWebService.Response.Text($"<ArrayOfCADFile>{listing}</ArrayOfCADFile>"));
            _web.On("GET", "models/checksum", r => FakeWebService.Response.Text("crc-1"));
            Await(cache.DownloadModelsAsync(CancellationToken.None, true));

            // The base model, loaded as VRStart loads it, with transition mode off in the settings.
            ApplicationManager.Instance.SetProgressIndicator(Panels.Progress());
            ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), new GameObject("ModelContainer").transform).File.Experiences = new Experience[0];
            ExperienceData.Experience = null;
            bool transitionMode = ApplicationManager.Instance.IsTransitionMode;
            ApplicationManager.Instance.SetTransitionMode(false);
            OnDispose(() => ApplicationManager.Instance.SetTransitionMode(transitionMode));

            // The managers the loads go through; the load manager's Start would hand the model factory the
            // materials LoadModel gave it.
            var graphics = Make<Solrelia.GraphicsSettings.GraphicsSettingsManager>();
            foreach (var preset in new[] { "_lowPreset", "_mediumPreset", "_highPreset", "_customPreset" })
                SetField(graphics, preset, ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.GraphicsSettingsPreset>());
            SetField(graphics, "_modelMaterials", ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.ModelMaterials>());
            graphics.gameObject.SetActive(true);
            var loader = Make<LoadManager>();
            SetField(loader, "_hiddenLayer", LayerMask.NameToLayer("Hidden"));
            SetField(loader, "_modelLayer", LayerMask.NameToLayer("CADModel"));
            loader.enabled = false;
            loader.gameObject.SetActive(true);
            AddWired<ManipulationManager>(("_manipulationHandler", AddWired<Solrelia.ModelManipulation.ManipulationHandler>()));
            AddWired<XR.SwapMaterial.SwapMaterialManager>();
            AddWired<XR.Visibility.HideShowManager>();
            var waypoints = Wired<XR.Waypoints.WaypointsManager>(null, ("_waypointsDefinition", new XR.Waypoints.WaypointsDefinition()));
            GetField<Component>(waypoints, "_waypointsPanel").gameObject.AddComponent<RectTransform>();
            waypoints.gameObject.SetActive(true);
            // The CoreUI scene's product structure panel lists each loaded model.
            var modelListing = GetField<XR.ProductStructure.ModelListingOverlay>(StandbyWired<XR.ProductStructure.ProductStructurePanel>(), "_modelListingOverlay");
            var groupButton = ToolsScene.Prefab<XR.ProductStructure.ProductStructurePanelModelGroupButton>("ModelGroupButton");
            var modelButton = ToolsScene.Prefab<XR.ProductStructure.ProductStructurePanelModelButton>("ModelButton");
            Wire(groupButton);
            Wire(modelButton);
            SetField(modelListing, "_groupedModelButtonPrefab", groupButton);
            SetField(modelListing, "_modelButtonPrefab", modelButton);

            // The ExperienceLayout scene. The layout behaviour and its menu stand by (waking them builds the whole
            // layout menu); of its Start, the swap needs the component manager it keeps.
            Add<LibraryManager>();
            StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
            var navigation = Go("Navigation", false);
            Go("NavigationMesh").AddComponent<MeshCollider>().gameObject.AddComponent<MeshFilter>().transform.SetParent(navigation.transform, false);
            navigation.AddComponent<NavigationManager>();
            navigation.SetActive(true);
            var components = AddWired<ComponentManager>();
            var layoutMenu = StandbyWired<InteractionMenuLayoutManager>();
            SetField(layoutMenu, "_activeActionKey", "LayoutActiveActions");
            SetField(StandbyWired<LayoutBehaviour>(), "_compManager", components);
            _layout = AddWired<ProductionLayoutManager>();

            // The swap component manager and its panels, as the layout's prefab holds them: the panel's select
            // toggle (a menu toggle on a uGUI toggle), its content (alternatives) and linking sub-panels.
            var swapObject = Go("SwapComponent", false);
            _swap = swapObject.AddComponent<SwapComponentManager>();
            var content = Wired<SwapComponentContentPanel>(swapObject.transform);
            var linking = Wired<SwapComponentLinkingPanel>(swapObject.transform, ("_swapComponentContentPanel", content));
            var select = Wired<Solrelia.InteractionMenu.InteractionMenuToggle>(null);
            select.gameObject.AddComponent<Toggle>();
            _panel = Wired<SwapComponentPanel>(swapObject.transform, ("_swapComponentContentPanel", content),
                ("_swapComponentLinkingPanel", linking), ("_selectComponentToggle", select));
            SetField(_swap, "_swapComponentPanel", _panel);
            SetField(_swap, "_swapComponentContentPanel", content);
            SetField(_swap, "_swapComponentLinkingPanel", linking);
            SetField(_swap, "_swapComponentConfigurationManager", AddWiredTo<SwapComponentConfigurationManager>(swapObject.transform, ("_swapComponentManager", _swap)));
            SetField(_swap, "_compManager", components);
            SetField(_swap, "_interactionMenuLayoutManager", layoutMenu);
            SetField(_swap, "_productionLayoutManager", _layout);
            Wire(_swap);
            swapObject.SetActive(true);
            Assert.True(RunUntil(() => _layout.HasLayoutLoaded));
        }

        /// <summary>
        /// A listed model added from the layout's component list (LayoutBehaviour.LoadComponent); it is placed in
        /// front of the user, and the cache records its download.
        /// </summary>
        ComponentInstance AddComponent(string name)
        {
            var cache = Managers.Get<FileCacheManager>();
            var file = cache.RequestModels().Single(m => m.Name == name);
            int instanceId = ComponentManager.Instance.CurrentInstanceId();
            Transform loaded = null;
            _layout.LoadModel(file, instanceId, true, true, t => loaded = t, new List<Guid>());
            Assert.True(RunUntil(() => loaded != null && cache.GetFileCachedStatus(file), 20));
            return ComponentManager.Instance.GetComponentForInstance(instanceId);
        }

        static T Entry<T>(Component panel, string name) where T : Component =>
            GetField<Transform>(panel, "_entriesContentArea").GetComponentsInChildren<T>(true)
                .Single(e => GetField<TMPro.TextMeshProUGUI>(e, "_alternateModelNameText").text == name);

        SwapComponentContentPanel Content => GetField<SwapComponentContentPanel>(_panel, "_swapComponentContentPanel");

        /// <summary>
        /// The user turns the panel's select toggle on, points at the component and pulls the trigger, links the
        /// listed model as an alternative of its CAD file, then picks that alternative; its load completes (the cache
        /// records the download).
        /// </summary>
        void SwapFor(ComponentInstance component, string alternative)
        {
            GetField<Solrelia.InteractionMenu.InteractionMenuToggle>(_panel, "_selectComponentToggle").GetComponent<Toggle>().isOn = true;
            _rig.Aim(component.GetComponentInChildren<MeshCollider>().bounds.center);
            FrameLoop.Step();
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);
            Assert.Same(component, _panel.SelectedComponent);

            Entry<SwapComponentAlternativeModelLinkingEntry>(GetField<SwapComponentLinkingPanel>(_panel, "_swapComponentLinkingPanel"), alternative).AlternativeModelSelected();
            Entry<SwapComponentAlternativeModelEntry>(Content, alternative).AlternativeModelSelected();
            Assert.True(RunUntil(() => component.OriginalComponentModel.IsCurrentlySwapped
                && Managers.Get<FileCacheManager>().GetFileCachedStatus(component.OriginalComponentModel.CurrentAlternativeComponentModel.AlternativeModelCADFile), 20));
        }

        [Fact]
        public void ASwappedComponentShowsTheAlternativeInItsPlace_AndResetAllBringsTheOriginalBack()
        {
            OpenLayout(true);
            var pump = AddComponent("Pump");
            var pumpMesh = pump.MeshNodeVM.gameObject;

            SwapFor(pump, "Valve");

            // The valve, loaded as a layout component of its own, stands where the pump stood; the pump is hidden.
            var valve = pump.OriginalComponentModel.CurrentAlternativeComponentModel;
            Assert.Equal("Valve", valve.AlternativeModelCADFile.Name);
            Assert.Same(valve.ComponentInstance, ComponentManager.Instance.GetComponentForInstance(valve.ComponentInstanceID));
            Assert.True(valve.gameObject.activeInHierarchy);
            Assert.Equal(pump.transform.position, valve.transform.position);
            Assert.False(pumpMesh.activeInHierarchy);
            Assert.True(GetField<GameObject>(Entry<SwapComponentAlternativeModelEntry>(Content, "Valve"), "_outlineGraphic").activeSelf);

            // Panel: reset all.
            GetField<Button>(_panel, "_resetAllButton").onClick.Invoke();
            Assert.False(pump.OriginalComponentModel.IsCurrentlySwapped);
            Assert.True(pumpMesh.activeInHierarchy);
            Assert.False(valve.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ResettingTheSelectedComponentWithSwapAllOn_LeavesAMatchingComponentThatWasNeverSwappedAsItIs()
        {
            OpenLayout(true);
            var pump = AddComponent("Pump");
            var other = AddComponent("Pump");
            other.transform.position += new Vector3(3, 0, 0);
            SwapFor(pump, "Valve");

            // Swap-all is turned on after the swap, then the selected pump is reset.
            GetField<Toggle>(_panel, "_selectAllToggle").isOn = true;
            GetField<Button>(_panel, "_resetSelectedButton").onClick.Invoke();
            Assert.False(pump.OriginalComponentModel.IsCurrentlySwapped);
            Assert.True(pump.MeshNodeVM.gameObject.activeInHierarchy);
            Assert.True(other.MeshNodeVM.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// The swaps are saved as a configuration experience of the model (configuration.xml); after the session
        /// resets the component, the XML arriving in segments (out of order) is listed, and its entry swaps the
        /// component again.
        /// </summary>
        [Fact]
        public void ASavedConfiguration_ReceivedInSegments_SwapsTheComponentAgain()
        {
            OpenLayout(true);
            var pump = AddComponent("Pump");
            SwapFor(pump, "Valve");
            _web.On("POST", "Experiences", r => FakeWebService.Response.Text("{\"files\":[{\"id\":\"" + Guid.NewGuid() + "\"}]}"));
            var configurations = GetField<SwapComponentConfigurationManager>(_swap, "_swapComponentConfigurationManager");

            configurations.SaveConfiguration("Valve fitted");
            Assert.True(RunUntil(() => configurations.Configurations.Count == 1));
            var upload = Multipart.Read(_web.Requests.Single(r => r.Method == "POST" && r.Path == "Experiences"));
            Assert.Equal("SwapConfiguration", upload["Type"].Text);
            string xml;
            using (var zip = new ZipArchive(new MemoryStream(upload["file"].Data)))
            using (var reader = new StreamReader(zip.GetEntry("configuration.xml").Open()))
                xml = reader.ReadToEnd();

            _swap.ResetToOriginal(pump.InstanceId);
            Assert.False(pump.OriginalComponentModel.IsCurrentlySwapped);
            int third = xml.Length / 3;
            _swap.ReceiveConfigurationXMLStringSegment(3, 0, xml.Substring(0, third));
            _swap.ReceiveConfigurationXMLStringSegment(3, 2, xml.Substring(2 * third));
            Assert.Single(configurations.Configurations);
            _swap.ReceiveConfigurationXMLStringSegment(3, 1, xml.Substring(third, third));
            Assert.Equal(2, configurations.Configurations.Count);
            var received = configurations.Configurations[1];
            Assert.Equal("Valve fitted", received.ConfigurationName);
            var swapped = received.SwappedComponents.SwappedComponentsInstances.Single();
            Assert.Equal(pump.InstanceId, swapped.OriginalInstanceID);

            // Configuration panel: the received entry.
            var panel = GetField<Component>(configurations, "_swapComponentConfigurationPanel");
            GetField<Transform>(panel, "_configurationsContentAreaTransform").GetComponentsInChildren<SwapComponentConfigurationEntry>(true).Last().LoadConfiguration();
            Assert.Equal("Valve", pump.OriginalComponentModel.CurrentAlternativeComponentModel?.AlternativeModelCADFile.Name);
            Assert.Equal(swapped.AlternativeCADFileGuid, pump.OriginalComponentModel.CurrentAlternativeComponentModel.AlternativeModelCADFile.Id.ToString());
            Assert.False(pump.MeshNodeVM.gameObject.activeInHierarchy);
        }

        /// <summary>Without the EnableSwapComponent preference the panel says the feature is off and its controls can't be used.</summary>
        [Fact]
        public void WithoutThePreference_ThePanelShowsTheFeatureOff()
        {
            OpenLayout(false);

            Assert.True(GetField<GameObject>(_panel, "_featureDisabledPanel").activeSelf);
            Assert.False(GetField<Solrelia.InteractionMenu.InteractionMenuToggle>(_panel, "_selectComponentToggle").GetComponent<Toggle>().interactable);
            Assert.False(GetField<Toggle>(_panel, "_selectAllToggle").interactable);
        }
    }
}
