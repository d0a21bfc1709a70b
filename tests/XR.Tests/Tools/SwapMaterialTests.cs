using System.Linq;
using UnityEngine;
using XR.Assembly;
using XR.SwapMaterial;
using XR.UndoRedo;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>J6: paint a part with the paintbrush, then reset the materials.</summary>
    public class SwapMaterialTests : ToolsTest
    {
        PlayerRig _rig;
        LoadedModel _model;
        SwapMaterialManager _swap;
        SwapMaterialsViewModel _panel;

        void LoadScene()
        {
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            _rig = PlayerRig.Create();

            // The swap material manager of the start scene and its panel in the CoreUI scene.
            _swap = Make<SwapMaterialManager>();
            _panel = Make<SwapMaterialsViewModel>("SwapMaterialPanel");
            ToolsScene.SetField(_panel, "_swapManager", _swap);
            ToolsScene.Widgets(_panel);
            // The panel's swap toggle turns the tool on (its Inspector hook).
            GetField<UnityEngine.UI.Toggle>(_panel, "_materialSwapToggle").onValueChanged.AddListener(_panel.SetMaterialSwapEnabled);
            ToolsScene.SetField(_swap, "_materialSwapVM", _panel);
            ToolsScene.Widgets(_swap);
            _swap.gameObject.SetActive(true);
            _panel.Initialise();

            var container = new GameObject("ModelContainer").transform;
            ToolsScene.VRStart(container, _rig.OtherOverlay);
            _model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), container);
            // VRStart.MonitorModelLoad, visualisation.
            _swap.ResetMaterialPanel();
            _swap.AddModelReferences(AssemblyManager.Instance.RootNode.transform, _model.File.Id);
            FrameLoop.Step();
        }

        [Fact]
        public void ThePaintbrushPaintsThePartThePointerSelectsAndResetRestoresIt()
        {
            LoadScene();
            var cover = _model.Part("MESH_Cover").GetComponent<MeshRenderer>();
            var body = _model.Part("MESH_Body").GetComponent<MeshRenderer>();
            var original = cover.sharedMaterial;
            var paint = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Blue", color = Color.blue };

            // Menu: the swap material tool; panel: pick the paint.
            ApplicationManager.Instance.SetSwapMaterialVisibility(true);
            _panel.SelectMaterial(paint);
            Assert.True(ApplicationManager.Instance.IsSwapMaterialMode);

            // Point at the cover and pull the trigger.
            _rig.Aim(_model.Part("MESH_Cover").position);
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);

            Assert.Same(paint, cover.sharedMaterial);
            Assert.Equal("Steel", body.sharedMaterial.name);
            Assert.Contains(cover, _swap.GetChangedRenderers());
            Assert.NotNull(UndoManager.Instance.UndoAction);

            // Undo puts the material the part had back.
            UndoManager.Instance.UndoAsync().Wait();
            Assert.Same(original, cover.sharedMaterial);
            UndoManager.Instance.RedoAsync().Wait();
            Assert.Equal("Blue", cover.sharedMaterial.name);

            // Panel: reset all materials.
            _panel.ResetMaterials();
            Assert.Same(original, cover.sharedMaterial);
            Assert.Empty(_swap.GetChangedRenderers());
            AssertNoExceptions();
        }
    }
}
