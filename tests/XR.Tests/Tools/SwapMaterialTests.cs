/*
 * Exercises the swap material tool through SwapMaterialManager and its SwapMaterialsViewModel
 * panel. LoadScene builds the setup every test calls first: the manager and panel wired to each
 * other, the player rig, the loaded pump model, and the model root registered with
 * AddModelReferences. Tests then paint either locally or as a received swap. A local paint selects
 * a material on the panel, aims the rig at a part and presses and releases the right trigger. A
 * received swap calls ChangeMaterial with a node path, a selection mode and material text. The
 * tests check single and full resets, undo and redo, swaps waiting for part registration, and
 * material text read under a comma-decimal culture.
 */
using System.Linq;
using UnityEngine;
using XR.Assembly;
using XR.SwapMaterial;
using XR.UndoRedo;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Paint a part with the paintbrush, then reset the materials.</summary>
    public class SwapMaterialTests : ToolsTest
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so LoadScene fills these fields
        /// afresh every time.
        /// </summary>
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
            SetField(_panel, "_swapManager", _swap);
            ToolsScene.Widgets(_panel);
            // The panel's swap toggle turns the tool on (its Inspector hook).
            GetField<UnityEngine.UI.Toggle>(_panel, "_materialSwapToggle").onValueChanged.AddListener(_panel.SetMaterialSwapEnabled);
            SetField(_swap, "_materialSwapVM", _panel);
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
            // The paint is a new object, so the Assert.Same below proves the cover holds this
            // instance itself.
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
            // The paint is recorded as an undoable action, which the undo and redo below replay.
            Assert.NotNull(UndoManager.Instance.UndoAction);

            // Undo puts the material the part had back.
            Await(UndoManager.Instance.UndoAsync());
            Assert.Same(original, cover.sharedMaterial);
            Await(UndoManager.Instance.RedoAsync());
            Assert.Equal("Blue", cover.sharedMaterial.name);

            // Panel: reset all materials.
            _panel.ResetMaterials();
            Assert.Same(original, cover.sharedMaterial);
            Assert.Empty(_swap.GetChangedRenderers());
            AssertNoExceptions();
        }
    
        /// <summary>A swap received from the session (or replayed by undo) paints by the sender's selection mode.</summary>
        [Theory]
        [InlineData(MaterialSelectionMode.Selected, new[] { "MESH_Bolt1" })]
        [InlineData(MaterialSelectionMode.Default, new[] { "MESH_Body", "MESH_Bolt1", "MESH_Bolt2" })]
        [InlineData(MaterialSelectionMode.Siblings, new[] { "MESH_Bolt1", "MESH_Bolt2" })]
        public void ASwapPaintsThePartsItsSelectionModeTakesAndResetRestoresThem(MaterialSelectionMode mode, string[] painted)
        {
            LoadScene();
            // The path names Bolt1 under Fixings. Selected paints only MESH_Bolt1, Siblings adds
            // MESH_Bolt2, and Default also takes MESH_Body. The text is a name followed by red,
            // green, blue, alpha, metallic and smoothness.
            _swap.ChangeMaterial("0:Fixings:Bolt1:MESH_Bolt1", mode, "Red,1,0,0,1,0.5,0.3");

            // The painted part names are sorted so that they can be compared with the sorted
            // InlineData arrays, whatever order the hierarchy gives.
            string[] red = _model.Root.GetComponentsInChildren<MeshRenderer>().Where(r => r.sharedMaterial.name == "Red").Select(r => r.name).OrderBy(n => n).ToArray();
            Assert.Equal(painted, red);
            // The cover falls outside every mode's set and keeps the model's own Paint material.
            Assert.Equal("Paint", _model.Part("MESH_Cover").GetComponent<MeshRenderer>().sharedMaterial.name);

            // The panel's reset puts back the selection's own materials.
            _panel.ResetMaterial();
            Assert.All(painted, p => Assert.Equal("Steel", _model.Part(p).GetComponent<MeshRenderer>().sharedMaterial.name));
            AssertNoExceptions();
        }

        [Theory]
        [InlineData("Red,1,0,0,1,0.5,0.3", "Opaque")]
        [InlineData("Glass,0.2,0.4,0.6,0.5,0,0.9", "Transparent")]
        public void AMaterialTravelsAsTextAndComesBackOnTheOpaqueOrTransparentBase(string data, string baseName)
        {
            LoadScene();
            // The opaque base has smoothness 0 and the transparent copy has _Surface 1. In the
            // cases given, alpha 1 comes back on the opaque base and alpha 0.5 on the transparent
            // one.
            var opaque = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Opaque" };
            opaque.SetFloat("_Smoothness", 0f);
            var transparent = new Material(opaque) { name = "Transparent" };
            transparent.SetFloat("_Surface", 1f);
            SetField(_swap, "_opaqueMaterial", opaque);
            SetField(_swap, "_transparentMaterial", transparent);

            var material = _swap.InterpretMaterial(data);
            // For "Red,1,0,0,1,0.5,0.3", the field checks expect color (1,0,0,1), metallic 0.5 and
            // smoothness 0.3.
            var fields = data.Split(',');
            Assert.Equal(fields[0], material.name);
            Assert.Equal(new Color(float.Parse(fields[1]), float.Parse(fields[2]), float.Parse(fields[3]), float.Parse(fields[4])), material.color);
            Assert.Equal(float.Parse(fields[5]), material.GetFloat("_Metallic"));
            // Both bases have smoothness 0, so the expected values 0.3 and 0.9 show that the
            // text's value replaces the base's.
            Assert.Equal(float.Parse(fields[6]), material.GetFloat("_Smoothness"));
            Assert.Equal(baseName == "Transparent" ? 1f : 0f, material.GetFloat("_Surface"));
        }

        [Fact]
        public void UndoingResetAllPaintsThePartsAgain()
        {
            LoadScene();
            ApplicationManager.Instance.SetSwapMaterialVisibility(true);
            var blue = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Blue", color = Color.blue };
            _panel.SelectMaterial(blue);
            _rig.Aim(_model.Part("MESH_Cover").position);
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);

            // Resetting all materials returns the cover to Paint. Undoing that reset repaints it
            // Blue with its color while Body stays Steel, and redo resets it again.
            _panel.ResetMaterials();
            var cover = _model.Part("MESH_Cover").GetComponent<MeshRenderer>();
            Assert.Equal("Paint", cover.sharedMaterial.name);

            Await(UndoManager.Instance.UndoAsync());
            Assert.Equal("Blue", cover.sharedMaterial.name);
            Assert.Equal(Color.blue, cover.sharedMaterial.color);
            Assert.Equal("Steel", _model.Part("MESH_Body").GetComponent<MeshRenderer>().sharedMaterial.name);
            Await(UndoManager.Instance.RedoAsync());
            Assert.Equal("Paint", cover.sharedMaterial.name);
            AssertNoExceptions();
        }

        [Fact]
        public void APartResetOnItsOwnTakesTheSamePaintAgain()
        {
            LoadScene();
            ApplicationManager.Instance.SetSwapMaterialVisibility(true);
            var blue = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Blue", color = Color.blue };
            _panel.SelectMaterial(blue);
            var cover = _model.Part("MESH_Cover").GetComponent<MeshRenderer>();
            _rig.Aim(_model.Part("MESH_Cover").position);
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);
            // Resetting only the cover leaves the panel's selection in place, so the next trigger
            // pull paints with the same blue instance.
            _panel.ResetMaterial();
            Assert.Equal("Paint", cover.sharedMaterial.name);

            _rig.RightTrigger(true);
            _rig.RightTrigger(false);
            Assert.Same(blue, cover.sharedMaterial);
            AssertNoExceptions();
        }

        /// <summary>Swaps received before the model's parts are registered wait; one that can't be read is passed over.</summary>
        [Fact]
        public void AQueuedSwapThatCannotBeReadDoesNotHoldUpTheOnesBehindIt()
        {
            LoadScene();
            // Resetting the panel again means the next two swaps arrive before AddModelReferences
            // registers the model, so they are queued.
            _swap.ResetMaterialPanel();
            // The comma inside "Blue, matt" gives eight fields instead of a name and six numbers,
            // so this swap cannot be read.
            _swap.ChangeMaterial("0:Fixings:Bolt1:MESH_Bolt1", MaterialSelectionMode.Selected, "Blue, matt,0,0,1,1,0,0.5");
            _swap.ChangeMaterial("0:Fixings:Bolt1:MESH_Bolt1", MaterialSelectionMode.Selected, "Red,1,0,0,1,0.5,0.3");
            _swap.AddModelReferences(AssemblyManager.Instance.RootNode.transform, _model.File.Id);

            // Bolt1 turns Red within the RunUntil limit of 2, so the unreadable swap ahead of it
            // in the queue is passed over. A swap sent after registration applies at once, without
            // stepping frames.
            Assert.True(RunUntil(() => _model.Part("MESH_Bolt1").GetComponent<MeshRenderer>().sharedMaterial.name == "Red", 2));
            _swap.ChangeMaterial("0:Fixings:Bolt2:MESH_Bolt2", MaterialSelectionMode.Selected, "Red,1,0,0,1,0.5,0.3");
            Assert.Equal("Red", _model.Part("MESH_Bolt2").GetComponent<MeshRenderer>().sharedMaterial.name);
        }

        /// <summary>In a loaded layout, a reset received while its part's component is loading again waits for the part.</summary>
        [Fact]
        public void AResetReceivedBeforeItsPartIsRegisteredInALoadedLayoutWaitsForThePart()
        {
            LoadScene();
            // The layout manager of a layout scene, its load done.
            var layout = Make<XR.ProductionLayout.ProductionLayoutManager>();
            // The manager is set as ProductionLayoutManager.Instance through reflection, and its
            // HasLayoutLoaded field is set to true, so the swap code sees a layout that has
            // finished loading.
            typeof(XR.ProductionLayout.ProductionLayoutManager).GetProperty("Instance").SetValue(null, layout);
            SetField(layout, "<HasLayoutLoaded>k__BackingField", true);
            var bolt = _model.Part("MESH_Bolt1").GetComponent<MeshRenderer>();
            _swap.ChangeMaterial("0:Fixings:Bolt1:MESH_Bolt1", MaterialSelectionMode.Selected, "Red,1,0,0,1,0.5,0.3");
            Assert.Contains(bolt, _swap.GetChangedRenderers());

            // The component leaves the layout and loads again; the reset arrives in between.
            _swap.RemoveModelReferences(AssemblyManager.Instance.RootNode.transform);
            _swap.ResetMaterial("0:Fixings:Bolt1:MESH_Bolt1", MaterialSelectionMode.Selected);
            _swap.AddModelReferences(AssemblyManager.Instance.RootNode.transform, _model.File.Id);

            Assert.True(RunUntil(() => !_swap.GetChangedRenderers().Contains(bolt), 2));
            AssertNoExceptions();
        }

        [Fact]
        public void AParticipantWithACommaDecimalLocaleReadsAMaterialAsSent()
        {
            LoadScene();
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // CurrentCulture is saved and restored in finally, so the comma-decimal culture does
            // not leak into later tests on the same thread.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var material = _swap.InterpretMaterial("Red,1,0,0,1,0.5,0.3");
                // Under de-DE, a culture-dependent parse would misread "0.5". Getting 0.5 shows
                // InterpretMaterial reads the text with a dot as the decimal separator.
                Assert.Equal(0.5f, material.GetFloat("_Metallic"));

                // A swap of this participant's own is written as text for its redo.
                ApplicationManager.Instance.SetSwapMaterialVisibility(true);
                _panel.SelectMaterial(material);
                _rig.Aim(_model.Part("MESH_Cover").position);
                _rig.RightTrigger(true);
                _rig.RightTrigger(false);
                // Redo rebuilds this participant's own swap from its text form. Getting metallic
                // 0.5 back shows the text is written with the same decimal format that is read.
                Await(UndoManager.Instance.UndoAsync());
                Await(UndoManager.Instance.RedoAsync());
                Assert.Equal(0.5f, _model.Part("MESH_Cover").GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_Metallic"));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }
}
}
