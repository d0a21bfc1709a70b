#region Imports
using Solrelia.URPAssetManagement;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Xml.Serialization;
using XR.General;
using XR.External;
#endregion // Imports

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Used to control the graphics settings presets available to players in a simulation. This manager
    /// handles both the application of settings to the scene itself as well as the changing over the
    /// assigned URP asset around the project. The usage of multiple assets is based on the relevant settings
    /// changing to offer different performance profiles for users.
    /// 
    /// As the settings are also displayed within the Settings panel as set in the scene, the idea behind this
    /// manager and its helper is to first store a copy of what the current in use preset settings are. When a
    /// player changes the presets then the settings are copied to the current "selected" graphics preset which
    /// is the one displayed by the settings panel. When they are ready to apply these changes, using the 
    /// accompanying interface, the settings are then applied to the relevant URP asset and active light settings
    /// alongside other properties depending on which setting has been changed. 
    /// 
    /// This does mean that two URP assets are used, one dedicated for non-VR users (screen panels and 2D) and one
    /// dedicated to VR users. The reasoning behind this being that unfortunately some rendering settings appear
    /// to fail when they are set outside of runtime which is important for controlling our performance settings
    /// and so are not able to be changed on the same asset with the intention of improving performance for setups
    /// that might be having issues. In time we should be able to call these settings correctly, however until then
    /// the duplicate asset workaround is the preferred method.
    /// </summary>
    [RequireComponent(typeof(URPAssetManager))]
    public class GraphicsSettingsManager : MonoBehaviour
    {
        #region Inspector Variables
        [Header("URP Asset Manager")]
        [SerializeField]
        private URPAssetManager _urpAssetManager = null;

        [Header("Graphics Settings Presets")]
        [SerializeField]
        private GraphicsSettingsPreset _lowPreset = null;
        [SerializeField]
        private GraphicsSettingsPreset _mediumPreset = null;
        [SerializeField]
        private GraphicsSettingsPreset _highPreset = null;

        [Header("Custom Graphics Settings")]
        [SerializeField]
        private GraphicsSettingsPreset _customPreset = null;

        [Header("Material Usage")]
        [SerializeField]
        private ModelMaterials _modelMaterials = null;
        #endregion // Inspector Variables

        #region Member Variables
        public static GraphicsSettingsManager Instance { get; private set; }
        public GraphicsSettingsPresetHelper PresetHelper { get { return _presetHelper; } }

        public URPAssetTypeEnum CurrentInUseURPAssetType { get { return _urpAssetManager.CurrentURPAssetType; } }
        public virtual ModelMaterials ModelMaterials { get { return _modelMaterials; } }
        /// <summary>
        /// The preset holds a percentage and this returns a fraction, for example a stored 2.5
        /// gives 0.025. It returns 0 before any preset is in use.
        /// </summary>
        public float CurrentInUseSmallMeshScreenPercentage { get { return _currentInUsePreset != null ? _currentInUsePreset.SmallMeshScreenPercentage * 0.01f : 0.0f; } }

        protected GraphicsSettingsPreset _currentInUsePreset = null;
        private GraphicsSettingsPreset _currentSelectedPreset = null;
        protected GraphicsSettingsPreset _customPresetConfig = null;

        protected GraphicsSettingsPresetHelper _presetHelper = new GraphicsSettingsPresetHelper();

        private List<Light> _currentActiveLightsCollection = new List<Light>();

        // Flags
        private int _currentInUsePresetIndex = 0;
        private int _currentSelectedPresetIndex = 0;
        private bool _hasInitialised = false;
        /// <summary>
        /// Index 3 must stay in step with the custom case in GetPresetFromIndex and the Index
        /// written by GraphicsSettingsPresetHelper.Copy when its custom flag is set, or a saved
        /// custom choice will be treated as a fixed preset.
        /// </summary>
        private const int CUSTOM_PRESET_INDEX = 3;
        /// <summary>
        /// PlayerPrefs key for the last applied preset index. Initialise reads it back without a
        /// range check, so any value outside 0 to 3 falls through to the medium preset in
        /// GetPresetFromIndex.
        /// </summary>
        private const string PREVIOUS_GRAPHICS_PRESET_INDEX = "PreviousGraphicsSettingsIndex";

        // Locations and Paths
        private string _persistentDataPath = string.Empty;
        private string _customGraphicsPresetFilePath = string.Empty;
        /// <summary>
        /// File name joined onto Application.persistentDataPath, so the custom preset is kept per
        /// machine and per user profile rather than with the project.
        /// </summary>
        private const string CUSTOM_GRAPHICS_PRESET_FILE_NAME = "CustomGraphicsPreset.dat";

        // Event Handlers
        public Action OnGraphicsPresetChanged;
        public Action OnSmallMeshScreenPercentageChanged;
        #endregion // Member Variables

        #region Setters and Getters
        /// <summary>
        /// Used to see whether the current selected graphics pressets index is the custom one.
        /// </summary>
        public bool IsCurrentSelectedPresetCustom { get { return _currentSelectedPresetIndex == CUSTOM_PRESET_INDEX; } }

        /// <summary>
        /// Used to see whether the current custom settings entry is currently being used for display
        /// and if detected that it is different to what the custom settings are, it will make the
        /// change.
        /// </summary>
        public bool CustomPresetIsUnchanged { get { return _presetHelper.Equals(ref _customPresetConfig, ref _currentSelectedPreset) == true; } }

        /// <summary>
        /// Used to retrieve a preset settings entry (if available) with the corresponding index identifier.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public virtual GraphicsSettingsPreset GetPresetFromIndex(int index)
        {
            // Indexes 0 to 2 map to the scene assets. Any other index, including negatives, gives
            // the medium preset instead of null.
            switch (index)
            {
                case 0: return _lowPreset;
                case 1: return _mediumPreset;
                case 2: return _highPreset;
                // The loaded or copied custom configuration takes priority. The inspector custom
                // asset is only used before Initialise has created that copy.
                case CUSTOM_PRESET_INDEX: return _customPresetConfig != null ? _customPresetConfig : _customPreset;
            }

            // Fallback for out of range indexes, such as a stale PlayerPrefs value.
            return _mediumPreset;
        }

        /// <summary>
        /// Used to see whether the current selection matches the preset in use.
        /// </summary>
        public bool CurrentSelectionMatchesInUse
        {
            get
            {
                // If the indexes dont match then they cant match as the presets differ
                if (_currentInUsePresetIndex != _currentSelectedPresetIndex == true)
                {
                    // Two different indexes always count as different, even if their values happen
                    // to be identical.
                    return false;
                }

                // If the current in use is custom and the custom config is unchanged then we are matching
                // otherwise we are not
                return _currentInUsePresetIndex != CUSTOM_PRESET_INDEX || CustomPresetIsUnchanged == true;
            }
        }

        /// <summary>
        /// Used to set the current selected graphics presets index. This is the setting being changed by users
        /// within the simulation before confirmation.
        /// </summary>
        /// <param name="newPresetIndex">The new selected preset index</param>
        public void ChangePreset(int newPresetIndex)
        {
            // The index is stored before the lookup, so the lookup below reads the new index. An
            // unknown index is kept as it is, while the values shown are those of medium.
            _currentSelectedPresetIndex = newPresetIndex;

            // Retrieve the new preset based on index specified and copy the values across
            GraphicsSettingsPreset newSelectedGraphicsPreset = GetPresetFromIndex(_currentSelectedPresetIndex);
            // Values are copied into the selected working instance rather than taking a reference,
            // so edits in the panel never touch the scene preset assets. The source's Name and
            // Index are kept as they are.
            _presetHelper.Copy(ref newSelectedGraphicsPreset, ref _currentSelectedPreset, false);
        }

        /// <summary>
        /// Used to retrieve a value from the currently selected preset based on the option type.
        /// </summary>
        /// <param name="optionType">The option type to retrieve a value for</param>
        /// <returns></returns>
        public object GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            if (optionType == GraphicsSettingsInterfaceOptionTypeEnum.Preset)
            {
                // The preset option is answered from the selected index, not from the preset's
                // Index field, so the two can disagree after an out of range ChangePreset.
                return _currentSelectedPresetIndex;
            }

            return _presetHelper.GetValue(ref _currentSelectedPreset, optionType);
        }

        /// <summary>
        /// Used to retrieve a string representation of a slider occurance.
        /// </summary>
        /// <param name="optionType">The option type to retrieve a value for</param>
        /// <param name="value">The value being modified</param>
        /// <returns></returns>
        public string GetSliderText(GraphicsSettingsInterfaceOptionTypeEnum optionType, float value)
        {
            // The slider value passed in is ignored. The text always comes from the selected
            // preset, so SetValue has to run before this is called for the text to show the new
            // value.
            return _presetHelper.GetValueText(ref _currentSelectedPreset, optionType);
        }
        #endregion // Setters and Getters

        #region Core Functionality
        /// <summary>
        /// Used when a toggle configuration option is changed. If the current selected settings preset is not
        /// custom, then the configuration is copied to the custom setting and set to this preset being used
        /// before applying the option change. This allows changes to be made based on preferred configurations
        /// without always overriding the custom settings held.
        /// </summary>
        /// <param name="optionType">The configuration option being changed</param>
        /// <param name="value">The new value for that setting</param>
        /// <returns>Whether a copy had to be made or not</returns>
        public bool OnToggleValueChanged(GraphicsSettingsInterfaceOptionTypeEnum optionType, bool value)
        {
            // If the value being changed requires a custom copy then perform this before setting the
            // new value that is updated in this function, hence not override the value
            bool copiedToNewCustom = ValueChangeForcesCustomPresetDisplay();

            // Set the new value
            _presetHelper.SetValue(ref _currentSelectedPreset, optionType, value);

            // True tells the caller that the panel has switched to custom and the other controls
            // need refreshing from the copied values.
            return copiedToNewCustom;
        }

        /// <summary>
        /// Used when a selection configuration option is changed. If the current selected settings preset is not
        /// custom, then the configuration is copied to the custom setting and set to this preset being used
        /// before applying the option change. This allows changes to be made based on preferred configurations
        /// without always overriding the custom settings held.
        /// </summary>
        /// <param name="optionType">The configuration option being changed</param>
        /// <param name="value">The new value for that setting</param>
        /// <returns>Whether a copy had to be made or not</returns>
        public bool OnSelectionValueChanged(GraphicsSettingsInterfaceOptionTypeEnum optionType, int value)
        {
            // Handle preset changes as a special case as we do not copy to a custom if it changes on preset change
            if (optionType == GraphicsSettingsInterfaceOptionTypeEnum.Preset)
            {
                ChangePreset(value);
                // Always true for a preset change, so the caller refreshes every control even
                // though nothing was copied to custom.
                return true;
            }

            // If the value being changed requires a custom copy then perform this before setting the
            // new value that is updated in this function, hence not override the value
            bool copiedToNewCustom = ValueChangeForcesCustomPresetDisplay();

            // Set the new value
            _presetHelper.SetValue(ref _currentSelectedPreset, optionType, value);

            return copiedToNewCustom;
        }

        /// <summary>
        /// Used when a slider configuration option is changed. If the current selected settings preset is not
        /// custom, then the configuration is copied to the custom setting and set to this preset being used
        /// before applying the option change. This allows changes to be made based on preferred configurations
        /// without always overriding the custom settings held.
        /// </summary>
        /// <param name="optionType">The configuration option being changed</param>
        /// <param name="value">The new value for that setting</param>
        /// <returns>Whether a copy had to be made or not</returns>
        public bool OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum optionType, float value)
        {
            // If the value being changed requires a custom copy then perform this before setting the
            // new value that is updated in this function, hence not override the value
            bool copiedToNewCustom = ValueChangeForcesCustomPresetDisplay();

            // Set the new value
            _presetHelper.SetValue(ref _currentSelectedPreset, optionType, value);

            return copiedToNewCustom;
        }

        /// <summary>
        /// Used to apply the current selected preset (last one confirmed within the UI). This will then copy
        /// that preset to the current in use preset and refresh the graphics settings to match.
        /// </summary>
        public void ApplyCurrentConfiguration()
        {
            // Store the previous configuration for comparison
            GraphicsSettingsPreset previousGraphicsSettingsPreset = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            // Taken before any state changes so the apply step can compare old and new. This copy
            // runs on _currentInUsePreset, so it must already be set, which Initialise ensures.
            _presetHelper.Copy(ref _currentInUsePreset, ref previousGraphicsSettingsPreset, false);

            // Store the new in use preset and set it to current
            _currentInUsePresetIndex = _currentSelectedPresetIndex;

            // Save off the index for loading during the next session that uses these settings
            PlayerPrefs.SetInt(PREVIOUS_GRAPHICS_PRESET_INDEX, _currentInUsePresetIndex);

            // If the current in use is a custom preset then store all configuration options
            if (_currentInUsePresetIndex == CUSTOM_PRESET_INDEX && CustomPresetIsUnchanged == false)
            {
                // The working values go into the stored custom configuration only when they differ
                // from it, which avoids rewriting the file when nothing changed.
                _presetHelper.Copy(ref _currentSelectedPreset, ref _customPresetConfig, false);

                // Write the custom graphics settings to disk for loading during a future session
                SaveCustomGraphicsSettingsPreset();
            }

            // Apply them
            GraphicsSettingsPreset graphicsSettingsPreset = GetPresetFromIndex(_currentInUsePresetIndex);
            // When the custom index is chosen this passes _customPresetConfig itself, so later
            // edits to the custom configuration also change the preset in use.
            ApplyGraphicsSettingsPreset(graphicsSettingsPreset, previousGraphicsSettingsPreset);
        }

        /// <summary>
        /// Used to reset the current selected settings to the intial set of preset settings. This function
        /// is usually used when the close button is clicked to ensure the settings displayed on the panel
        /// are resetted back to how they were.
        /// </summary>
        public void ResetToInUseConfiguration()
        {
            // Discards unapplied edits by reloading the in use index into the selected working
            // copy.
            ChangePreset(_currentInUsePresetIndex);
        }

        /// <summary>
        /// Used to load the in use configuration settings and apply them to the scene. This applies directly
        /// from the stored preset settings and makes no changes to the current configuration (as there are none
        /// to consider). This function is also used after all lights have been initialised to apply the light
        /// settings which need to come from that basis.
        /// </summary>
        /// <param name="lights">The list of Active Lights (after confirmation) to have settings applied</param>
        public void UpdateLightsCollection(List<Light> lights)
        {
            if (lights == null)
            {
                // A null list is swapped for an empty one so the foreach in
                // ApplyShadowPropertiesToLights can always run.
                lights = new List<Light>();
            }

            // Update the collection and apply the light settings
            _currentActiveLightsCollection = lights;
            // Lights registered after Initialise would otherwise keep their scene shadow settings
            // until the next apply.
            ApplyShadowPropertiesToLights();
        }

        /// <summary>
        /// Used to copy the current in use preset settings across the selected graphics settings and store them
        /// within the settings panel UI, this custom settings. This is done so that the settings preset manager
        /// is able to hold the current user configuration settings as a custom setting if the user has chosen
        /// to change an option from the current configuration. In that instance they are effectively changing
        /// the settings that governs the final performance of the simulation for that instance. Ensuring the
        /// custom settings acts as the base for their change makes the configuation hold better.
        /// </summary>
        public void CopyCurrentConfigToAlteredPreset()
        {
            // Check whether we are altering the custom preset and if we are then we dont need to do
            // anything
            if (_currentSelectedPresetIndex == CUSTOM_PRESET_INDEX)
            {
                // Already custom, so the edit goes straight onto the working copy without
                // reloading anything.
                return;
            }

            // If we are altering a setting then copy the current in use preset across to the
            // custom preset.
            GraphicsSettingsPreset newSelectedGraphicsPreset = GetPresetFromIndex(_currentSelectedPresetIndex);
            // This reloads the selected preset's stored values, which discards any edits made
            // since the last preset change, and marks the copy as custom with index 3 before the
            // new edit is applied.
            _presetHelper.Copy(ref newSelectedGraphicsPreset, ref _currentSelectedPreset, true);

            // Set the selections current preset index to the custom (copy this and set it as in use)
            _currentSelectedPresetIndex = CUSTOM_PRESET_INDEX;
        }

        /// <summary>
        /// Used whether a value change that is not invoked by a preset change forces the settings to need
        /// to be resented to a custom preset before that changed is applied. This is important as it ensures
        /// that the altered user settings are maintained between loading sessions within a machine.
        /// </summary>
        /// <returns></returns>
        public bool ValueChangeForcesCustomPresetDisplay()
        {
            // If the settings dont currently match a custom setting then they need to become custom before any change
            if (IsCurrentSelectedPresetCustom == false)
            {
                // This has to happen before SetValue, otherwise the reload would overwrite the
                // value just set.
                CopyCurrentConfigToAlteredPreset();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Used to change the URP asset in use.
        /// </summary>
        /// <param name="urpType">The asset to use</param>
        public void ChangeInUseURPAsset(URPAssetTypeEnum urpType)
        {
            _urpAssetManager.UseURPAsset(urpType);
        }

        /// <summary>
        /// Used to compare the current in use preset with the current selected one, this is used when the apply button is hit.
        /// </summary>
        public List<PendingChangeEntry> GetPendingPresetChanges()
        {
            // The order matters: the in use preset is the "from" side, so the entries read old
            // value first and then new value.
            return _presetHelper.GetPresetDifferences(ref _currentInUsePreset, ref _currentSelectedPreset);
        }
        #endregion // Core Functionality

        #region Initialisation
        private void Initialise()
        {
            // Handle if we've already initialised
            if (_hasInitialised == true)
            {
                // Guards against Awake running more than once, which would otherwise reset the
                // selection and apply the settings again.
                return;
            }

            // Setup singleton
            Instance = this;

            // Default to the high preset unless a previous session stored the preset index in use
            _currentInUsePresetIndex = 2;
            if (PlayerPrefs.HasKey(PREVIOUS_GRAPHICS_PRESET_INDEX) == true)
            {
                // The stored value is trusted as it is. Out of range values are handled only by
                // the medium fallback.
                _currentInUsePresetIndex = PlayerPrefs.GetInt(PREVIOUS_GRAPHICS_PRESET_INDEX);
            }
            _currentSelectedPresetIndex = _currentInUsePresetIndex;

            // Setup our file write location and check if we have a previous custom graphics preset
            _persistentDataPath = Application.persistentDataPath;
            _customGraphicsPresetFilePath = Path.Combine(_persistentDataPath, CUSTOM_GRAPHICS_PRESET_FILE_NAME);
            GraphicsSettingsPreset customGraphicsSettingsPreset = ReadCustomGraphicsSettingsPreset();

            // Create our custom preset configuration instance as a copy of the one we loaded in earlier.
            // If we were not able to load a previous one from disk, we use our custom preset entry from
            // the scene, though it likely means its a first time load in anything but a test environment.
            GraphicsSettingsPreset presetToCopyToCustom = (customGraphicsSettingsPreset != null) ? customGraphicsSettingsPreset : GetPresetFromIndex(CUSTOM_PRESET_INDEX);
            _customPresetConfig = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            // A fresh instance is created so that later edits never write into the scene's custom
            // asset or the object read from the file.
            _presetHelper.Copy(ref presetToCopyToCustom, ref _customPresetConfig, true);

            // Create a new preset for settings to be applied directly to that can initially be used as a wrapper
            // to the custom one
            _currentSelectedPreset = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            // This is overwritten at once by the copy below. It exists only so that
            // _currentSelectedPreset is a valid instance before that copy.
            _presetHelper.Copy(ref _customPresetConfig, ref _currentSelectedPreset, false);

            // Copy the in use preset across from the one set in the scene and apply it without any previous
            // config to compare against.
            _currentInUsePreset = GetPresetFromIndex(_currentInUsePresetIndex);
            _presetHelper.Copy(ref _currentInUsePreset, ref _currentSelectedPreset, false);
            // No previous preset is passed, so the first apply has nothing to compare against and
            // applies everything.
            ApplyGraphicsSettingsPreset(_currentInUsePreset);

            _hasInitialised = true;
        }
        #endregion // Initialisation

        #region Graphics Settings Core
        /// <summary>
        /// Used by classes external to this to apply URP graphics settings to the asset in use. This is used when
        /// the user changes the graphics settings via provided UI elements in order to apply those new settings to
        /// the current simulation. The full details of the settings are given so that previous values can be compared
        /// against to determine whether additional changes such as model refreshes should occur.
        /// </summary>
        /// <param name="graphicsSettingsPreset">The current graphics settings preset</param>
        /// <param name="previousGraphicsSettingsPreset">The previous graphics settings preset (comparison before change)</param>
        protected virtual void ApplyGraphicsSettingsPreset(GraphicsSettingsPreset graphicsSettingsPreset, GraphicsSettingsPreset previousGraphicsSettingsPreset = null)
        {
            // Stored before the lights are updated, because ApplyShadowPropertiesToLights reads
            // _currentInUsePreset.
            _currentInUsePreset = graphicsSettingsPreset;

            // Set current in use settings through URP asset
            if (_urpAssetManager != null)
            {
                // The asset update is skipped when no manager is assigned, but the lights and the
                // event still run.
                _urpAssetManager.ApplyGraphicsSettingsToURPAssets(graphicsSettingsPreset);
            }

            // Apply light settings
            ApplyShadowPropertiesToLights();

            // Call event to handle interface updates and change refreshes
            OnGraphicsPresetChanged?.Invoke();

            // Refresh dependent models when the small mesh screen percentage has changed
            if (previousGraphicsSettingsPreset != null && previousGraphicsSettingsPreset.SmallMeshScreenPercentage != graphicsSettingsPreset.SmallMeshScreenPercentage)
            {
                OnSmallMeshScreenPercentageChanged?.Invoke();
            }
        }

        /// <summary>
        /// Used to apply the last known active lights graphics settings
        /// </summary>
        private void ApplyShadowPropertiesToLights()
        {
            foreach (Light activeLight in _currentActiveLightsCollection)
            {
                // Soft shadows only take effect when shadows are cast. With CastShadows off,
                // UseSoftShadows is ignored.
                activeLight.shadows = _currentInUsePreset.CastShadows == true ? (_currentInUsePreset.UseSoftShadows == true ? LightShadows.Soft : LightShadows.Hard) : LightShadows.None;
                // The integer quality is cast straight to the Unity enum, so preset values must
                // use the same numbering as LightShadowResolution.
                activeLight.shadowResolution = (UnityEngine.Rendering.LightShadowResolution)_currentInUsePreset.ShadowQuality;
            }
        }
        #endregion // Graphics Settings Core

        #region Custom Graphics Settings Preset
        /// <summary>
        /// Used to save off graphics settings for the custom graphics settings that can be loaded for the
        /// user in a future session. Even if the selection is not custom at the time of saving, the settings
        /// that are currently displayed are what is saved for consistency.
        /// </summary>
        private void SaveCustomGraphicsSettingsPreset()
        {
            if (_customPresetConfig == null)
            {
                return;
            }

            // The preset is serialised to a string first, so the file is only opened once
            // serialisation has succeeded.
            var xmlSerialiser = new XmlSerializer(typeof(GraphicsSettingsPreset));
            // This writer reports UTF-8, so the XML header it produces matches how StreamWriter
            // encodes the file by default.
            using (var writer = new Utf8StringWriter())
            {
                xmlSerialiser.Serialize(writer, _customPresetConfig);

                // Passing false for append overwrites any earlier custom file.
                using (var fileWriter = new StreamWriter(_customGraphicsPresetFilePath, false))
                {
                    fileWriter.Write(writer.ToString());
                }
            }
        }

        /// <summary>
        /// Used to read custom graphics settings from a previous session on the same machine if they exist, this allows
        /// the users settings to be loaded for future sessions.
        /// </summary>
        /// <returns></returns>
        private GraphicsSettingsPreset ReadCustomGraphicsSettingsPreset()
        {
            // Check if our custom settings config file exists and if it doesnt, there is nothing to read
            if (File.Exists(_customGraphicsPresetFilePath) == false)
            {
                return null;
            }

            GraphicsSettingsPreset readGraphicsSettingsPreset = null;
            var xmlSerialiser = new XmlSerializer(typeof(GraphicsSettingsPreset));

            // If the file does exist then read it and deserialise the stored custom preset
            try
            {
                using (ProgressStream streamReader = new ProgressStream(new FileStream(_customGraphicsPresetFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), (new FileInfo(_customGraphicsPresetFilePath)).Length))
                {
                    // Set the relevant values for readability
                    readGraphicsSettingsPreset = (GraphicsSettingsPreset)xmlSerialiser.Deserialize(streamReader);
                    // The name is forced to "Custom" no matter what was saved. The Index is kept
                    // exactly as it was serialised.
                    readGraphicsSettingsPreset.Name = "Custom";
                }
            }
            catch (InvalidOperationException)
            {
                // An unreadable file falls back to the scene custom preset
                return null;
            }

            return readGraphicsSettingsPreset;
        }
        #endregion // Custom Graphics Settings Preset

        #region Monobehaviour Functions
        protected virtual void Awake()
        {
            // Initialise runs in Awake, so Instance and the presets are ready before other
            // components run Start.
            Initialise();
        }
        #endregion // Monobehaviour Functions
    }
}
