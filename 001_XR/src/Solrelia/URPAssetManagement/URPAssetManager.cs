/*
 * Keeps runtime copies of URP pipeline assets, keyed by type, and switches the active pipeline
 * among them. Initialise runs in Awake, or lazily from the first public accessor. It clones each
 * configured asset, so graphics presets change the copies rather than the project assets, and it
 * requests the copy whose type matches the default. UseURPAsset swaps
 * QualitySettings.renderPipeline, and ApplyGraphicsSettingsToURPAssets writes preset values into
 * every copy.
 */
using System.Collections.Generic;
using Solrelia.GraphicsSettings;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Solrelia.URPAssetManagement
{
    public class URPAssetManager : MonoBehaviour
    {
        #region Editor Settings

        [SerializeField]
        private URPAssetTypeEnum _defaultURPAssetType = URPAssetTypeEnum.ModelRendering;

        #endregion


        #region Private Variables

        /// <summary>
        /// Must be filled before Initialise runs, because its loop reads this array directly.
        /// </summary>
        protected URPAsset[] _urpAssetCollection;

        private Dictionary<URPAssetTypeEnum, UniversalRenderPipelineAsset> _allURPAssets = new Dictionary<URPAssetTypeEnum, UniversalRenderPipelineAsset>();

        private UniversalRenderPipelineAsset _defaultURPAsset;
        /// <summary>
        /// Starts at the enum's zero value and changes only when UseURPAsset finds the requested
        /// type.
        /// </summary>
        private URPAssetTypeEnum _currentInUseURPAssetType;
        protected bool _hasInitialised;

        #endregion


        #region Public Properties

        public URPAssetTypeEnum CurrentURPAssetType => _currentInUseURPAssetType;

        // Auto-initialise if it needs to be initialised, so the expected default asset is returned.
        public UniversalRenderPipelineAsset GetDefaultURPAsset
        {
            get
            {
                if (_hasInitialised == false)
                {
                    Initialise();
                }

                // Null if no configured asset has the default type.
                return _defaultURPAsset;
            }
        }

        #endregion


        #region Public Methods

        public UniversalRenderPipelineAsset GetAssetByType(URPAssetTypeEnum assetType)
        {
            if (_hasInitialised == false)
            {
                Initialise();
            }

            // Returns null for a type that has no configured asset.
            if (_allURPAssets.ContainsKey(assetType))
            {
                return _allURPAssets[assetType];
            }

            return null;
        }

        public void ApplyGraphicsSettingsToURPAssets(GraphicsSettingsPreset graphicsSettingsPreset)
        {
            if (_hasInitialised == false)
            {
                Initialise();
            }

            if (_allURPAssets is null || _allURPAssets.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<URPAssetTypeEnum, UniversalRenderPipelineAsset> keyValuePair in _allURPAssets)
            {
                ApplyGraphicsSettingsToURPAsset(graphicsSettingsPreset, keyValuePair.Value);
            }
        }

        public void UseURPAsset(URPAssetTypeEnum urpType)
        {
            // This method does not initialise, so before Initialise it sees only an empty
            // dictionary and changes nothing; unknown types are ignored as well.
            if (_currentInUseURPAssetType == urpType)
            {
                return;
            }

            if (_allURPAssets.ContainsKey(urpType))
            {
                QualitySettings.renderPipeline = _allURPAssets[urpType];
                _currentInUseURPAssetType = urpType;
            }
        }
        #endregion


        #region Methods

        protected virtual void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            foreach (URPAsset urpAsset in _urpAssetCollection)
            {
                UniversalRenderPipelineAsset instantiatedAsset = Instantiate(urpAsset.RenderPipelineAsset);
                // Dictionary.Add throws if two entries share a type.
                _allURPAssets.Add(urpAsset.AssetType, instantiatedAsset);

                // Records the first copy of the default type and asks UseURPAsset to activate it.
                if (urpAsset.AssetType == _defaultURPAssetType && _defaultURPAsset == null)
                {
                    _defaultURPAsset = instantiatedAsset;
                    UseURPAsset(_defaultURPAssetType);
                }
            }

            _hasInitialised = true;
        }

		protected virtual void ApplyGraphicsSettingsToURPAsset(GraphicsSettingsPreset graphicsSettingsPreset, UniversalRenderPipelineAsset urpAsset)
		{
            // Preset values outside the four listed cases leave the count at 0. Off maps to 1
            // sample, and for example Samples4x gives msaaSampleCount 4.
            int antiAliasingValue = 0;
            switch (graphicsSettingsPreset.AntiAliasing)
            {
                case (int)GraphicsSettingsPreset.AntiAliasingTypes.Off:
                    antiAliasingValue = 1;
                    break;
                case (int)GraphicsSettingsPreset.AntiAliasingTypes.Samples2x:
                    antiAliasingValue = 2;
                    break;
                case (int)GraphicsSettingsPreset.AntiAliasingTypes.Samples4x:
                    antiAliasingValue = 4;
                    break;
                case (int)GraphicsSettingsPreset.AntiAliasingTypes.Samples8x:
                    antiAliasingValue = 8;
                    break;
            }
            urpAsset.msaaSampleCount = antiAliasingValue;
            // These two values are copied straight from the preset without any conversion.
            urpAsset.smallMeshScreenPercentage = graphicsSettingsPreset.SmallMeshScreenPercentage;
            urpAsset.shadowDistance = graphicsSettingsPreset.ShadowCastDistance;
		}

        // Get initialised on awake, to get assets ready for use.
        void Awake()
        {
            // Setting up early here makes the lazy checks in the accessors return at once
            // afterwards.
            Initialise();
        }
		#endregion
	}
}
