using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Floating panels are listed, shown and summoned from the list, minimised, kept aside and brought back, and closed.</summary>
    public class PanelsTests : EngineTest
    {
        readonly XRRig _rig;
        readonly HandMenuRig _menus;
        readonly PanelsRig _panels;
        readonly BasePanelBehaviour _metadata, _comments;

        public PanelsTests()
        {
            _rig = new XRRig();
            _rig.AddPointers().AddControllers();
            _menus = new HandMenuRig(_rig);
            _panels = new PanelsRig();
            _rig.Wake();
            _menus.Wake();
            _panels.Wake();
            _metadata = PanelsRig.Panel<BasePanelBehaviour>("Metadata");
            _comments = PanelsRig.Panel<BasePanelBehaviour>("Comments");
            foreach (var panel in new[] { _metadata, _comments })
            {
                panel.gameObject.SetActive(true);
                // What each panel does as it starts: it joins the panels manager, hidden until asked for.
                panel.InitialisePanel();
                panel.SetPanelIsShowing(false);
            }
            FrameLoop.Run(2);
        }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        [Fact]
        public void TheListShowsAndSummonsAPanel_MinimisedPanelsComeBack_AndAClosedPanelLeavesTheList()
        {
            // The menu's panels toggle shows the list, a row per available panel, by name.
            _menus.Menu.SetPanelsDisplayActiveState(true);
            Assert.True(_panels.Interface.gameObject.activeSelf);
            var rows = _panels.Rows.GetComponentsInChildren<global::Solrelia.Panels.PanelInterfaceListRow>();
            Assert.Equal(new[] { "Comments", "Metadata" }, rows.Select(PanelsRig.Name));
            Assert.Same(_panels.ShowingIcon, PanelsRig.ShowHideIcon(_panels.RowOf(_metadata)));

            // Its row shows the panel, summoned a metre in front of the head (the list is further off).
            _panels.RowOf(_metadata).OnRowButtonPressed();
            Assert.True(_metadata.IsShowing && _metadata.gameObject.activeSelf);
            Assert.True((_metadata.transform.position - (_rig.Head.position + _rig.Head.forward)).magnitude < 1e-4f);
            Assert.Same(_panels.HiddenIcon, PanelsRig.ShowHideIcon(_panels.RowOf(_metadata)));
            Assert.Same(_panels.Container, _metadata.transform.parent);

            // Panels not kept are put aside (as a recording does) and brought back afterwards.
            _panels.RowOf(_comments).OnRowButtonPressed();
            var putAside = _panels.Manager.MinimiseAvailablePanels(new List<BasePanelBehaviour> { _comments });
            Assert.Equal(new[] { _metadata }, putAside);
            Assert.False(_metadata.gameObject.activeSelf);
            Assert.True(_comments.gameObject.activeSelf);
            _panels.Manager.ShowSelectedPanels(putAside);
            Assert.True(_metadata.IsShowing);

            // The title bar's minimise hides it; the list's close takes it off the list.
            _metadata.PanelTitleBar.OnMinimiseButtonPressed();
            Assert.False(_metadata.gameObject.activeSelf);
            _panels.RowOf(_comments).OnClosePanelButtonPressed();
            Assert.False(_comments.IsAvailable || _comments.gameObject.activeSelf);
            Assert.Equal(new[] { "Metadata" }, _panels.Rows.GetComponentsInChildren<global::Solrelia.Panels.PanelInterfaceListRow>().Select(PanelsRig.Name));
        }
    
        [Fact]
        public void ALockedPanelStaysWithTheMenuAndStopsFacingTheUser_AndAnAnalysisModeHidesPanelsUntilReopened()
        {
            _metadata.ShowPanel();
            _metadata.PanelTitleBar.LockToggle.isOn = true;
            Assert.Same(_menus.Menu.transform.parent, _metadata.transform.parent);
            Assert.False(_metadata.CameraFacingBillboard.enabled);
            Assert.True(PanelsRig.Pin(_panels.RowOf(_metadata)).isOn);
            _metadata.PanelTitleBar.LockToggle.isOn = false;
            Assert.Same(_panels.Container, _metadata.transform.parent);
            Assert.True(_metadata.CameraFacingBillboard.enabled);

            _menus.Menu.SetInteractionMenuModeOverride(InteractionMenuOverrideState.PhysicalGraphAnalysis);
            Assert.True(_metadata.IsTempBlocked);
            Assert.False(_metadata.gameObject.activeSelf);
            Assert.False(_panels.RowOf(_metadata).gameObject.activeSelf);

            _menus.Menu.SetInteractionMenuModeOverride(InteractionMenuOverrideState.None);
            Assert.False(_metadata.IsTempBlocked);
            Assert.False(_metadata.gameObject.activeSelf);
            Assert.True(_panels.RowOf(_metadata).gameObject.activeSelf);
        }
    }
}
