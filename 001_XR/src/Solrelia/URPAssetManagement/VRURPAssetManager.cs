using Solrelia.GraphicsSettings;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Solrelia.URPAssetManagement
{
    public class VRURPAssetManager : URPAssetManager
    {
        #region Editor Settings

        [SerializeField]
        private URPAsset[] _urpAssets;

        [SerializeField]
        private URPAsset[] _androidURPAssets;

        #endregion

        #region Methods

        protected override void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            #if UNITY_ANDROID && !UNITY_EDITOR

            _urpAssetCollection = _androidURPAssets;

            #else

            _urpAssetCollection = _urpAssets;

            #endif
            base.Initialise();
        }

		protected override void ApplyGraphicsSettingsToURPAsset(GraphicsSettingsPreset graphicsSettingsPreset, UniversalRenderPipelineAsset urpAsset)
		{
            base.ApplyGraphicsSettingsToURPAsset(graphicsSettingsPreset, urpAsset);
            urpAsset.renderScale = graphicsSettingsPreset.EyeTextureResolutionScale;
		}
		#endregion
	}
}
