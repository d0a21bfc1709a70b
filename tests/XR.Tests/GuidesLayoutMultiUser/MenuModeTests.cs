using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.Tests.Tools;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>The panels the interaction menu offers by its mode.</summary>
    public class MenuModeTests : SceneTest
    {
        public MenuModeTests(ITestOutputHelper output) : base(output) { }

        /// <summary>
        /// The player with its interaction menu (its model selection lists the models), and a panel opened as its
        /// owner opens it; the web service turns checklists on, and the licensing manager, told of no licence
        /// features, holds them all.
        /// </summary>
        BasePanelBehaviour Open(string panel)
        {
            var web = StartWebService();
            web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text(
                "<ArrayOfPreference><Preference><Name>EnableChecklists</Name><Value>true</Value></Preference></ArrayOfPreference>"));
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing, 5));
            SetStatic(typeof(TimeAndMotionLicenseManager), "_instance", Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));
            var rig = PlayerRig.Create();
            SetField(rig.Menu, "_selectModelVM", Wired<XR.ModelSelect.SelectModelViewModel>(rig.Menu.transform));
            AddWired<XR.ModelSelect.SelectableRefreshManager>();
            FrameLoop.Step();
            switch (panel)
            {
                case "Comments":
                    // The comments manager's panel, with its menu toggles and review page.
                    Standby<XR.Comments.CommentsManager>();
                    var comments = Wired<XR.Comments.CommentsPanel>(null);
                    foreach (var toggle in new[] { "_partSelectToggle", "_partAttachToggle", "_stickyNoteToggle" })
                        GetField<Component>(comments, toggle).gameObject.AddComponent<UnityEngine.UI.Toggle>();
                    ToolsScene.Widgets(GetField<Component>(comments, "_reviewCommentPage"));
                    comments.Initialise(Wired<XR.Comments.CommentsViewModel>(null));
                    return comments;
                case "Checklists":
                    return GetField<BasePanelBehaviour>(AddWired<Solrelia.Checklists.ChecklistsManager>(), "_checklistsPanel");
                case "ProductStructure":
                    var structure = Wired<XR.ProductStructure.ProductStructurePanel>(null);
                    structure.Initialise();
                    return structure;
                case "PathAnalysis":
                    // What the path analysis follows in a layout: the layout behaviour, teleporting, the tabletop toggle.
                    StandbyWired<XR.ProductionLayout.LayoutBehaviour>();
                    StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
                    var tabletop = GetField<Solrelia.InteractionMenu.InteractionMenuToggle>(StandbyWired<Solrelia.InteractionMenu.MenuRowLayoutManage>(), "_tabletopViewToggle");
                    tabletop.gameObject.AddComponent<UnityEngine.UI.Toggle>();
                    tabletop.gameObject.AddComponent<CanvasGroup>();
                    tabletop.Initialise();
                    var pathAnalysis = Wired<Solrelia.PathAnalysis.PathAnalysisManager>(null);
                    pathAnalysis.EnsureInstance();
                    pathAnalysis.Initialise();
                    return GetField<BasePanelBehaviour>(pathAnalysis, "_pathPanel");
                default:
                    var presenterView = Wired<PresenterViewPanelBehaviour>(null);
                    presenterView.Initialise();
                    return presenterView;
            }
        }

        /// <summary>
        /// Each panel is offered in the menu modes the program sets where it is used, model selection and the other
        /// modes not; a mode only ever offers the presenter view panel, so each panel's own modes come last.
        /// </summary>
        [Theory]
        [InlineData("Comments", "MultiUserHost", "MultiUserHostLayouts", "MultiUserClient")]
        [InlineData("Checklists", "MultiUserHostLayouts", "MultiUserClient")]
        [InlineData("ProductStructure", "SingleUserVisualisation", "SingleUserExperience", "SingleUserLayouts", "MultiUserHost", "MultiUserHostLayouts")]
        [InlineData("PathAnalysis", "SingleUserLayouts", "MultiUserHostLayouts", "MultiUserClient")]
        [InlineData("PresenterView", "MultiUserHost", "MultiUserHostLayouts", "MultiUserClient")]
        public void APanelIsOfferedInItsMenuModesOnly(string panel, params string[] names)
        {
            var offered = Open(panel);
            // Closed from the panels list: only a mode offers it again.
            offered.ClosePanel();
            var menu = InteractionMenuManager.Instance;
            var modes = names.Select(Enum.Parse<InteractionMenuMode>).ToArray();

            foreach (var mode in Enum.GetValues(typeof(InteractionMenuMode)).Cast<InteractionMenuMode>().Distinct().Except(modes))
            {
                menu.SetInteractionMenuMode(mode);
                Assert.False(offered.IsAvailable, "offered in mode " + (int)mode);
            }
            foreach (var mode in modes)
            {
                menu.SetInteractionMenuMode(mode);
                Assert.True(offered.IsAvailable, "not offered in mode " + (int)mode);
            }
        }
    }
}
