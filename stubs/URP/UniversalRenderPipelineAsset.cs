// Stand-in for URP's UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset: the pipeline's settings
// asset. It keeps the settings written to it, within the ranges URP accepts, and Instantiate copies them;
// nothing is rendered with them here. (RenderPipelineAsset and QualitySettings.renderPipeline come from the
// engine stand-in.)
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] float m_RenderScale = 1f;
        [SerializeField] int m_MSAA = 1;
        [SerializeField] float m_ShadowDistance = 50f;
        [SerializeField] float m_SmallMeshScreenPercentage;

        /// <summary>Scale of the render target against the screen or eye texture, 0.1 to 2.</summary>
        public float renderScale
        {
            get => m_RenderScale;
            set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f);
        }

        /// <summary>MSAA samples per pixel: 1 (off), 2, 4 or 8; other values go to the nearest of these below them.</summary>
        public int msaaSampleCount
        {
            get => m_MSAA;
            set => m_MSAA = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1;
        }

        /// <summary>Distance from the camera up to which shadows are drawn, not below 0.</summary>
        public float shadowDistance
        {
            get => m_ShadowDistance;
            set => m_ShadowDistance = Mathf.Max(0f, value);
        }

        /// <summary>Screen percentage below which small meshes are culled (GPU Resident Drawer), 0 to 20.</summary>
        public float smallMeshScreenPercentage
        {
            get => m_SmallMeshScreenPercentage;
            set => m_SmallMeshScreenPercentage = Mathf.Clamp(value, 0f, 20f);
        }
    }
}
