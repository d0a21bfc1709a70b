using UnityEngine;
using XR.Assembly;
using XR.Visibility;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>
    /// J9: hide the parts the pointer selects (select-to-hide), show the last hidden part (left stick down), show all
    /// (left grip). The left stick's up (VRStart.HideComponent) reads the pointer VRStart takes in its Start, which
    /// a test cannot run (it opens the model selection and clears the model), so it is not used here.
    /// </summary>
    public class HideShowTests : ToolsTest
    {
        [Fact]
        public void SelectToHideHidesThePointedPartsTheStickShowsTheLastAndTheGripShowsAll()
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            var rig = PlayerRig.Create();
            var hideShow = Make<HideShowManager>();
            hideShow.gameObject.SetActive(true);
            var container = new GameObject("ModelContainer").transform;
            var start = ToolsScene.VRStart(container, rig.OtherOverlay, hideShow);
            var model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), container);
            // VRStart.MonitorModelLoad, visualisation: hide and show on, with the model's parts as the baseline.
            start.SetHideShow(true);
            hideShow.SetInitialInstances(model.Components);
            bool Drawn(string part) => model.Part(part).GetComponent<MeshRenderer>().enabled;

            // Select to hide (the menu's button), then the trigger on each part.
            ApplicationManager.Instance.ComponentHide(true);
            rig.Aim(model.Part("MESH_Cover").position);
            rig.RightTrigger(true);
            rig.RightTrigger(false);
            rig.Aim(model.Part("MESH_Body").position);
            rig.RightTrigger(true);
            rig.RightTrigger(false);
            Assert.False(Drawn("MESH_Cover"));
            Assert.False(Drawn("MESH_Body"));
            Assert.True(Drawn("MESH_Bolt1"));
            Assert.Equal(VisualState.Hidden, model.Node("0:Cover:").AssemblyNode.VisibilityState);

            // Stick down shows the last part hidden.
            rig.LeftStickClick(Vector2.down);
            Assert.True(Drawn("MESH_Body"));
            Assert.False(Drawn("MESH_Cover"));

            // The grip shows everything.
            rig.LeftGrip(20);
            Assert.True(Drawn("MESH_Cover"));
            Assert.False(hideShow.CanShow);
            Assert.Equal(VisualState.Visible, model.Assembly.TopNode.VisibilityState);
            AssertNoExceptions();
        }
    }
}
