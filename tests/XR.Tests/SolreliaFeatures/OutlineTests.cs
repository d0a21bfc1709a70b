/*
 * Builds a three-node pump model, an unrendered assembly node with two rendered parts, and checks
 * outlines set from the product structure. Turning a node's outline on should add outline
 * materials to its renderers and enable an OutlineExt in the highlight colour. Turning it off
 * should restore the renderer's own materials, and an automatic removal should not clear an
 * outline the user set. The constructor binds the nodes as the loader does, giving each test fresh
 * scene objects. Dispose removes every node's outline as a manual request so no entry in
 * ActiveOutlineEffects carries over to the next test.
 */
using System;
using System.Linq;
using TS_Outlines;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.ModelLoad;
using XR.ProductStructure;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>A part of the loaded model is outlined from the product structure, and the outline goes again.</summary>
    public class OutlineTests : EngineTest
    {
        readonly CADAssembly _assembly;
        readonly CADNode _pump, _housing, _shaft;
        readonly MeshRenderer _housingRenderer, _shaftRenderer;

        /// <summary>
        /// Every node's object carries a MeshNodeViewModel, but only rendered parts get a
        /// MeshRenderer. Each gets its own material named after the part, so tests can read
        /// material lists by name.
        /// </summary>
        static GameObject Part(string name, Transform parent, bool rendered)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshNodeViewModel>();
            if (rendered) go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + " paint" };
            return go;
        }

        public OutlineTests()
        {
            new GameObject("AssemblyDictionary").AddComponent<AssemblyDictionary>();
            // The model as the loader builds it: the definition read from the model file, the scene objects, the nodes bound to them.
            var definition = new AssemblyDefinition("Pump");
            // The children are listed in this order, and the constructor relies on it when it
            // takes Children[0] as the housing and Children[1] as the shaft.
            definition.AddNode("Pump", "Pump", new[] { "Housing", "Shaft" });
            definition.AddNode("Housing", "Housing", new string[0]);
            definition.AddNode("Shaft", "Shaft", new string[0]);
            var container = new GameObject("Model Container");
            var pump = Part("Pump", container.transform, false);
            _housingRenderer = Part("Housing", pump.transform, true).GetComponent<MeshRenderer>();
            _shaftRenderer = Part("Shaft", pump.transform, true).GetComponent<MeshRenderer>();
            _assembly = new CADAssembly(definition);
            _assembly.AssignMonoBehaviours(container, new CADFile { Id = Guid.NewGuid(), Name = "Pump" }, 3);
            _pump = _assembly.TopNode;
            _housing = _pump.Children[0];
            _shaft = _pump.Children[1];
        }

        public override void Dispose()
        {
            // A manual request is needed here, because an automatic removal does not clear an
            // outline that a user set.
            foreach (var node in new[] { _pump, _housing, _shaft }) ActiveOutlineEffects.Remove(node, true);
            base.Dispose();
        }

        /// <summary>
        /// Keeps the materials' order, so assertions check both which materials a renderer holds
        /// and where the outline ones sit.
        /// </summary>
        static string[] Materials(Renderer renderer) => renderer.sharedMaterials.Select(m => m.name).ToArray();

        [Fact]
        public void TheOutlineToggleOfAPart_DrawsItsOutlineInTheHighlightColour_AndTakesItAwayAgain()
        {
            // The product structure row's outline toggle.
            _housing.SetOutlineEffectActive(true);

            Assert.True(_housing.IsHighlighted);
            var outline = _housingRenderer.GetComponent<OutlineExt>();
            Assert.True(outline.enabled);
            Assert.Equal(ApplicationManager.Instance.DefaultHighlightColour, outline.OutlineColor);
            // Turning the outline on appends a mask and a fill material after the part's own
            // paint; the sibling shaft is left untouched.
            Assert.Equal(new[] { "Housing paint", "OutlineMask (Instance)", "OutlineFill (Instance)" }, Materials(_housingRenderer));
            Assert.Equal(new[] { "Shaft paint" }, Materials(_shaftRenderer));

            _housing.SetOutlineEffectActive(false);
            Assert.False(_housing.IsHighlighted);
            Assert.False(outline.enabled);
            Assert.Equal(new[] { "Housing paint" }, Materials(_housingRenderer));
        }

        [Fact]
        public void AnOutlineTheUserSetIsNotTakenByAnAutomaticOne_AndAnOutlinedAssemblyKeepsItsOutlineWithAPartsOwn()
        {
            _housing.SetOutlineEffectActive(true);
            // A hover or grab highlight ending does not take the user's outline.
            Assert.False(ActiveOutlineEffects.Remove(_housing, manualRequest: false));
            Assert.True(_housing.Outline.enabled);

            // The whole pump outlined in its own colour, then a part of it.
            _pump.SetOutlineEffectColour(Color.yellow, false);
            _pump.SetOutlineEffectActive(true);
            _shaft.SetOutlineEffectActive(true);
            Assert.True(_pump.Outline.enabled && _shaft.Outline.enabled);
            // The part carries both outlines: the assembly's and its own.
            var materials = _shaftRenderer.sharedMaterials;
            // The shaft holds its paint plus two outline materials from its own outline and two
            // from the pump's, one of each being the fill checked below.
            Assert.Equal(5, materials.Length);
            Assert.Contains(GetField<Material>(_shaft.Outline, "_fillMaterial"), materials);
            Assert.Contains(GetField<Material>(_pump.Outline, "_fillMaterial"), materials);
            Assert.Equal(Color.yellow, _pump.Outline.OutlineColor);
        }

        [Fact]
        public void APartDescendsFromItsAssembly_AndTheTopAssemblyFromNoPart()
        {
            // Descent follows the node tree: a part descends from its parent but not from a
            // sibling, and the top node descends from none of its children.
            Assert.True(_housing.IsDescendantOf(_pump));
            Assert.False(_housing.IsDescendantOf(_shaft));
            Assert.False(_pump.IsDescendantOf(_housing));
        }
    }
}
