using Solrelia.Checklists;
using Solrelia.InteractionMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using Xunit;
using static XR.Tests.SolreliaJobs.ScenePieces;

namespace XR.Tests.SolreliaJobs
{
    /// <summary>J7: checklists in a layout (the server's checklist list; the feature is off in a single-user layout).</summary>
    public class ChecklistTests : EngineTest
    {
        readonly XRRig _rig;

        public ChecklistTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>The layout's checklist manager with its floating panel, pin manager and menu toggles.</summary>
        ChecklistsManager MakeChecklists(GameObject parent)
        {
            var go = Child(parent, "Checklists");
            var manager = go.AddComponent<ChecklistsManager>();
            var panel = Add<ChecklistsPanel>(go, "Checklists Panel");
            panel.gameObject.AddComponent<RectTransform>();
            TitleBar(panel);
            SetField(manager, "_checklistsPanel", panel);
            var pins = Add<ChecklistPinManager>(go, "Pins");
            SetField(pins, "_pinPrefab", Child(null, "Pin"));
            SetField(manager, "_pinManager", pins);
            foreach (var field in new[] { "_pinToggle", "_partSelectToggle" })
            {
                var toggle = Add<InteractionMenuToggle>(go, field);
                toggle.gameObject.AddComponent<Toggle>();
                SetField(manager, field, toggle);
            }
            SetField(manager, "_titleText", Add<TextMeshProUGUI>(go, "Title"));
            return manager;
        }

        [Fact]
        public void InASingleUserLayoutChecklistsAreOffAndTheServersChecklistsAreListedForASession()
        {
            using var server = new FakeWebService();
            server.On("GET", "MultiUserSessions/Templates", _ => FakeWebService.Response.Text(
                "<ArrayOfTemplate><Template><Id>0f8fad5b-d9cb-469f-a165-70867728950e</Id><Name>Press start-up</Name>" +
                "<Description>Checks before the first run</Description></Template>" +
                "<Template><Id>7c9e6679-7425-40de-944b-e07fc1f90ae7</Id><Name>Guard fitting</Name></Template></ArrayOfTemplate>"));
            StartLicensing();
            XR.External.WebClientManager.Create(server.BaseUrl);
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            var layout = Child(null, "Layout");
            layout.SetActive(false);
            Panels(layout);
            _rig.Wake();
            menus.Wake();
            FrameLoop.Step();
            menus.Menu.SetInteractionMenuMode(InteractionMenuMode.SingleUserLayouts);

            // The single-user layout loads: the checklist feature turns itself off and its panel closes.
            var manager = MakeChecklists(layout);
            layout.SetActive(true);
            FrameLoop.Step();
            Assert.Same(manager, ChecklistsManager.Instance);
            var panel = GetField<ChecklistsPanel>(manager, "_checklistsPanel");
            Assert.False(panel.IsAvailable);
            Assert.False(panel.gameObject.activeSelf);

            // The checklists a session host can start come from the server's template list.
            var identifiers = manager.GetAvailableChecklistIdentifiers();
            Assert.Equal(2, identifiers.Count);
            Assert.Equal("Press start-up", identifiers[0].Name);
            Assert.Equal(new System.Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), identifiers[0].Id);
            Assert.Equal("Checks before the first run", identifiers[0].Description);
            Assert.Contains(server.Requests, r => r.Path == "MultiUserSessions/Templates" && r.Query == "?DataType=Checklist");
        }
    }
}
