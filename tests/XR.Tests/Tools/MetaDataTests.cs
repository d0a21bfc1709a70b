/*
 * Drives the metadata panel end to end. A fake web service answers GET binarymodels/{id}/{part}
 * with XML, the rig aims at a mesh of the loaded model and pulls the right trigger, and the
 * panel's categories and items are read back as text. The filter hides item rows. These tests show
 * that its choices carry over to another part's category of the same name, that a fully hidden
 * category is marked, and that everything can be shown again. A part with no data gives an error
 * title. Closing the panel while a request is held back leaves it empty once the answer arrives.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.MetaData;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>In info mode, the part the pointer selects shows its metadata from the web service, filtered.</summary>
    public class MetaDataTests : ToolsTest
    {
        /// <summary>
        /// Two categories holding three items in all. The request path for this data ends in the
        /// part name "Cover".
        /// </summary>
        const string CoverData =
            "<Data name=\"Cover\">" +
            "<Category name=\"General\"><Item name=\"Material\">Cast iron</Item><Item name=\"Mass\">12.5 kg</Item></Category>" +
            "<Category name=\"Supplier\"><Item name=\"Name\">Acme</Item></Category>" +
            "</Data>";

        FakeWebService _service;
        PlayerRig _rig;
        MetaDataPanelViewModel _panel;
        LoadedModel _model;

        /// <summary>
        /// Each test calls this itself and adds its routes afterwards. The routes must be in place
        /// before a part is selected, since selection is what sends the request.
        /// </summary>
        void LoadScene()
        {
            _service = new FakeWebService();
            ToolsScene.Services(_service);
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            _rig = PlayerRig.Create();

            // The CoreUI metadata panel, initialised as CoreUISceneManager does, and VRStart's metadata manager.
            _panel = ToolsScene.MetaDataPanel();
            _panel.gameObject.SetActive(true);
            _panel.Initialise();
            var metaData = Make<MetaDataManager>();
            metaData.gameObject.SetActive(true);
            var container = new GameObject("ModelContainer").transform;
            ToolsScene.VRStart(container, _rig.OtherOverlay, metaData: metaData);
            _model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), container);
            // Info mode (the panel's toggle).
            _panel.SetMetaDataEnabled(true);
        }

        public override void Dispose()
        {
            // The service is disposed before the base teardown. The null-conditional covers a test
            // that ends before LoadScene assigns it.
            _service?.Dispose();
            base.Dispose();
        }

        void Select(string part)
        {
            // Aiming at the part's position, then a press and a release, makes one selection.
            _rig.Aim(_model.Part(part).position);
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);
        }

        /// <summary>
        /// Each matching component becomes one string of its TMP_Text children joined by "=". An
        /// item row reads "Mass=12.5 kg", and a category row with only its heading reads "General".
        /// </summary>
        string[] Shown<T>() where T : Component => _panel.GetComponentsInChildren<T>()
            .Select(c => string.Join("=", c.GetComponentsInChildren<TMP_Text>().Select(t => t.text))).ToArray();

        /// <summary>
        /// Passing true includes inactive children, so the title text is found even when its object
        /// is hidden.
        /// </summary>
        string Title => _panel.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "_nameText").text;

        [Fact]
        public void SelectingAPartInInfoModeShowsItsMetadataFromTheService()
        {
            LoadScene();
            var service = _service;
            var rig = _rig;
            var panel = _panel;
            var model = _model;
            service.On("GET", $"binarymodels/{model.File.Id}/Cover", _ => FakeWebService.Response.Text(CoverData));

            // The trigger on the cover.
            rig.Aim(model.Part("MESH_Cover").position);
            rig.RightTrigger(true);
            rig.RightTrigger(false);

            // The wait ends once the panel holds parsed data. The request itself is then checked
            // by its method and path.
            Assert.True(RunUntil(() => panel.HasValidInstance));
            Assert.Contains(service.Requests, r => r.Method == "GET" && r.Path == $"binarymodels/{model.File.Id}/Cover");
            Assert.Equal(new[] { "General", "Supplier" }, Shown<CategoryPanelViewModel>());
            Assert.Equal(new[] { "Material=Cast iron", "Mass=12.5 kg", "Name=Acme" }, Shown<ItemPanelViewModel>());

            // The filter: hide the mass row, then done.
            panel.OnFilteringButtonPressed();
            var massRow = panel.FilteringPanel.GetComponentsInChildren<FilteringRowData>().Single(r => r.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Mass"));
            // false marks the row hidden. The panel only changes when Done is pressed.
            massRow.OnRowButtonPressed(false);
            panel.FilteringPanel.OnDoneButtonPressed();
            Assert.Equal(new[] { "Material=Cast iron", "Name=Acme" }, Shown<ItemPanelViewModel>());
            AssertNoExceptions();
        }
    
        [Fact]
        public void TheFilterIsKeptPerCategoryNameAcrossPartsAndACategoryWithAllRowsHiddenSaysSo()
        {
            LoadScene();
            _service.On("GET", $"binarymodels/{_model.File.Id}/Cover", _ => FakeWebService.Response.Text(CoverData));
            _service.On("GET", $"binarymodels/{_model.File.Id}/Body", _ => FakeWebService.Response.Text(
                "<Data name=\"Body\"><Category name=\"General\"><Item name=\"Material\">Steel</Item><Item name=\"Mass\">40 kg</Item></Category></Data>"));

            Select("MESH_Cover");
            Assert.True(RunUntil(() => _panel.HasValidInstance));
            // Hide the supplier category's only row, and the mass row.
            _panel.OnFilteringButtonPressed();
            foreach (var row in _panel.FilteringPanel.GetComponentsInChildren<FilteringRowData>()
                .Where(r => r.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Mass" || t.text == "Name")))
            {
                row.OnRowButtonPressed(false);
            }
            _panel.FilteringPanel.OnDoneButtonPressed();
            // Supplier's only row, Name, is hidden. The category keeps its heading, with the
            // italic suffix added, instead of disappearing.
            Assert.Equal(new[] { "General", "Supplier<i> - All Data Hidden</i>" }, Shown<CategoryPanelViewModel>());
            Assert.Equal(new[] { "Material=Cast iron" }, Shown<ItemPanelViewModel>());

            // Another part's "General" category shares the filter: its mass row stays hidden.
            Select("MESH_Body");
            // Waiting for the title to change shows that Body's data has replaced Cover's.
            Assert.True(RunUntil(() => Title == "Body"));
            // Body's General category also has Material and Mass. Mass stays hidden because the
            // hidden row carries over by the category name "General", not by the part.
            Assert.Equal(new[] { "Material=Steel" }, Shown<ItemPanelViewModel>());

            // Show all (the filter's button) brings every row back.
            _panel.OnFilteringButtonPressed();
            // true shows every row in every category again.
            _panel.FilteringPanel.OnSetAllVisibilityButtonPressed(true);
            _panel.FilteringPanel.OnDoneButtonPressed();
            Assert.Equal(new[] { "Material=Steel", "Mass=40 kg" }, Shown<ItemPanelViewModel>());
            AssertNoExceptions();
        }

        [Fact]
        public void WhenTheServiceHasNoDataForThePartThePanelSaysSoInItsTitle()
        {
            LoadScene();
            // No route for the cover: the service answers 404.
            Select("MESH_Cover");
            // With no route the fake answers 404. The panel then writes "part: Error:message" as
            // its title, stays without valid data and shows no rows.
            Assert.True(RunUntil(() => Title.Contains("Error")));
            Assert.Equal("Cover: Error:Failed to obtain data.", Title);
            Assert.False(_panel.HasValidInstance);
            Assert.Empty(Shown<ItemPanelViewModel>());
            AssertNoExceptions();
        }

        [Fact]
        public void ClosingThePanelWhileTheDataLoadsDropsIt()
        {
            LoadScene();
            // The route blocks on this event for up to 5 s, so the request is still outstanding
            // when the panel is closed.
            using var release = new System.Threading.ManualResetEventSlim();
            _service.On("GET", $"binarymodels/{_model.File.Id}/Cover", _ =>
            {
                release.Wait(5000);
                return FakeWebService.Response.Text(CoverData);
            });
            Select("MESH_Cover");
            // Three frames give the selection time to send the request.
            FrameLoop.Run(3);
            // The panel's close button while the request is out.
            _panel.ClosePressed();
            release.Set();
            // Once released, the answer needs time to be delivered. Frames, a short sleep and then
            // more frames give it that chance, and the asserts show that the closed panel does not
            // show it.
            FrameLoop.Run(30);
            System.Threading.Thread.Sleep(200);
            FrameLoop.Run(30);
            Assert.False(_panel.HasValidInstance);
            Assert.Empty(Shown<ItemPanelViewModel>());
            AssertNoExceptions();
        }
}
}
