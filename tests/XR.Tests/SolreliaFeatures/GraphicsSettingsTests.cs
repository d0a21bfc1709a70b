/*
 * Checks how VRGraphicsSettingsManager selects, edits, applies, saves and reloads graphics
 * presets. MakeManager builds an inactive object holding a URPAssetManager with one
 * model-rendering URP asset, plus four presets: Low, Medium, High and Custom, at indexes 0 to 3.
 * It then activates the object so the manager applies its starting preset, and returns
 * QualitySettings.renderPipeline so tests can read MSAA and shadow distance from it. Panel edits
 * stay pending until ApplyCurrentConfiguration, which stores the index in the PlayerPrefs key
 * "PreviousGraphicsSettingsIndex" and writes a custom preset to CustomGraphicsPreset.dat.
 * FrameLoop.Reset followed by a second MakeManager stands in for the next session.
 */
using System.IO;
using Solrelia.GraphicsSettings;
using Solrelia.URPAssetManagement;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Change graphics quality (presets, a custom preset, its file and the next session).</summary>
    public class GraphicsSettingsTests : EngineTest
    {
        /// <summary>
        /// Every preset built here has soft shadows on and shadow quality 1, so the presets differ
        /// only in anti-aliasing, shadows, shadow distance and eye scale.
        /// </summary>
        static GraphicsSettingsPreset Preset(string name, int index, int aa, bool shadows, float distance, float eyeScale)
        {
            var p = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            p.Name = name; p.Index = index; p.AntiAliasing = aa; p.CastShadows = shadows; p.UseSoftShadows = true;
            p.ShadowQuality = 1; p.ShadowCastDistance = distance; p.EyeTextureResolutionScale = eyeScale;
            return p;
        }

        /// <summary>The scene's settings object: the VR manager with its URP assets and the four presets.</summary>
        VRGraphicsSettingsManager MakeManager(out UniversalRenderPipelineAsset modelAsset)
        {
            var go = new GameObject("GraphicsSettings");
            // The object stays inactive until the asset collection and presets are set, so the
            // manager starts with all of them in place.
            go.SetActive(false);
            var urp = go.AddComponent<URPAssetManager>();
            var asset = ScriptableObject.CreateInstance<URPAsset>();
            asset.AssetType = URPAssetTypeEnum.ModelRendering;
            asset.RenderPipelineAsset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            SetField(urp, "_urpAssetCollection", new[] { asset });
            var manager = go.AddComponent<VRGraphicsSettingsManager>();
            SetField(manager, "_urpAssetManager", urp);
            SetField(manager, "_lowPreset", Preset("Low", 0, 0, false, 0, 0.8f));
            SetField(manager, "_mediumPreset", Preset("Medium", 1, 1, true, 50, 1f));
            SetField(manager, "_highPreset", Preset("High", 2, 3, true, 100, 1.2f));
            SetField(manager, "_customPreset", Preset("Custom", 3, 2, true, 80, 1f));
            go.SetActive(true);
            // The cast relies on the manager having made the model asset's pipeline the current
            // render pipeline on start.
            modelAsset = (UniversalRenderPipelineAsset)QualitySettings.renderPipeline;
            return manager;
        }

        [Fact]
        public void ChangingASettingMakesACustomPresetThatIsAppliedSavedAndLoadedNextSession()
        {
            var manager = MakeManager(out var asset);
            var light = new GameObject("Sun").AddComponent<Light>();
            manager.UpdateLightsCollection(new System.Collections.Generic.List<Light> { light });

            // First start: High is in use.
            Assert.Equal(8, asset.msaaSampleCount);
            // With no stored index, High is applied: its anti-aliasing value 3 gives 8 MSAA
            // samples, and its distance 100 gives a shadow distance of 100.
            Assert.Equal(100f, asset.shadowDistance);
            Assert.Equal(1.2f, XRSettings.eyeTextureResolutionScale);

            // The user turns shadows off in the panel: the selection becomes a custom copy of High.
            Assert.True(manager.OnToggleValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.UseShadows, false));
            // A changed toggle returns true, turns the selection into a custom copy of High, and
            // stays pending until it is applied.
            Assert.True(manager.IsCurrentSelectedPresetCustom);
            Assert.False(manager.CurrentSelectionMatchesInUse);
            manager.ApplyCurrentConfiguration();

            Assert.True(manager.CurrentSelectionMatchesInUse);
            Assert.Equal(LightShadows.None, light.shadows);
            // Samples stay at 8 because the custom copy keeps High's anti-aliasing value of 3.
            Assert.Equal(8, asset.msaaSampleCount);
            // Index 3 is the Custom preset's index, saved for the next session.
            Assert.Equal(3, PlayerPrefs.GetInt("PreviousGraphicsSettingsIndex"));
            string file = Path.Combine(Application.persistentDataPath, "CustomGraphicsPreset.dat");
            Assert.True(File.Exists(file));

            // Next session: the custom preset is read back from its file and is the one in use.
            FrameLoop.Reset();
            // Anti-aliasing comes back as 3 (High's value) and not the scene Custom preset's 2,
            // which shows the preset was read from the saved file.
            var next = MakeManager(out var nextAsset);
            Assert.True(next.IsCurrentSelectedPresetCustom);
            Assert.Equal(false, next.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.UseShadows));
            Assert.Equal(3, next.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing));
            Assert.Equal(8, nextAsset.msaaSampleCount);
        }
    
        /// <summary>
        /// Indexes 7 and -1 match no preset and fall back to Medium, while 0 and 2 pick Low and
        /// High.
        /// </summary>
        [Theory]
        [InlineData(0, "Low")]
        [InlineData(2, "High")]
        [InlineData(7, "Medium")]
        [InlineData(-1, "Medium")]
        public void APresetIndexFromAnEarlierSessionPicksThatPresetAndAnUnknownOneFallsBackToMedium(int storedIndex, string expected)
        {
            PlayerPrefs.SetInt("PreviousGraphicsSettingsIndex", storedIndex);
            var manager = MakeManager(out var asset);
            Assert.Equal(expected, manager.GetPresetFromIndex(storedIndex).Name);
            Assert.Equal(storedIndex, manager.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.Preset));
            // Anti-aliasing maps to sample counts as follows: Low's 0 gives 1, Medium's 1 gives 2,
            // and High's 3 gives 8.
            int expectedSamples = expected == "Low" ? 1 : expected == "Medium" ? 2 : 8;
            Assert.Equal(expectedSamples, asset.msaaSampleCount);
        }

        [Fact]
        public void PendingChangesListWhatDiffersAndResettingDiscardsThem()
        {
            var manager = MakeManager(out var asset);

            // Choosing Low in the panel is pending until applied: the list names each setting that would change.
            Assert.True(manager.OnSelectionValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.Preset, 0));
            Assert.False(manager.CurrentSelectionMatchesInUse);
            var changes = manager.GetPendingPresetChanges().ConvertAll(c => c.ToString());
            Assert.Contains(changes, c => c.Contains("Preset") && c.Contains("High") && c.Contains("Low"));
            // Each pending change names the setting with its in-use and selected values; here
            // shadow distance goes from High's 100m to Low's 0m.
            Assert.Contains(changes, c => c.Contains("Shadows Distance") && c.Contains("100m") && c.Contains("0m"));
            Assert.Equal(8, asset.msaaSampleCount);

            // Reset returns the selection to what is in use; nothing is pending and nothing was saved.
            manager.ResetToInUseConfiguration();
            Assert.True(manager.CurrentSelectionMatchesInUse);
            Assert.Empty(manager.GetPendingPresetChanges());
            // Resetting saves nothing, so the stored index key is still absent.
            Assert.False(PlayerPrefs.HasKey("PreviousGraphicsSettingsIndex"));

            // A second edit while already custom stays on the same custom copy (no reload of the preset).
            manager.OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance, 30f);
            // The second slider edit returns false because the selection is already custom, so no
            // new copy is made and the earlier distance of 30 is kept.
            Assert.False(manager.OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale, 0.9f));
            Assert.Equal(30f, manager.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance));
        }

        [Fact]
        public void AChangedSmallMeshPercentageIsAppliedToTheModelsLevelsOfDetail()
        {
            var manager = MakeManager(out _);
            var lodGroup = new GameObject("Part").AddComponent<LODGroup>();
            lodGroup.SetLODs(new[] { new LOD(), new LOD() });
            var groups = new[] { lodGroup };
            new GameObject("Model").AddComponent<XR.UI.LODGroupsHandler>().SetLODGroups(ref groups);

            // A small-mesh percentage of 2 becomes a transition height of 0.02 on the first LOD of
            // every group registered through LODGroupsHandler.
            manager.OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage, 2f);
            manager.ApplyCurrentConfiguration();

            Assert.Equal(0.02f, lodGroup.GetLODs()[0].screenRelativeTransitionHeight, 4);
        }

        [Fact]
        public void AnUnreadableCustomPresetFileFallsBackToTheScenesCustomPreset()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            // The file is cut off mid-element so it cannot be parsed; the manager then starts on
            // High and keeps the scene's Custom preset, whose anti-aliasing is 2.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "CustomGraphicsPreset.dat"), "<?xml version=\"1.0\"?><GraphicsSettingsPreset><Name>Cus");
            var manager = MakeManager(out var asset);

            // High is in use as on a first start, and the custom preset is the scene's.
            Assert.Equal(8, asset.msaaSampleCount);
            Assert.Equal(2, manager.GetPresetFromIndex(3).AntiAliasing);
        }
    }
}
