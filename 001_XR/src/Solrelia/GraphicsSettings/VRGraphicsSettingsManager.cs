/*
 * Extends the shared graphics settings manager for VR by adding one platform step after each
 * preset is applied: copying the in-use preset's eye texture resolution scale into XRSettings.
 * When a device manager is assigned, it also reruns that step on each device platform change. A
 * platform change therefore updates the scale without applying the whole preset again.
 */
using UnityEngine;
using XR.General;
using TMPro;
using System;
using UnityEngine.Rendering;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Object = UnityEngine.Object;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Represents a graphics settings manager backend specifically for VR
    /// </summary>
    public class VRGraphicsSettingsManager : GraphicsSettingsManager
    {
        #region Editor Exposed Variables

        [SerializeField]
        private ModelMaterials _androidModelMaterials;
        [Header("Android Graphics Settings Presets")]
        [SerializeField]
        private GraphicsSettingsPreset _androidLowPreset;
        [SerializeField]
        private GraphicsSettingsPreset _androidMediumPreset;
        [SerializeField]
        private GraphicsSettingsPreset _androidHighPreset;
        [Header("Android Custom Graphics Settings")]
        [SerializeField]
        private GraphicsSettingsPreset _androidCustomPresetConfig;
        [Header("Device Manager")]
        [Tooltip("Used for VR Applications to detect Device Type changes")]
        [SerializeField]
        private DeviceManager _deviceManager;
        #endregion

        /// <summary>
        /// Both overrides here only defer to the base class.
        /// </summary>
        public override GraphicsSettingsPreset GetPresetFromIndex(int index)
        {
            return base.GetPresetFromIndex(index);
        }

        public override ModelMaterials ModelMaterials => base.ModelMaterials;

        #region Protected Functions
        protected override void ApplyGraphicsSettingsPreset(GraphicsSettingsPreset graphicsSettingsPreset, GraphicsSettingsPreset previousGraphicsSettingsPreset = null)
        {
            // The previous preset is passed on, so the base class can compare the two.
            base.ApplyGraphicsSettingsPreset(graphicsSettingsPreset, previousGraphicsSettingsPreset);
            // Runs after the base apply, so the scale is read from _currentInUsePreset as it
            // stands once the base has run.
            ApplyPlatformSettings(previousGraphicsSettingsPreset);
        }
        #endregion

        #region Private Functions

        private void ApplyPlatformSettings(GraphicsSettingsPreset previousSettings)
        {
            // XRSettings.eyeTextureResolutionScale scales each eye's render target: 1.0 keeps the
            // default size, while 1.5 renders at 1.5 times the width and height.
            XRSettings.eyeTextureResolutionScale = _currentInUsePreset.EyeTextureResolutionScale;
            
        }
        #endregion
        
        #region Monobehaviour Functions

        /// <summary>
        /// Handler for the device manager's platform change; it reruns only the platform step, not
        /// the full preset.
        /// </summary>
        private void DevicePlatformChanged()
        {
            GraphicsSettingsPreset previousSettings = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            _presetHelper.Copy(ref _currentInUsePreset, ref previousSettings);
            ApplyPlatformSettings(previousSettings);

        }
        
        protected override void Awake()
        {
            // The base Awake runs first, so base setup is done before any platform change callback
            // can arrive.
            base.Awake();
            
            // Hook into new device changes - so we can update graphics settings presets through a quick
            // device manager change
            if (_deviceManager != null)
            {
                // The handler is subscribed only when a device manager is assigned; without one,
                // the scale changes only when a preset is applied.
                _deviceManager.DevicePlatformChanged += DevicePlatformChanged;
            }
        }
#endregion
    }
}
