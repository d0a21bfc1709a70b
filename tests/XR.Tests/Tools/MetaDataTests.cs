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
    /// <summary>J8: in info mode, the part the pointer selects shows its metadata from the web service, filtered.</summary>
    public class MetaDataTests : ToolsTest
    {
        const string CoverData =
            "<Data name=\"Cover\">" +
            "<Category name=\"General\"><Item name=\"Material\">Cast iron</Item><Item name=\"Mass\">12.5 kg</Item></Category>" +
            "<Category name=\"Supplier\"><Item name=\"Name\">Acme</Item></Category>" +
            "</Data>";

        [Fact]
        public void SelectingAPartInInfoModeShowsItsMetadataFromTheService()
        {
            using var service = new FakeWebService();
            ToolsScene.Services(service);
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            var rig = PlayerRig.Create();

            // The CoreUI metadata panel, initialised as CoreUISceneManager does, and VRStart's metadata manager.
            var panel = ToolsScene.MetaDataPanel();
            panel.gameObject.SetActive(true);
            panel.Initialise();
            var metaData = Make<MetaDataManager>();
            metaData.gameObject.SetActive(true);
            var container = new GameObject("ModelContainer").transform;
            ToolsScene.VRStart(container, rig.OtherOverlay, metaData: metaData);
            var model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), container);
            service.On("GET", $"binarymodels/{model.File.Id}/Cover", _ => FakeWebService.Response.Text(CoverData));

            // The panel's info toggle, then the trigger on the cover.
            panel.SetMetaDataEnabled(true);
            rig.Aim(model.Part("MESH_Cover").position);
            rig.RightTrigger(true);
            rig.RightTrigger(false);

            Assert.True(RunUntil(() => panel.HasValidInstance));
            Assert.Contains(service.Requests, r => r.Method == "GET" && r.Path == $"binarymodels/{model.File.Id}/Cover");
            string[] Shown<T>() where T : Component => panel.GetComponentsInChildren<T>()
                .Select(c => string.Join("=", c.GetComponentsInChildren<TMP_Text>().Select(t => t.text))).ToArray();
            Assert.Equal(new[] { "General", "Supplier" }, Shown<CategoryPanelViewModel>());
            Assert.Equal(new[] { "Material=Cast iron", "Mass=12.5 kg", "Name=Acme" }, Shown<ItemPanelViewModel>());

            // The filter: hide the mass row, then done.
            panel.OnFilteringButtonPressed();
            var massRow = panel.FilteringPanel.GetComponentsInChildren<FilteringRowData>().Single(r => r.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Mass"));
            massRow.OnRowButtonPressed(false);
            panel.FilteringPanel.OnDoneButtonPressed();
            Assert.Equal(new[] { "Material=Cast iron", "Name=Acme" }, Shown<ItemPanelViewModel>());
            AssertNoExceptions();
        }
    }
}
