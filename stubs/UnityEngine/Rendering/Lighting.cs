// Stand-in for Unity's lighting and quality settings (UnityEngine.Light, RenderSettings, ReflectionProbe,
// LightProbes, LODGroup/LOD, Projector, QualitySettings, UnityEngine.Rendering's lighting enums and
// RenderPipelineAsset): they keep the values the project sets and reads; nothing is lit or drawn.
using System;

namespace UnityEngine
{
    public enum LightShadows { None, Hard, Soft }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }

    public struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
    }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows { get; set; } = LightShadows.None;
        public Rendering.LightShadowResolution shadowResolution { get; set; } = Rendering.LightShadowResolution.FromQualitySettings;
        public int cullingMask { get; set; } = -1;
        /// <summary>How the light was baked: a light that a scene creates at run time is realtime.</summary>
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Rendering.DefaultReflectionMode defaultReflectionMode { get; set; } = Rendering.DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        /// <summary>Asks for the probe to be rendered; nothing is rendered, so the id only counts the requests.</summary>
        public int RenderProbe() => RenderProbe(null);
        public int RenderProbe(RenderTexture targetTexture) => ++m_RenderCount;
        int m_RenderCount;
    }

    public static class LightProbes
    {
        /// <summary>Rebuilds the probe tetrahedra after a scene load; there are no probes, so nothing is built.</summary>
        public static void TetrahedralizeAsync() { }
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
    }

    public class LODGroup : Component
    {
        LOD[] m_LODs = new LOD[0];

        /// <summary>A copy of the levels, as in Unity: changes take effect through SetLODs.</summary>
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = lods != null ? (LOD[])lods.Clone() : new LOD[0];
    }

    /// <summary>The built-in Projector component: it keeps its settings; nothing is projected.</summary>
    public class Projector : Behaviour
    {
    }

    public static class QualitySettings
    {
        /// <summary>The render pipeline that overrides the default one for the current quality level.</summary>
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }

    /// <summary>A render pipeline's settings asset (URP's asset derives from it).</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }
}
