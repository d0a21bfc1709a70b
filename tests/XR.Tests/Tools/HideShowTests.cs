using System.Linq;
using UnityEngine;
using XR.Assembly;
using XR.UndoRedo;
using XR.Visibility;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>J9: hide a part, show the last hidden part, show all.</summary>
    public class HideShowTests : ToolsTest
    {
        LoadedModel _model;
        HideShowManager _hideShow;

        void LoadScene()
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            _hideShow = Make<HideShowManager>();
            _hideShow.gameObject.SetActive(true);
            var container = new GameObject("ModelContainer").transform;
            _model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), container);
            // VRStart.MonitorModelLoad: the hide/show baseline of a visualisation.
            _hideShow.SetInitialInstances(_model.Components);
        }

        static bool Drawn(Transform part) => part.GetComponent<MeshRenderer>().enabled && part.GetComponent<MeshCollider>().enabled;

        [Fact]
        public void HidingAPartSwitchesItOffAndShowBringsBackTheLastHidden()
        {
            LoadScene();
            var cover = _model.Node("0:Cover:");
            var body = _model.Node("0:Body:");

            // The product structure row's hide toggle (ProductStructurePanelNode.HideNode).
            _hideShow.Hide(cover.gameObject, true, true);
            _hideShow.Hide(body.gameObject, true, true);

            Assert.False(Drawn(_model.Part("MESH_Cover")));
            Assert.False(Drawn(_model.Part("MESH_Body")));
            Assert.True(Drawn(_model.Part("MESH_Bolt1")));
            Assert.Equal(VisualState.Hidden, cover.AssemblyNode.VisibilityState);
            Assert.Equal(VisualState.SomeChildrenVisible, _model.Assembly.TopNode.VisibilityState);
            Assert.Equal("Hide", UndoManager.Instance.UndoAction.ShortDescription);

            // The secondary controller's touch-down (ApplicationManager.ComponentShow) shows the last one hidden.
            _hideShow.Show(true);
            Assert.True(Drawn(_model.Part("MESH_Body")));
            Assert.False(Drawn(_model.Part("MESH_Cover")));
            Assert.Equal("Show", UndoManager.Instance.UndoAction.ShortDescription);

            // Grip: show all.
            Assert.True(_hideShow.ShowAll(true));
            Assert.True(Drawn(_model.Part("MESH_Cover")));
            Assert.False(_hideShow.CanShow);
            Assert.Equal(VisualState.Visible, _model.Assembly.TopNode.VisibilityState);
            FrameLoop.Step();
            Assert.Empty(_model.Root.GetComponentsInChildren<HiddenItem>(true));
            AssertNoExceptions();
        }
    }
}
