using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.General;
using XR.ProductionLayout;
using XR.ProductionLayout.ComponentManipulationAnalysis;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Component manipulation analysis in a layout: behind the time-and-motion licence.</summary>
    public class ComponentManipulationAnalysisTests : SceneTest
    {
        public ComponentManipulationAnalysisTests(ITestOutputHelper output) : base(output) { }

        ComponentManipulationAnalysisManager _cma;

        /// <summary>
        /// The layout scene's analysis parts over a web service whose client functionality names the given
        /// licensing mode (none: a web service from before licence features, which licenses time and motion).
        /// </summary>
        void BuildLayoutScene(string licensingMode)
        {
            var web = StartWebService();
            var functionality = licensingMode == null ? "" :
                $"<Functionality><Name>LicensingMode</Name><Available>true</Available><Version>{licensingMode}</Version></Functionality>";
            web.On("GET", "ClientApp/Functionality", r => FakeWebService.Response.Text($"<ArrayOfFunctionality>{functionality}</ArrayOfFunctionality>"));
            LicensingManager.Instance.RefreshClientFunctionality();
            Assert.True(RunUntil(() => !LicensingManager.Instance.IsProcessingClientFunctionalities, 10));
            // The time-and-motion licence manager is made once per run, on the licensing manager of that run.
            SetStatic(typeof(TimeAndMotionLicenseManager), "_instance", Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));

            BuildRig();
            SetField(StandbyWired<InteractionMenuLayoutManager>(), "_activeActionKey", "LayoutActiveActions");
            StandbyWired<LayoutBehaviour>();
            StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
            var manageRow = StandbyWired<Solrelia.InteractionMenu.MenuRowLayoutManage>();
            var tabletop = GetField<Solrelia.InteractionMenu.InteractionMenuToggle>(manageRow, "_tabletopViewToggle");
            // The menu row's tabletop toggle, as the menu prefab holds it (a toggle in a canvas group).
            tabletop.gameObject.AddComponent<UnityEngine.UI.Toggle>();
            tabletop.gameObject.AddComponent<CanvasGroup>();
            tabletop.Initialise();
            // The layout behaviour's wake-up: the path analysis and analysis managers are made the instances, then
            // initialised in that order.
            var pathAnalysis = Wired<Solrelia.PathAnalysis.PathAnalysisManager>(null);
            _cma = AddWired<ComponentManipulationAnalysisManager>();
            pathAnalysis.EnsureInstance();
            _cma.EnsureInstance();
            pathAnalysis.Initialise();
            _cma.Initialise();
        }

        [Fact]
        public void Analysis_APartMovedFromItsStartToItsPlaceCompletesTheAttempt()
        {
            BuildLayoutScene(null);
            var part = Add<ComponentInstance>();
            part.transform.position = new Vector3(2, 0, 1);

            _cma.TryEnterCMAMode();
            Assert.True(RunUntil(() => _cma.InCMAMode, 5));
            Assert.Equal(CMAState.SelectComponent, _cma.CurrentCMAState);
            _cma.ComponentPartSelected(part);
            var target = Assert.Single(_cma.CurrentAnalysisTargets);
            _cma.SetCurrentState(CMAState.SetStartPosition);
            part.transform.position = new Vector3(0, 0, 0);
            FrameLoop.Step();
            _cma.ConfirmAnalysisTargetsStartPositions();
            Assert.Equal(CMAState.ReadyToMoveToEnd, _cma.CurrentCMAState);

            part.transform.position = new Vector3(1, 0, 0.5f);
            FrameLoop.Step();
            Assert.Equal(CMAState.ManipulatingComponent, _cma.CurrentCMAState);
            part.transform.position = new Vector3(2.02f, 0, 1);
            FrameLoop.Step();
            Assert.Equal(CMAState.ManipulationSuccessfullyComplete, _cma.CurrentCMAState);
            Assert.Equal(new Vector3(2, 0, 1), part.transform.position);

            _cma.ExitCMAMode();
            Assert.False(_cma.InCMAMode);
            Assert.Empty(_cma.CurrentAnalysisTargets);
        }

        [Fact]
        public void Analysis_RefusedWithoutATimeAndMotionLicence()
        {
            BuildLayoutScene("2021");

            _cma.TryEnterCMAMode();

            var error = GetField<ErrorPanelViewModel>(InteractionMenuManager.Instance, "_errorPanelVM");
            Assert.True(RunUntil(() => error.gameObject.activeInHierarchy, 10));
            Assert.Equal("Time and Motion License", GetField<TMP_Text>(error, "_titleText").text);
            FrameLoop.Run(5);
            Assert.False(_cma.InCMAMode);
        }
    }
}
