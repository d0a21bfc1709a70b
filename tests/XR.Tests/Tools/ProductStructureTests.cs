using System.Linq;
using TS_Outlines;
using UnityEngine;
using XR.Assembly;
using XR.ProductStructure;
using XR.UndoRedo;
using XR.Visibility;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Browse the product structure, search it, outline a part; its hide toggle.</summary>
    public class ProductStructureTests : ToolsTest
    {
        LoadedModel _model;
        ProductStructureOverlay _overlay;

        void LoadScene()
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            Make<HideShowManager>().gameObject.SetActive(true);
            Make<ProductStructureManager>().gameObject.SetActive(true);
            _model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            BaseHideShowManager.Instance.SetInitialInstances(_model.Components);

            // The CoreUI scene's product structure panel and its overlay, with the row prefab.
            var panel = Make<ProductStructurePanel>();
            _overlay = Make<ProductStructureOverlay>();
            var rowPrefab = Make<ProductStructurePanelNode>("NodeRow");
            ToolsScene.Widgets(rowPrefab);
            var picker = Make<ProductStructureColorPicker>();
            ToolsScene.Widgets(picker);
            SetField(_overlay, "_productStructurePanel", panel);
            SetField(_overlay, "_nodeUIPrefab", rowPrefab);
            SetField(_overlay, "_colorPicker", picker);
            ToolsScene.Widgets(_overlay);
            _overlay.Initialise();
        }

        ProductStructurePanelNode Row(string displayName) =>
            _overlay.GetComponentsInChildren<ProductStructurePanelNode>().First(r => r.PairedNode != null && r.PairedNode.DisplayName == displayName && r.gameObject.activeInHierarchy);

        [Fact]
        public void TheTreeListsTheAssemblySearchFindsPartsAndARowOutlinesItsPart()
        {
            LoadScene();

            // Opening the panel shows the loaded assembly with its top node expanded.
            _overlay.SetVisibility(true);
            FrameLoop.Step();
            Assert.Same(_model.Assembly, _overlay.CurrentAssembly);
            var shown = _overlay.GetComponentsInChildren<ProductStructurePanelNode>().Where(r => r.PairedNode != null).Select(r => r.PairedNode.DisplayName).ToArray();
            Assert.Equal(new[] { "Pump", "Body", "Cover", "Fixings" }, shown);

            // Expanding Fixings lists its bolts under it.
            Row("Fixings").OnExpandButtonPressed();
            Assert.Equal(new[] { "Bolt1", "Bolt2" }, Row("Fixings").PairedNode.Children.Select(c => c.PanelNode.PairedNode.DisplayName).ToArray());
            Assert.True(Row("Bolt2").gameObject.activeSelf);

            // Search is a case-insensitive part of the name.
            _overlay.SearchNodes("bOLT");
            var found = GetField<System.Collections.Generic.List<ProductStructurePanelNode>>(_overlay, "_activeSearchNodes").Select(r => r.PairedNode.DisplayName);
            Assert.Equal(new[] { "Bolt1", "Bolt2" }, found);
            _overlay.ClearSearch();

            // The outline toggle of a row outlines its part and can be undone.
            Row("Cover").OnOutlineToggled(true);
            var outline = _model.Node("0:Cover:").GetComponent<OutlineExt>();
            Assert.NotNull(outline);
            Assert.True(outline.enabled);
            Assert.True(ActiveOutlineEffects.NodeIsHighlighted(_model.Node("0:Cover:").AssemblyNode));
            Assert.Equal(3, _model.Part("MESH_Cover").GetComponent<MeshRenderer>().sharedMaterials.Length);
            Assert.NotNull(UndoManager.Instance.UndoAction);

            // The hide toggle of a row hides its part.
            Row("Body").OnHideToggled(false);
            Assert.False(_model.Part("MESH_Body").GetComponent<MeshRenderer>().enabled);
            Assert.Equal(VisualState.Hidden, Row("Body").PairedNode.VisibilityState);
            AssertNoExceptions();
        }
    }
}
