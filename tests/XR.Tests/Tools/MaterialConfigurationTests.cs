/*
 * Builds the swap-material panel, its configurations tab and entry prefab, and a fake web service
 * that answers POST Experiences. It then loads the pump model, paints its cover blue with the
 * pointer and saves the result as a named configuration. The upload's form parts are read back,
 * and its file is written to disk and opened with LoadMaterialConfigurationFile to check the saved
 * name, colour, smoothness and painted part. The materials are then reset and the saved
 * configuration applied again, which makes the cover blue and leaves the body's Steel as it was.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.SwapMaterial;
using Xunit;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>Save the painted parts as a material configuration, upload it, and apply it again.</summary>
    public class MaterialConfigurationTests : ToolsTest
    {
        [Fact]
        public void ASavedConfigurationIsUploadedAsAZipTheLoaderReadsAndApplyingItRepaintsTheParts()
        {
            using var service = new FakeWebService();
            // Any POST to Experiences gets an empty text reply. The request itself is kept in
            // service.Requests for checking.
            service.On("POST", "Experiences", _ => FakeWebService.Response.Text(""));
            Services(service);

            Make<AssemblyDictionary>().gameObject.SetActive(true);
            var rig = PlayerRig.Create();
            var swap = Make<SwapMaterialManager>();
            var panel = Make<SwapMaterialsViewModel>("SwapMaterialPanel");
            SetField(panel, "_swapManager", swap);
            Widgets(panel);
            // Wires the panel's toggle so that changing it enables or disables material swapping
            // on the panel.
            GetField<UnityEngine.UI.Toggle>(panel, "_materialSwapToggle").onValueChanged.AddListener(panel.SetMaterialSwapEnabled);
            // The panel's configurations tab with its entry prefab.
            var configurations = Make<CustomConfigurationBehaviour>();
            var opaque = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Opaque" };
            var entryPrefab = Prefab<CustomMaterialConfigurationEntry>("ConfigurationEntry");
            SetField(entryPrefab, "_opaqueMaterial", opaque);
            SetField(configurations, "_swapMaterialManager", swap);
            SetField(configurations, "_customConfigurationEntryPrefab", entryPrefab.gameObject);
            Widgets(configurations);
            configurations.gameObject.SetActive(true);
            SetField(swap, "_materialSwapVM", panel);
            SetField(swap, "_customConfigurationBehaviour", configurations);
            SetField(swap, "_opaqueMaterial", opaque);
            Widgets(swap);
            swap.gameObject.SetActive(true);
            panel.Initialise();
            var container = new GameObject("ModelContainer").transform;
            ToolsScene.VRStart(container, rig.OtherOverlay);
            var model = LoadModel(WritePumpGlb(DataPath), container);
            swap.ResetMaterialPanel();
            swap.AddModelReferences(AssemblyManager.Instance.RootNode.transform, model.File.Id);
            FrameLoop.Step();

            // Paint the cover blue.
            ApplicationManager.Instance.SetSwapMaterialVisibility(true);
            // A copy of the opaque material with a blue colour and 0.75 under _Glossiness. The
            // saved change later reports this value as its Smoothness.
            var blue = new Material(opaque) { name = "Blue", color = Color.blue };
            blue.SetFloat("_Metallic", 0.25f);
            blue.SetFloat("_Glossiness", 0.75f);
            panel.SelectMaterial(blue);
            // Aiming at the cover and clicking the trigger applies the selected material to that
            // part.
            rig.Aim(model.Part("MESH_Cover").position);
            rig.RightTrigger(true);
            rig.RightTrigger(false);

            // Name it and save it.
            GetField<TMP_InputField>(configurations, "_saveConfigurationName").text = "Blue cover";
#pragma warning disable CS0612
            // SaveConfiguration is marked obsolete, so warning CS0612 is silenced around the call.
            configurations.SaveConfiguration();
#pragma warning restore CS0612

            // The upload is awaited by running frames until the POST appears. Single then requires
            // that exactly one such request was sent.
            Assert.True(RunUntil(() => service.Requests.Any(r => r.Method == "POST" && r.Path == "Experiences")));
            var upload = service.Requests.Single(r => r.Method == "POST" && r.Path == "Experiences");
            var form = FormParts(upload);
            // The form's Type and Models parts are UTF-8 text: the configuration kind and the id
            // of the model it belongs to.
            Assert.Equal("MaterialConfiguration", System.Text.Encoding.UTF8.GetString(form["Type"]));
            Assert.Equal(model.File.Id.ToString(), System.Text.Encoding.UTF8.GetString(form["Models"]));
            string zip = Path.Combine(DataPath, "MaterialConfiguration.exp");
            // The file part is the zip itself. Writing it out lets LoadMaterialConfigurationFile
            // read it back.
            File.WriteAllBytes(zip, form["file"]);
            var loader = new LoadMaterialConfigurationFile();
            Assert.True(loader.LoadFromZip(zip, out string error), error);
            var saved = loader.MaterialConfiguration.ConfigurationDefinition;
            Assert.Equal("Blue cover", saved.ConfigurationName);
            var change = saved.materialChanges.Single();
            Assert.Equal("Blue", change.Name);
            Assert.Equal(Color.blue, change.MaterialColour);
            Assert.Equal(0.75f, change.Smoothness);
            var location = change.materialAppliedLocations.materialAppliedLocations.Single();
            // The change names the painted part by its instance name and its mesh name.
            Assert.Equal(("0:Cover:", "MESH_Cover"), (location.InstanceName, location.PartName));

            // Reset everything, then pick the saved configuration: the cover is blue again.
            panel.ResetMaterials();
            var cover = model.Part("MESH_Cover").GetComponent<MeshRenderer>();
            // ResetMaterials puts the model's own Paint material back on the cover before the
            // configuration is applied.
            Assert.Equal("Paint", cover.sharedMaterial.name);
            configurations.ApplyConfiguration(0);
            Assert.Equal("Blue", cover.sharedMaterial.name);
            Assert.Equal(Color.blue, cover.sharedMaterial.color);
            Assert.Equal("Steel", model.Part("MESH_Body").GetComponent<MeshRenderer>().sharedMaterial.name);
            AssertNoExceptions();
        }
    }
}
