/*
 * Tests of the model list's create-layout panel and of the layout package. The two create tests
 * build the panel with ShowCreatePanel against a served or faked web service, drive its name
 * checks and confirm, then check what was uploaded, what error was shown and how often the model
 * list was refreshed. The two package tests save layouts with SaveLayout, read them back with
 * LoadProductionLayoutFile and compare the results, mostly as XML through Serialize and Reread.
 * Both package tests reuse one loader across several loads to check that a later load does not
 * keep state from an earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using System.Xml.Serialization;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.ModelSelect;
using XR.ProductionLayout;
using XR.UI;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Production layouts: creating one from the model list, and the layout package.</summary>
    public class LayoutTests : SceneTest
    {
        public LayoutTests(ITestOutputHelper output) : base(output) { }

        /// <summary>
        /// The panel under test, set by ShowCreatePanel and read back by the create tests for its
        /// private fields.
        /// </summary>
        CreateLayoutBehaviour _panel;
        /// <summary>
        /// Counts calls of the refresh callback given to Show; xUnit makes a new class instance for
        /// each test, so each test starts at zero.
        /// </summary>
        int _refreshes;

        /// <summary>
        /// Builds one text field for the panel, found by type name in the assembly that defines
        /// BaseTSInputField.
        /// </summary>
        static BaseTSInputField InputField()
        {
            // The panel's text fields: the project's own input field over a TMP input field.
            var type = typeof(BaseTSInputField).Assembly.GetType("XR.UI.TSInputField");
            var go = new GameObject("Input");
            // The object stays inactive while the component is added and wired, so the component's
            // Awake runs only at SetActive(true), after Wire has set its fields.
            go.SetActive(false);
            var field = (BaseTSInputField)go.AddComponent(type);
            Wire(field);
            go.SetActive(true);
            return field;
        }

        /// <summary>The create-layout panel of the model list, shown for a base model (the web service connected).</summary>
        void ShowCreatePanel(Guid baseModel)
        {
            BuildRig();
            var toggle = AddWired<TSToggle>();
            // The panel's name, description and confirm fields are set to these objects before it
            // wakes.
            _panel = Wired<CreateLayoutBehaviour>(null, ("_nameInput", InputField()), ("_descriptionInput", InputField()), ("_confirmButton", toggle));
            // The callback only counts and completes at once; a successful upload should call it
            // once and a refused one never.
            _panel.Show(baseModel, async () => { _refreshes++; await System.Threading.Tasks.Task.CompletedTask; });
        }

        static Layout ReadLayout(string dataPath, byte[] package)
        {
            // Each read writes to a new file name, so reading several packages in one test never
            // overwrites an earlier file.
            var file = Path.Combine(dataPath, Guid.NewGuid() + ".exp");
            File.WriteAllBytes(file, package);
            var loader = new LoadProductionLayoutFile();
            // A failed load fails the test with the loader's own error text as the message.
            Assert.True(loader.LoadFromZip(file, out var error), error);
            return loader.ProductionLayout;
        }

        /// <summary>The new layout is stored on the base model by the web service (stubs/WebService), which lists it there.</summary>
        [Fact]
        public void CreateLayout_UploadsANewEmptyLayoutOnTheBaseModel()
        {
            // The served data folder holds a single model, so the listing yields exactly one
            // entry, whose id becomes the base model.
            UseWebService(ServeDataFolder(folder => WritePumpModel(folder, "models/Pump.glb", DateTime.UtcNow)).Url);
            var baseModel = ListedModels().Single().Id;
            ShowCreatePanel(baseModel);
            // The panel proposes a default name before anything is typed.
            Assert.StartsWith("Layout_", GetField<BaseTSInputField>(_panel, "_nameInput").text);

            GetField<BaseTSInputField>(_panel, "_nameInput").text = "Line 3";
            // The name goes both into the field and through the change handler, as typing would,
            // so the panel's checks see it.
            _panel.OnCustomNameChanged("Line 3");
            GetField<BaseTSInputField>(_panel, "_descriptionInput").text = "Body shop, second floor";
            _panel.OnConfirm();

            // The panel hides itself once the upload is over; the wait gives up after the timeout
            // and fails the assert.
            Assert.True(RunUntil(() => !_panel.gameObject.activeSelf, 10));
            // The base model, fetched again from the service, must now list exactly one
            // experience: the new layout.
            var listed = Await(WebClientManager.Instance.GetCADFileAsync(baseModel, false)).cad.Experiences.Single();
            Assert.Equal(("Line 3", EExperienceType.Layout), (listed.Name, listed.ExperienceType));
            // The package is fetched through the file cache, which returns a local path rather
            // than the bytes.
            string package = Await(XR.General.Managers.Get<FileCacheManager>().RequestExperienceAsync(baseModel, listed.File, listed.Id, listed.ModifiedDate));
            var layout = ReadLayout(DataPath, File.ReadAllBytes(package));
            Assert.Equal("Line 3", layout.name);
            Assert.Equal("Body shop, second floor", layout.description);
            Assert.Equal(1, _refreshes);
        }

        /// <summary>
        /// The panel refuses names the upload can't use, and a layout the web service refuses is reported
        /// (the panel still closes, the model list is not refreshed).
        /// </summary>
        [Fact]
        public void CreateLayout_RefusesBadNamesAndReportsARefusedUpload()
        {
            var web = StartWebService();
            // Every POST to Experiences is answered 403 with an empty body, and the base model is
            // a random id that nothing lists.
            web.On("POST", "Experiences", r => FakeWebService.Response.Text("", 403));
            ShowCreatePanel(Guid.NewGuid());
            var confirm = GetField<TSToggle>(_panel, "_confirmButton");
            var message = GetField<TMP_Text>(_panel, "_messageLabel");

            // An empty name, then one with "/", each disable confirm with their own message; a
            // valid name enables it and clears the message.
            _panel.OnCustomNameChanged("");
            Assert.False(confirm.interactable);
            Assert.Equal("Custom Name can not be empty", message.text);
            _panel.OnCustomNameChanged("Line/3");
            Assert.False(confirm.interactable);
            Assert.Equal("Custom Name can not contain the \"/\" character", message.text);
            _panel.OnCustomNameChanged("Line 3");
            Assert.True(confirm.interactable);
            Assert.Equal("", message.text);

            _panel.OnConfirm();

            // The error panel is the interaction menu manager's, which is where the refused upload
            // is reported.
            var error = GetField<XR.General.ErrorPanelViewModel>(InteractionMenuManager.Instance, "_errorPanelVM");
            Assert.True(RunUntil(() => !_panel.gameObject.activeSelf, 10));
            Assert.True(error.gameObject.activeSelf);
            Assert.Equal("Error: you do not have the capability to create new layouts", GetField<TMP_Text>(error, "_errorText").text);
            Assert.Equal(0, _refreshes);
        }

        /// <summary>
        /// The layout package keeps the layout (its components of every kind, their poses and states), the path
        /// analyses and the drawn tool lines; a design review package (review.xml) reads as a layout; a package
        /// without a layout, or no package at all, is refused with a message.
        /// </summary>
        [Fact]
        public void LayoutPackage_RoundTripsAndRefusesWhatIsNotALayout()
        {
            // One component of each kind the package writes, each with the fields of its kind set.
            var layout = new Layout
            {
                name = "Line 3",
                description = "Body shop",
                Components = new LayoutComponent[]
                {
                    new LayoutComponent { Name = "Robot", InstanceID = 1, Type = ComponentType.Locked, Position = "1 0 2", Orientation = "0 0 0 0 1 0 0 0 1", Station = "Weld", GUID = Guid.NewGuid(), Status = ComponentStatus.New },
                    new LayoutComponentPoseable { Name = "Worker", InstanceID = 2, PoseableType = PoseableType.Jack, Pose = "3" },
                    new LayoutComponentSliceFile { Name = "Floor plan", InstanceID = 3, BaseModelGUID = Guid.NewGuid() },
                    new LayoutComponentPointCloud { Name = "Hall scan", InstanceID = 4, ReadOneInEveryX = 8 }
                },
                teleport = new LayoutTeleport()
            };
            // The source type is set here so the load can be checked to keep it.
            layout.SetLayoutSourceType(LayoutSourceType.XRClientSave);
            var paths = new List<PathAnalysisDefinition> { new PathAnalysisDefinition { Name = "Fit door", GUID = Guid.NewGuid(), Paths = new List<Solrelia.PathAnalysis.Path>() } };
            var lines = new ToolLines { Lines = new List<MeshLine> { new MeshLine { InstanceId = 7, Width = 0.01f, ColourString = "1 0 0 1", PositionStrings = new List<string> { "0 0 0", "1 0 0" } } } };

            var package = new SaveLayout().SaveToZipBytes(layout, paths, lines);
            var file = Path.Combine(DataPath, "layout.exp");
            File.WriteAllBytes(file, package);
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(file, out var error), error);

            // The loaded layout is compared with the XML-reread copy rather than with the layout
            // itself, so that lists left unset compare equal.
            Assert.Equal(Serialize(Reread(layout)), Serialize(loader.ProductionLayout));
            Assert.Equal(LayoutSourceType.XRClientSave, loader.ProductionLayout.GetLayoutSourceType);
            Assert.Equal("Fit door", loader.PathAnalysisDefinitions.Single().Name);
            Assert.Equal(paths[0].GUID, loader.PathAnalysisDefinitions.Single().GUID);
            Assert.Equal(new[] { "0 0 0", "1 0 0" }, loader.ToolMeshLines.Lines.Single().PositionStrings);

            var review = Path.Combine(DataPath, "review.exp");
            var layoutXml = new MemoryStream();
            // The saved layout.xml is copied unchanged into a new archive under the name
            // review.xml.
            using (var saved = Ionic.Zip.ZipFile.Read(file)) saved["layout.xml"].Extract(layoutXml);
            using (var zip = new Ionic.Zip.ZipFile()) { zip.AddEntry("review.xml", layoutXml.ToArray()); zip.Save(review); }
            Assert.True(new LoadProductionLayoutFile().LoadFromZip(review, out error), error);

            var noLayout = Path.Combine(DataPath, "guide.exp");
            using (var zip = new Ionic.Zip.ZipFile()) { zip.AddEntry("guide.xml", "<guide/>"); zip.Save(noLayout); }
            // The loader still holds the layout from its first load; a failed load must clear it.
            Assert.False(loader.LoadFromZip(noLayout, out error));
            Assert.Null(loader.ProductionLayout);
            // A path with no file fails with its own message instead of throwing.
            Assert.False(loader.LoadFromZip(Path.Combine(DataPath, "missing.exp"), out error));
            Assert.Equal("The experience package file could not be found!", error);
        }

        /// <summary>A saved package is its archive and no more; a package without tool lines, read after one with them, has none.</summary>
        [Fact]
        public void LayoutPackage_HoldsOnlyItsArchiveAndToolLinesDoNotCarryOver()
        {
            // An empty layout: only tool lines differ between the two packages.
            var layout = new Layout { name = "Line 3", Components = new LayoutComponent[0], teleport = new LayoutTeleport() };
            var lines = new ToolLines { Lines = new List<MeshLine> { new MeshLine { InstanceId = 7, Width = 0.01f, ColourString = "1 0 0 1", PositionStrings = new List<string> { "0 0 0", "1 0 0" } } } };
            var withLines = Path.Combine(DataPath, "lines.exp");
            // Written to disk at once; the second package stays in memory so its final bytes can
            // be checked first.
            File.WriteAllBytes(withLines, new SaveLayout().SaveToZipBytes(layout, null, lines));
            var package = new SaveLayout().SaveToZipBytes(layout, null, null);
            // The archive ends with its end-of-central-directory record (22 bytes, no comment).
            Assert.Equal(0x06054b50u, BitConverter.ToUInt32(package, package.Length - 22));
            var withoutLines = Path.Combine(DataPath, "plain.exp");
            File.WriteAllBytes(withoutLines, package);

            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(withLines, out var error), error);
            Assert.Single(loader.ToolMeshLines.Lines);
            // The same loader, reused after a package with one line, must leave ToolMeshLines null
            // rather than keep the earlier lines.
            Assert.True(loader.LoadFromZip(withoutLines, out error), error);
            Assert.Null(loader.ToolMeshLines);
        }

        /// <summary>The layout as XML reads it back (lists left unset read as empty).</summary>
        static Layout Reread(Layout layout) => (Layout)new XmlSerializer(typeof(Layout)).Deserialize(new StringReader(Serialize(layout)));

        /// <summary>
        /// Both sides of each comparison go through this one serializer, so the XML text differs
        /// only where the data does.
        /// </summary>
        static string Serialize(Layout layout)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(Layout)).Serialize(writer, layout);
            return writer.ToString();
        }
    }
}
