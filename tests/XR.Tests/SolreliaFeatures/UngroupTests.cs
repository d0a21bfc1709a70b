using System;
using System.IO;
using System.Linq;
using System.Text;
using SharpGLTF.Schema2;
using TS_Ungroup;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.ProductionLayout;
using XR.Tests.GuidesLayoutMultiUser;
using XR.Tests.Tools;
using XR.UndoRedo;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// A layout opened on a model whose Ungroup experience names a grouped node and its sub-model; in ungroup
    /// mode the trigger on that node swaps it for the detailed sub-model from the package, and undo swaps it back.
    /// </summary>
    public class UngroupTests : SceneTest
    {
        public UngroupTests(ITestOutputHelper output) : base(output) { }

        static readonly DateTime Modified = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        PlayerRig _rig;
        LoadedModel _model;
        LayoutBehaviour _layout;

        /// <summary>The layout is loaded, and with it the ungroup experience if one was asked for.</summary>
        bool LayoutLoaded() => ProductionLayoutManager.Instance.HasLayoutLoaded
            && GetField<ExperienceFileLoaded>(ProductionLayoutManager.Instance, "_ungroupExpFileLoader") == null;

        /// <summary>The layout menu's ungroup mode toggle is offered.</summary>
        static bool UngroupToggleShown() =>
            GetField<Component>(Solrelia.InteractionMenu.MenuRowLayoutManipulate.Instance, "_ungroupModeToggle").gameObject.activeSelf;

        /// <summary>The detailed Fixings: the Pump file's bolt mesh placed as two bolts and two nuts, in a scene of its own.</summary>
        byte[] FixingsDetail()
        {
            var model = ModelRoot.Load(ToolsScene.WritePumpGlb(Directory.CreateDirectory(Path.Combine(DataPath, "detail")).FullName));
            var scene = model.UseScene("Fixings detail");
            foreach (var (name, x, y) in new[] { ("Bolt1", 0.4f, 0.55f), ("Nut1", 0.4f, 0.45f), ("Bolt2", -0.4f, 0.55f), ("Nut2", -0.4f, 0.45f) })
            {
                var node = scene.CreateNode(name);
                node.Mesh = model.LogicalMeshes.Single(m => m.Name == "BoltMesh");
                node.LocalMatrix = System.Numerics.Matrix4x4.CreateTranslation(x, y, 0.4f);
            }
            model.DefaultScene = scene;
            return model.WriteGLB().ToArray();
        }

        static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            using var zip = new Ionic.Zip.ZipFile();
            foreach (var (name, data) in entries) zip.AddEntry(name, data);
            using var stream = new MemoryStream();
            zip.Save(stream);
            return stream.ToArray();
        }

        /// <summary>The Pump model's layout opened, with the web service's preferences switching ungroup on or off.</summary>
        void OpenLayout(bool enableUngroup)
        {
            var web = StartWebService();
            web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text(enableUngroup
                ? "<ArrayOfPreference><Preference><Name>EnableUngroupStructure</Name><Value>true</Value></Preference></ArrayOfPreference>"
                : "<ArrayOfPreference/>"));
            // The model's layout and its ungroup package, naming the Fixings group and its sub-model.
            (_rig, _model, _layout) = OpenLayoutScene(new CADFile[0],
                (new Experience(Guid.NewGuid(), "Line 3", "FactoryLayout", Modified, "Line 3.exp"), new SaveLayout().SaveToZipBytes(new Layout { name = "Line 3" })),
                (new Experience(Guid.NewGuid(), "Ungroup", "ungroup", Modified, "Pump_Ungroup.exp"), Zip(("ungroup.xml", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\"?><AlternateGeometry><Object name=\"Fixings\" file=\"Fixings.bin\" /></AlternateGeometry>")),
                    ("Fixings.bin", FixingsDetail()))));
            SetField(_layout, "ungroupManager", AddWired<UngroupManager>());
            // The history, one for the process, active as once anything moved.
            UndoManager.Instance.SetState(true);
            Add<ProductionLayoutManager>();
        }

        [Fact]
        public void TheTriggerOnAGroupedNode_SwapsItForItsSubModel_AndUndoBringsItBack()
        {
            OpenLayout(true);
            Assert.True(RunUntil(LayoutLoaded));
            Assert.True(UngroupToggleShown());
            var fixings = _model.Part("Fixings").gameObject;

            // Ungroup mode (the layout menu's toggle), then the trigger on a bolt of the grouped node.
            _layout.UngroupMode(true);
            _rig.Aim(_model.Part("MESH_Bolt1").position);
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);

            // The group gives way to the sub-model's parts, in its place, as a component of the layout.
            var node = fixings.GetComponent<UngroupNode>();
            Assert.True(RunUntil(() => node.UngroupedReplacement != null));
            var detail = node.UngroupedReplacement;
            Assert.False(fixings.activeSelf);
            Assert.Same(fixings.transform.parent, detail.parent);
            Assert.Equal(fixings.transform.localPosition, detail.localPosition);
            Assert.Equal(new[] { "MESH_Bolt1", "MESH_Nut1", "MESH_Bolt2", "MESH_Nut2" },
                detail.GetComponentsInChildren<MeshRenderer>().Select(r => r.name));
            var part = detail.GetComponent<ComponentInstance>();
            Assert.Same(part, BaseComponentManagerBase.Instance.GetComponentForInstance(part.InstanceId));
            Assert.Equal("Ungroup", UndoManager.Instance.UndoAction.ShortDescription);

            // Undo brings the group back and takes the sub-model out of the layout.
            Await(UndoManager.Instance.UndoAsync());
            Assert.True(RunUntil(() => detail == null));
            Assert.True(fixings.activeSelf);
            Assert.Null(BaseComponentManagerBase.Instance.GetComponentForInstance(part.InstanceId));
        }

        /// <summary>A node hovered and then looked away from is not ungrouped by a trigger aimed at nothing.</summary>
        [Fact]
        public void TheTriggerAimedAtNothing_AfterHoveringANode_UngroupsNothing()
        {
            OpenLayout(true);
            Assert.True(RunUntil(LayoutLoaded));
            var fixings = _model.Part("Fixings").gameObject;

            _layout.UngroupMode(true);
            _rig.Aim(_model.Part("MESH_Bolt1").position);
            _rig.Aim(_rig.Right.Root.transform.position + Vector3.up * 10);
            FrameLoop.Step();
            _rig.RightTrigger(true);
            _rig.RightTrigger(false);
            FrameLoop.Run(30);

            Assert.True(fixings.activeSelf);
            Assert.Null(fixings.GetComponent<UngroupNode>().UngroupedReplacement);
            Assert.Null(UndoManager.Instance.UndoAction);
        }

        /// <summary>Without the EnableUngroupStructure preference the layout sets up no ungrouping.</summary>
        [Fact]
        public void WithoutTheUngroupPreference_TheLayoutOffersNoUngroup()
        {
            OpenLayout(false);
            Assert.True(RunUntil(LayoutLoaded));

            Assert.Null(_model.Part("Fixings").GetComponent<UngroupNode>());
            Assert.False(UngroupToggleShown());
        }
    }
}
