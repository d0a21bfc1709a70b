using System.Linq;
using UnityEngine;
using XR.UndoRedo;
using XR.Assembly;
using XR.Visibility;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>
    /// Hide the parts the pointer selects (select-to-hide), show the last hidden part (left stick down), show all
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
    
        LoadedModel LoadWithHideShow(out HideShowManager hideShow)
        {
            Make<CoroutineManager>().gameObject.SetActive(true);
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            hideShow = Make<HideShowManager>();
            hideShow.gameObject.SetActive(true);
            var model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            hideShow.SetInitialInstances(model.Components);
            return model;
        }

        /// <summary>The visibility state of a node follows its children: all hidden, some, or all shown.</summary>
        [Theory]
        [InlineData(new[] { "0:Fixings:" }, VisualState.Hidden, VisualState.SomeChildrenVisible)]
        [InlineData(new[] { "0:Fixings:Bolt1:" }, VisualState.SomeChildrenVisible, VisualState.SomeChildrenVisible)]
        [InlineData(new[] { "0:Fixings:Bolt1:", "0:Fixings:Bolt2:" }, VisualState.Hidden, VisualState.SomeChildrenVisible)]
        [InlineData(new[] { "0:Body:", "0:Cover:", "0:Fixings:" }, VisualState.Hidden, VisualState.Hidden)]
        public void AGroupsStateFollowsItsHiddenChildren(string[] hidden, VisualState fixings, VisualState top)
        {
            var model = LoadWithHideShow(out var hideShow);
            foreach (var name in hidden) hideShow.Hide(model.Node(name).gameObject, true, true);

            Assert.Equal(fixings, model.Node("0:Fixings:").AssemblyNode.VisibilityState);
            Assert.Equal(top, model.Assembly.TopNode.VisibilityState);
            bool boltsHidden = hidden.Any(h => h.StartsWith("0:Fixings:"));
            Assert.Equal(!hidden.Contains("0:Fixings:") && !hidden.Contains("0:Fixings:Bolt1:"), model.Part("MESH_Bolt1").GetComponent<MeshRenderer>().enabled);
            Assert.True(boltsHidden || model.Part("MESH_Bolt2").GetComponent<MeshRenderer>().enabled);

            Assert.True(hideShow.ShowAll(true));
            Assert.Equal(VisualState.Visible, model.Assembly.TopNode.VisibilityState);
            Assert.True(model.Root.GetComponentsInChildren<MeshRenderer>().All(r => r.enabled));
        }

        [Fact]
        public void ShowingAGroupAlsoForgetsItsHiddenChildrenAndUndoRedoReplaysHideAndShow()
        {
            var model = LoadWithHideShow(out var hideShow);
            var fixings = model.Node("0:Fixings:").gameObject;
            hideShow.Hide(model.Node("0:Fixings:Bolt1:").gameObject, true, true);
            hideShow.Hide(fixings, true, true);

            // The product structure row shows the group: the bolt hidden before is shown too and leaves the stack.
            hideShow.Show(fixings, true, true);
            Assert.True(model.Part("MESH_Bolt1").GetComponent<MeshRenderer>().enabled);
            Assert.False(hideShow.CanShow);
            Assert.Null(hideShow.Show(true));

            // Undo of that show hides the group again; redo shows it.
            Await(UndoManager.Instance.UndoAsync());
            Assert.False(model.Part("MESH_Bolt2").GetComponent<MeshRenderer>().enabled);
            Assert.Equal(VisualState.Hidden, model.Node("0:Fixings:").AssemblyNode.VisibilityState);
            Await(UndoManager.Instance.RedoAsync());
            Assert.True(model.Part("MESH_Bolt2").GetComponent<MeshRenderer>().enabled);

            // Undo of show all hides again every part it showed.
            hideShow.Hide(model.Node("0:Body:").gameObject, true, true);
            hideShow.Hide(model.Node("0:Cover:").gameObject, true, true);
            hideShow.ShowAll(true);
            Await(UndoManager.Instance.UndoAsync());
            Assert.False(model.Part("MESH_Body").GetComponent<MeshRenderer>().enabled);
            Assert.False(model.Part("MESH_Cover").GetComponent<MeshRenderer>().enabled);
            Assert.True(model.Part("MESH_Bolt1").GetComponent<MeshRenderer>().enabled);
            AssertNoExceptions();
        }

        [Fact]
        public void ARequestForAPartNotYetLoadedWaitsAndIsAppliedInOrderOnceItIs()
        {
            var model = LoadWithHideShow(out var hideShow);
            // A session's requests (as the hide/show listener delivers them): one for a part of a model still loading,
            // then one for a loaded part, which must wait behind it.
            hideShow.SetInstanceVisibility(false, "1:Valve:");
            hideShow.SetInstanceVisibility(false, "0:Cover:");
            FrameLoop.Step();
            Assert.True(model.Part("MESH_Cover").GetComponent<MeshRenderer>().enabled);

            // The second model arrives (its parts are registered) and the session reports everything loaded.
            var valveRoot = new GameObject("Valve");
            valveRoot.transform.SetParent(new GameObject("Layout").transform, false);
            var valve = valveRoot.AddComponent<MeshNodeViewModel>();
            valve.SetInstanceName("1:Valve:");
            hideShow.AddToInstances(valveRoot.transform);
            ApplicationManager.Instance.SetEverythingLoaded(true);

            Assert.True(RunUntil(() => !model.Part("MESH_Cover").GetComponent<MeshRenderer>().enabled, 5));
            Assert.True(hideShow.CanShow);
        }
}
}