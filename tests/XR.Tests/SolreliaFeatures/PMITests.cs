/*
 * Checks the PMI feature end to end against an offline cache. An experience zip holding pmi.xml is
 * written to disk and handed to the PMI manager with the loaded model. The tests then inspect the
 * preview row, the single-PMI views tree and the dimension meshes built under the model. The
 * constructor does the scene's set-up by hand, filling private fields with SetField, then calls
 * Initialise and steps one frame. Loading finishes over later frames, so each test polls with
 * RunUntil before asserting. PmiExperience ties an Experience to its cache file through the name
 * Id + File.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SELVOTIA;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.External;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>A model's PMI experience (pmi.xml) is loaded, listed in the PMI panel, and its views turn their dimensions on.</summary>
    public class PMITests : EngineTest
    {
        // pmi.xml as LoadPMIFile reads it: a root part carrying a dimension, and at file level a dimension shown by a view.
        const string PmiXml = "<?xml version=\"1.0\"?>\n<File tag=\"Pump PMI\">" +
            "<Part id=\"1\" tag=\"root_geom\" transform=\"1 0 0 0 1 0 0 0 1 0 0 0\">" +
            "<Dimension id=\"10\" type=\"Linear\" ngraphics=\"1\" tag=\"Shaft length\"><Line type=\"line\" start=\"0 0 0\" end=\"0.2 0 0\" col_r=\"255\" col_g=\"0\" col_b=\"0\" /></Dimension>" +
            "</Part>" +
            "<View3D id=\"100\" viewName=\"Front\"><DimId id=\"20\" /></View3D>" +
            "<Dimension id=\"20\" type=\"Note\" ngraphics=\"1\" tag=\"Flange note\"><Line type=\"line\" start=\"0 0 0\" end=\"0 0.1 0\" col_r=\"0\" col_g=\"255\" col_b=\"0\" /></Dimension>" +
            "</File>";

        readonly XRRig _rig;
        readonly OfflineCache _cache;
        readonly PMIManager _pmi;
        readonly PMIInterfacePanel _panel;
        readonly SinglePMIControlPanel _single;
        readonly GameObject _model;
        readonly CADFile _cadFile;

        static GameObject Child(GameObject parent, string name) => HandMenuRig.Child(parent, name);

        public PMITests()
        {
            _rig = new XRRig();
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            var panels = new PanelsRig();
            _rig.Wake();
            menus.Wake();
            panels.Wake();
            // OfflineCache sets work-offline status and points the web client at a local
            // FakeWebService, so the experience files here come only from what AddExperience
            // writes under the cache path.
            _cache = new OfflineCache(DataPath);

            // The loaded model, as the model loader hands it to the assembly manager.
            _cadFile = new CADFile { Id = Guid.NewGuid(), Name = "Pump" };
            // The model sits one level under a container, and the container is what the assembly
            // manager tracks against _cadFile. The tests pass _model.transform as the PMI's parent
            // and later search it for the built dimensions.
            var container = new GameObject("Model Container");
            _model = Child(container, "Pump");
            _model.AddComponent<MeshNodeViewModel>();
            AssemblyManager.Instance.ManageAssembly(container, _cadFile);

            // The CoreUI scene's PMI manager, its panel and the experience manager prefab.
            _panel = PanelsRig.Panel<PMIInterfacePanel>("PMI");
            var go = _panel.gameObject;
            SetField(_panel, "_titleText", Child(go, "PMI Title").AddComponent<TextMeshProUGUI>());
            SetField(_panel, "_backButton", Child(go, "Back"));
            SetField(_panel, "_minimiseButton", Child(go, "Minimise"));
            SetField(_panel, "_pmiOverviewPanel", Child(go, "Overview"));
            SetField(_panel, "_pmiPreviewRowParent", Child(go, "Preview Rows").transform);
            SetField(_panel, "_controlAllButtonsContainer", Child(go, "Control All"));
            // Row prefabs are made under the inactive "Prefabs" holder while being active
            // themselves, so copies start active. Each row gets its own progress and error panel,
            // which the error test reads back as ErrorPanelVM.
            var row = Prefabs.Make<PMIPreviewRow>("Preview Row");
            SetField(row, "_modelNameText", Child(row.gameObject, "Model").AddComponent<Text>());
            SetField(row, "_detailsText", Child(row.gameObject, "Details").AddComponent<Text>());
            SetField(row, "_selectButton", Child(row.gameObject, "Select").AddComponent<Button>());
            SetField(row, "_progressPanel", Panels.Progress());
            SetField(row, "_errorPanel", Panels.Error());
            SetField(_panel, "_pmiPreviewRowPrefab", row);
            // The single-PMI panel is a child of the PMI panel. Its "Views" child is where the
            // first test looks for view rows.
            _single = Child(go, "Single PMI").AddComponent<SinglePMIControlPanel>();
            var elementRow = Prefabs.Make<PMIElementRow>("Element Row");
            SetField(elementRow, "_pmiElementText", Child(elementRow.gameObject, "Name").AddComponent<TextMeshProUGUI>());
            SetField(elementRow, "_indentOffsetElement", Child(elementRow.gameObject, "Indent").AddComponent<LayoutElement>());
            SetField(elementRow, "_expandState", Child(elementRow.gameObject, "Expand"));
            SetField(elementRow, "_expandStateImage", Child(elementRow.gameObject, "Expand Image").AddComponent<Image>());
            SetField(elementRow, "_toggleOnImage", Child(elementRow.gameObject, "On Image").AddComponent<Image>());
            SetField(_single, "_elementRowPrefab", elementRow);
            SetField(_single, "_partsTreeParent", Child(_single.gameObject, "Parts").transform);
            SetField(_single, "_viewsTreeParent", Child(_single.gameObject, "Views").transform);
            SetField(_single, "_definitionNameText", Child(_single.gameObject, "Definition").AddComponent<Text>());
            SetField(_single, "_definitionSelectionButtons", Child(_single.gameObject, "Definition Buttons"));
            SetField(_panel, "_singlePMIControlPanel", _single);
            SetField(_panel, "_progressPanel", Panels.Progress());
            SetField(_panel, "_errorPanel", Panels.Error());

            // The dimension prefab has a MeshFilter and a vertex-colour renderer. The test finds
            // built dimensions by MeshFilter and by a name starting with "PMI Dimension", which
            // also matches copies whose names carry a suffix.
            var experiencePrefab = Prefabs.Make<PMIExperienceManager>("PMI Experience");
            var viewModel = experiencePrefab.gameObject.AddComponent<PMIViewModel>();
            SetField(viewModel, "_pmiDefinition", Prefabs.Make<Transform>("PMI Definition").gameObject);
            var dimension = Prefabs.Make<Transform>("PMI Dimension").gameObject;
            dimension.AddComponent<MeshFilter>();
            dimension.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/VertexColor"));
            SetField(viewModel, "_pmiDimension", dimension);
            SetField(viewModel, "_fsolMaterial", new Material(Shader.Find("Unlit/VertexColor")));
            SetField(experiencePrefab, "_pmiViewModel", viewModel);

            _pmi = Make<PMIManager>();
            SetField(_pmi, "_pmiInterfacePanel", _panel);
            SetField(_pmi, "_pmiExperienceManagerPrefab", experiencePrefab);
            _pmi.gameObject.SetActive(true);
            go.SetActive(true);
            // CoreUISceneManager.Start
            _pmi.Initialise();
            // One frame lets start-up work run. The first test then expects the panel inactive,
            // since no PMI is tracked yet.
            FrameLoop.Step();
        }

        public override void Dispose()
        {
            // AssemblyManager.Instance is shared, so it is cleared here; otherwise the next test
            // would find this model still managed.
            AssemblyManager.Instance.Clear();
            _cache.Dispose();
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Builds a one-item experience list. When xml is given, it also writes a zip with a single
        /// pmi.xml entry, named experience.Id + experience.File, whose write time is the
        /// experience's modified date. With null the experience exists but its file does not, which
        /// the tests use for the unavailable case.
        /// </summary>
        List<Experience> PmiExperience(string xml)
        {
            var experience = new Experience(Guid.NewGuid(), "PMI", "PMI", DateTime.UtcNow, "Pump_PMI.exp");
            if (xml != null)
                _cache.AddExperience(experience.Id + experience.File, experience.ModifiedDate, ("pmi.xml", Encoding.UTF8.GetBytes(xml)));
            return new List<Experience> { experience };
        }

        [Fact]
        public void ThePMIOfTheLoadedModel_IsListedAndShown_AndAViewTurnsItsDimensionsOn()
        {
            Assert.False(_panel.gameObject.activeSelf);

            // VRStart, once the model has loaded with a PMI experience.
            PMIManager.Instance.ManageNewPMIExperience(1, _model.transform, _cadFile, PmiExperience(PmiXml));

            Assert.True(_panel.IsAvailable && _panel.gameObject.activeSelf);
            var preview = _panel.GetPreviewRowForPMIExp(_panel.GetComponentsInChildren<PMIPreviewRow>().Single().PMIExperience);
            Assert.NotNull(preview);
            // The row's button becomes interactable only once the experience has loaded, so the
            // test waits on that rather than on a fixed number of frames.
            Assert.True(RunUntil(() => preview.GetComponentInChildren<Button>().interactable));
            Assert.Equal("1 PMI definition", preview.GetComponentsInChildren<Text>().Single(t => t.name == "Details").text);

            // With no layout open the PMI is opened at once: its views tree once the definition is processed.
            Assert.True(RunUntil(() => _single.CurrentPMIExperience != null && _single.CurrentPMIExperience.PMI_VM.CurrentPMIDefinition.DefinitionProcessed));
            FrameLoop.Step();
            // Inactive rows are included, so the order is the full tree order. It starts with the
            // File tag "Pump PMI", then the View3D viewName "Front", then the dimension its DimId
            // 20 points to, tagged "Flange note".
            var viewRows = _single.transform.Find("Views").GetComponentsInChildren<PMIElementRow>(true);
            var names = viewRows.Select(r => r.GetComponentInChildren<TextMeshProUGUI>(true).text).ToList();
            Assert.Equal(new[] { "Pump PMI", "Front", "Flange note" }, names.Take(3));

            // The dimensions are built under the model, hidden.
            var dimensions = _model.GetComponentsInChildren<MeshFilter>(true).Where(m => m.name.StartsWith("PMI Dimension")).ToList();
            // Two meshes are expected, one per Dimension element in the xml: id 10 under the part
            // and id 20 at file level. Both start hidden.
            Assert.Equal(2, dimensions.Count);
            Assert.All(dimensions, d => Assert.False(d.gameObject.activeSelf));
            // The definition's Dimensions list holds only the file-level note. Its mesh vertices
            // are that Line's start "0 0 0" and end "0 0.1 0".
            var note = _single.CurrentPMIExperience.PMI_VM.CurrentPMIDefinition.Dimensions.Single();
            Assert.Equal(new[] { Vector3.zero, new Vector3(0, 0.1f, 0) }, note.PMIElementGO.GetComponent<MeshFilter>().sharedMesh.vertices);

            // The view's visibility turns its dimension on.
            viewRows[1].OnPMIElementVisibilityPressed();
            Assert.True(note.PMIElementGO.activeSelf);
            Assert.Single(dimensions, d => d.gameObject.activeSelf);
        }
    
        [Fact]
        public void APMIFileThatCannotBeHad_ShowsTheErrorOnItsRow_AndRemovingTheModelsPMIClosesThePanel()
        {
            // No file exists for this experience and the server has nothing to give. The load
            // therefore ends on the row's error panel, with the button left off and no PMI opened.
            PMIManager.Instance.ManageNewPMIExperience(1, _model.transform, _cadFile, PmiExperience(null));
            var preview = _panel.GetComponentsInChildren<PMIPreviewRow>().Single();

            Assert.True(RunUntil(() => preview.ErrorPanelVM.gameObject.activeSelf));
            Assert.Equal("PMI Load Error", Panels.Title(preview.ErrorPanelVM));
            Assert.StartsWith("The experience file is not available at this time.", Panels.Text(preview.ErrorPanelVM));
            Assert.False(preview.GetComponentInChildren<Button>().interactable);
            Assert.Null(_single.CurrentPMIExperience);

            // Id 1 matches the id given when the experience was added. Removing the only tracked
            // PMI empties the rows, marks the panel unavailable, hides it and sets the "No PMIs"
            // title.
            PMIManager.Instance.RemoveTrackedPMIExperience(1);
            FrameLoop.Step();
            Assert.Empty(_panel.GetComponentsInChildren<PMIPreviewRow>());
            Assert.False(_panel.IsAvailable);
            Assert.False(_panel.gameObject.activeSelf);
            Assert.Equal("No PMIs", _panel.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == "PMI Title").text);
        }

        /// <summary>Offline with no server, a PMI package in the cache is loaded from there and kept; one not in the cache is not found.</summary>
        [Fact]
        public void Offline_ACachedPMIPackageIsLoadedAndKept_AndAMissingOneIsNotFound()
        {
            // With the server disposed, no refresh can reach it, so the cached package is the only
            // source.
            _cache.LoseServer();
            var cached = PmiExperience(PmiXml);
            // The package bytes are read before loading, so the later comparison shows the cache
            // file left byte for byte as it was.
            string file = Path.Combine(_cache.Cache.CachePath, cached[0].Id + cached[0].File);
            var package = File.ReadAllBytes(file);

            PMIManager.Instance.ManageNewPMIExperience(1, _model.transform, _cadFile, cached);
            var preview = _panel.GetComponentsInChildren<PMIPreviewRow>().Single();
            Assert.True(RunUntil(() => preview.GetComponentInChildren<Button>().interactable));
            Assert.Equal(package, File.ReadAllBytes(file));

            PMIManager.Instance.RemoveTrackedPMIExperience(1);
            FrameLoop.Step();
            PMIManager.Instance.ManageNewPMIExperience(1, _model.transform, _cadFile, PmiExperience(null));
            preview = _panel.GetComponentsInChildren<PMIPreviewRow>(true).Single(); // the panel closed with the first
            Assert.True(RunUntil(() => preview.ErrorPanelVM.gameObject.activeSelf));
            Assert.StartsWith("The experience file is not available at this time.", Panels.Text(preview.ErrorPanelVM));
        }
    }
}
