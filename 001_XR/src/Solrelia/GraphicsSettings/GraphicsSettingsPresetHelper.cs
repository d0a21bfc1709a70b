#region Imports
using System.Collections.Generic;
using UnityEngine;
#endregion // Imports

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Works on GraphicsSettingsPreset instances in place, handling copying, comparing, reading and
    /// setting values, and producing display text keyed by option type. The display overrides
    /// registered here are first come, first kept.
    /// </summary>
    public class GraphicsSettingsPresetHelper
    {
        #region Member Variables
        private Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string> _displayedSettingsOptionTypeNameOverrides = new Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string>();
        private Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string[]> _displayedSettingsValues = new Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string[]>();
        #endregion // Member Variables

        #region Initialisation
        /// <summary>
        /// Used to add the displayed setting option type name overrides to be presented in textual user interface elements.
        /// </summary>
        /// <param name="optionType">The option type to receive an override</param>
        /// <param name="value">The text to display for that option type</param>
        public void AddDisplayedSettingsOptionTypeNameOverride(GraphicsSettingsInterfaceOptionTypeEnum optionType, string value)
        {
            // Make sure this option type name does not already exist and if it does then simply
            // return and nothing to do
            if (_displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == true)
            {
                // The first override registered wins, and later calls for the same option type are
                // ignored, so this cannot replace text that is already set.
                return;
            }

            // Add the new override result
            _displayedSettingsOptionTypeNameOverrides.Add(optionType, value);
        }

        /// <summary>
        /// Used to add the displayed setting option type values (such as index related) to be presented in textual user interface elements.
        /// </summary>
        /// <param name="optionType">The option type with values to perform additional verification with</param>
        /// <param name="values">The values to display for that option type</param>
        public void AddDisplayedSettingsValues(GraphicsSettingsInterfaceOptionTypeEnum optionType, string[] values)
        {
            // Make sure this option type name does not already exist and if it does then simply
            // return and nothing to do
            if (_displayedSettingsValues.ContainsKey(optionType) == true)
            {
                // The first array registered wins. Entries are indexed by the raw setting value in
                // GetValueText, so the array must cover every value the setting can take.
                return;
            }

            // Add the new value result
            _displayedSettingsValues.Add(optionType, values);
        }
        #endregion // Initialisation

        #region Core Operations
        /// <summary>
        /// Used to copy all parameters from one specified preset to another as they are pointers to their respective values. The user
        /// can set a flag to mark that this copy operation is in relation to a set of custom settings or not.
        /// </summary>
        /// <param name="presetToCopyFrom">The preset to copy all parameters from</param>
        /// <param name="presetToCopyTo">The preset to copy the values to (effectively overriding them)</param>
        /// <param name="setCustomPresetFlags">Flag used to override preset index and names to a custom preset entry</param>
        public void Copy(ref GraphicsSettingsPreset presetToCopyFrom, ref GraphicsSettingsPreset presetToCopyTo, bool setCustomPresetFlags = false)
        {
            // Every field has to be copied one by one. A new field added to the preset will not be
            // copied, compared or saved unless it is added here and in Equals and
            // GetPresetDifferences.
            presetToCopyTo.Name = presetToCopyFrom.Name;
            presetToCopyTo.Index = presetToCopyFrom.Index;

            presetToCopyTo.AntiAliasing = presetToCopyFrom.AntiAliasing;

            presetToCopyTo.SmallMeshScreenPercentage = presetToCopyFrom.SmallMeshScreenPercentage;

            presetToCopyTo.CastShadows = presetToCopyFrom.CastShadows;
            presetToCopyTo.ShadowCastDistance = presetToCopyFrom.ShadowCastDistance;
            presetToCopyTo.UseSoftShadows = presetToCopyFrom.UseSoftShadows;
            presetToCopyTo.ShadowQuality = presetToCopyFrom.ShadowQuality;

            presetToCopyTo.Vsync = presetToCopyFrom.Vsync;
            presetToCopyTo.FrameRateLimit = presetToCopyFrom.FrameRateLimit;

            presetToCopyTo.EyeTextureResolutionScale = presetToCopyFrom.EyeTextureResolutionScale;

            // If this is a custom preset then we need to override some values
            if (setCustomPresetFlags == true)
            {
                presetToCopyTo.Name = "Custom";
                // Must match CUSTOM_PRESET_INDEX in GraphicsSettingsManager.
                presetToCopyTo.Index = 3;
            }
        }

        /// <summary>
        /// Used to determine whether two presets are effectively equal in operation, this means that the name is the only thing
        /// that is allowed to differ between the two.
        /// </summary>
        /// <param name="presetToCompareFrom">The preset to compare against</param>
        /// <param name="presetToCompareTo">The preset to compare</param>
        /// <returns>Whether the preset parameters are equal</returns>
        public bool Equals(ref GraphicsSettingsPreset presetToCompareFrom, ref GraphicsSettingsPreset presetToCompareTo)
        {
            // Compare all parameters between the two presets
            return 
                presetToCompareFrom.AntiAliasing == presetToCompareTo.AntiAliasing &&
                presetToCompareFrom.SmallMeshScreenPercentage == presetToCompareTo.SmallMeshScreenPercentage &&

                presetToCompareFrom.CastShadows == presetToCompareTo.CastShadows &&
                presetToCompareFrom.ShadowCastDistance == presetToCompareTo.ShadowCastDistance &&
                presetToCompareFrom.UseSoftShadows == presetToCompareTo.UseSoftShadows &&
                presetToCompareFrom.ShadowQuality == presetToCompareTo.ShadowQuality &&

                presetToCompareFrom.Vsync == presetToCompareTo.Vsync &&
                presetToCompareFrom.FrameRateLimit == presetToCompareTo.FrameRateLimit &&

                presetToCompareFrom.EyeTextureResolutionScale == presetToCompareTo.EyeTextureResolutionScale;
    }

        /// <summary>
        /// Used to get a value from a preset parameter based on the preset parameter option type.
        /// </summary>
        /// <param name="preset">The preset to retrieve the settings from</param>
        /// <param name="optionType">The option type to retrieve a parameter for</param>
        /// <returns>The object retrieved</returns>
        public object GetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            switch(optionType)
            {
                // Values are boxed into an object, so callers must cast back to the field's own
                // type.
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: return preset.AntiAliasing;
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: return preset.SmallMeshScreenPercentage;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: return preset.CastShadows;
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: return preset.ShadowCastDistance;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: return preset.UseSoftShadows;
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: return preset.ShadowQuality;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: return preset.Vsync;
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: return preset.FrameRateLimit;
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: return preset.EyeTextureResolutionScale;
                default:
                {
                    // Preset and any unknown type end up here and give null.
                    Debug.LogError("Option Type missing from value retrieval within GetValue(): " + optionType.ToString());
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Used to set a toggle based preset parameter based on the preset parameter option type.
        /// </summary>
        /// <param name="preset">The preset to set the value on</param>
        /// <param name="optionType">The option type to set a parameter for</param>
        /// <param name="value">The new value</param>
        public void SetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType, bool value)
        {
            switch (optionType)
            {
                // Only the bool option types are handled here. Sending another type through this
                // overload only logs a warning and changes nothing.
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: preset.CastShadows = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: preset.UseSoftShadows = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: preset.Vsync = value; break;
                default:
                {
                    Debug.LogWarning("Unknown type attempting to be set without matching case: " + optionType.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Used to set a selection based preset parameter based on the preset parameter option type.
        /// </summary>
        /// <param name="preset">The preset to set the value on</param>
        /// <param name="optionType">The option type to set a parameter for</param>
        /// <param name="value">The new value</param>
        public void SetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType, int value)
        {
            switch (optionType)
            {
                // Only the int option types are handled here. The preset index is never set this
                // way, because the manager handles it before calling.
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: preset.AntiAliasing = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: preset.ShadowQuality = value; break;
                default:
                {
                    Debug.LogWarning("Unknown type attempting to be set without matching case: " + optionType.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Used to set a slider based preset parameter based on the preset parameter option type.
        /// </summary>
        /// <param name="preset">The preset to set the value on</param>
        /// <param name="optionType">The option type to set a parameter for</param>
        /// <param name="value">The new value</param>
        public void SetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType, float value)
        {
            switch (optionType)
            {
                // Only the float option types are handled here.
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: preset.SmallMeshScreenPercentage = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: preset.ShadowCastDistance = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: preset.FrameRateLimit = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: preset.EyeTextureResolutionScale = value; break;
                default:
                {
                    Debug.LogWarning("Unknown type attempting to be set without matching case: " + optionType.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Used to retrieve the set of preset pararameter differences when compared from one preset to another, it provides the
        /// display names and current values before comparison and the new values after so that the changes from the current can
        /// highlight what the application of a new preset will look like
        /// </summary>
        /// <param name="presetToCompareFrom"></param>
        /// <param name="presetToCompareTo"></param>
        /// <returns>The list of changes entries that are to be applied</returns>
        public List<PendingChangeEntry> GetPresetDifferences(ref GraphicsSettingsPreset presetToCompareFrom, ref GraphicsSettingsPreset presetToCompareTo)
        {
            List<PendingChangeEntry> triggeredPendingChanges = new List<PendingChangeEntry>();
            GraphicsSettingsInterfaceOptionTypeEnum optionType = GraphicsSettingsInterfaceOptionTypeEnum.Unknown;

            // A preset change is detected by comparing names, not indexes, so two presets that
            // share a name will show no preset row.
            if (presetToCompareFrom.Name != presetToCompareTo.Name)
            {
                // optionType is reassigned before each entry is built, so the value carried over
                // from the previous block is never used.
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.Preset;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.AntiAliasing != presetToCompareTo.AntiAliasing)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.SmallMeshScreenPercentage != presetToCompareTo.SmallMeshScreenPercentage)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.CastShadows != presetToCompareTo.CastShadows)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.UseShadows;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.ShadowCastDistance != presetToCompareTo.ShadowCastDistance)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.UseSoftShadows != presetToCompareTo.UseSoftShadows)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.ShadowQuality != presetToCompareTo.ShadowQuality)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.Vsync != presetToCompareTo.Vsync)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.UseVsync;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.FrameRateLimit != presetToCompareTo.FrameRateLimit)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            if (presetToCompareFrom.EyeTextureResolutionScale != presetToCompareTo.EyeTextureResolutionScale)
            {
                optionType = GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale;
                PendingChangeEntry pendingChangeEntry = new PendingChangeEntry(OptionTypeNameFromOptionType(optionType), GetValueText(ref presetToCompareFrom, optionType), GetValueText(ref presetToCompareTo, optionType));
                // The entries follow the order of the checks below, which sets the order the rows
                // are shown in.
                triggeredPendingChanges.Add(pendingChangeEntry);
            }

            return triggeredPendingChanges;
        }

        /// <summary>
        /// Used to determine the preset parameter option type display name from the option type itself.
        /// </summary>
        /// <param name="optionType">The option type to determine the display name for</param>
        /// <returns>The display name for the option type</returns>
        public string OptionTypeNameFromOptionType(GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            switch (optionType)
            {
                // Each entry uses the registered override text if there is one and falls back to
                // the fixed English label otherwise.
                case GraphicsSettingsInterfaceOptionTypeEnum.Preset: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Preset" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Anti-Aliasing" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Screen Percentage" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Shadows" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Shadows Distance" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Soft Shadows" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Shadows Quality" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Vsync" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Max Frame Rate" : _displayedSettingsOptionTypeNameOverrides[optionType];
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) == false ? "Eye Resolution Scale" : _displayedSettingsOptionTypeNameOverrides[optionType];
            }

            // Return an unknown entry as this has not been handled
            return "Unknown Type: " + optionType.ToString();
        }

        /// <summary>
        /// Used to retrieve the text value display of a preset parameter based on the preset and options type.
        /// </summary>
        /// <param name="preset">THe preset to use</param>
        /// <param name="optionType">The option type to check against</param>
        /// <returns>The converted result to text</returns>
        public string GetValueText(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            string valueText = string.Empty;
            switch (optionType)
            {
                // With display values registered, the preset's Index picks the entry, so the array
                // needs four entries to cover custom index 3.
                case GraphicsSettingsInterfaceOptionTypeEnum.Preset: return _displayedSettingsValues.ContainsKey(optionType) == false ? preset.Name : _displayedSettingsValues[optionType][preset.Index];
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: return _displayedSettingsValues.ContainsKey(optionType) == false ? ConvertValueToString(preset.AntiAliasing) : _displayedSettingsValues[optionType][preset.AntiAliasing];
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: return GetSmallMeshScreenPercentageText(ref preset);
                // Bools map to index 0 for false and 1 for true, so the array needs two entries in
                // that order.
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: return _displayedSettingsValues.ContainsKey(optionType) == false ? ConvertValueToString(preset.CastShadows) : _displayedSettingsValues[optionType][ConvertBoolToInt(preset.CastShadows)];
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: return GetShadowDistanceText(ref preset);
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: return _displayedSettingsValues.ContainsKey(optionType) == false ? ConvertValueToString(preset.UseSoftShadows) : _displayedSettingsValues[optionType][ConvertBoolToInt(preset.UseSoftShadows)];
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: return _displayedSettingsValues.ContainsKey(optionType) == false ? ConvertValueToString(preset.ShadowQuality) : _displayedSettingsValues[optionType][preset.ShadowQuality];
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: return _displayedSettingsValues.ContainsKey(optionType) == false ? ConvertValueToString(preset.Vsync) : _displayedSettingsValues[optionType][ConvertBoolToInt(preset.Vsync)];
                // The frame rate is shown as a plain number and never uses registered display
                // values.
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: return ConvertValueToString(preset.FrameRateLimit);
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: return GetEyeTextureResolutionScaleText(ref preset);
                default:
                {
                    Debug.LogError("Option Type missing from value retrieval within GetValueText(): " + optionType.ToString());
                    break;
                }
            }

            // An unhandled type returns an empty string after logging the error.
            return valueText;
        }

        /// <summary>
        /// Used to correctly display small mesh screen percentage values for pending change differences.
        /// </summary>
        /// <param name="preset">The preset to convert</param>
        /// <returns></returns>
        private string GetSmallMeshScreenPercentageText(ref GraphicsSettingsPreset preset)
        {
            // One decimal place, for example 2.46 shows as "2.5%". The value shown is the raw
            // percentage, not the fraction given by the manager property.
            return string.Format("{0:0.0}", preset.SmallMeshScreenPercentage) + "%";
        }

        /// <summary>
        /// Used to correctly display shadow distance values for pending change differences.
        /// </summary>
        /// <param name="preset">The preset to convert</param>
        /// <returns></returns>
        private string GetShadowDistanceText(ref GraphicsSettingsPreset preset)
        {
            // Uses the current culture's default formatting, for example 50 shows as "50m".
            return string.Format("{0}m", preset.ShadowCastDistance);
        }

        /// <summary>
        /// Used to correctly display eye texture resolution scale values for pending change differences.
        /// </summary>
        /// <param name="preset">The preset to convert</param>
        /// <returns></returns>
        private string GetEyeTextureResolutionScaleText(ref GraphicsSettingsPreset preset)
        {
            // For example 1.2 shows as "1.2x".
            return string.Format("{0}x", preset.EyeTextureResolutionScale);
        }

        private string ConvertValueToString(int value)
        {
            return value.ToString();
        }

        private string ConvertValueToString(float value)
        {
            return value.ToString();
        }

        private string ConvertValueToString(bool value)
        {
            return value.ToString();
        }

        private int ConvertBoolToInt(bool value)
        {
            // Gives 0 for false and 1 for true, matching the order used to index the display value
            // arrays.
            return value == false ? 0 : 1;
        }
        #endregion // Core Operations
    }
}
