/*
 * Holds one set of graphics values as an asset, with inspector attributes keeping each field
 * within its range or step. Name and Index are marked XmlIgnore, so an XML serialisation of a
 * preset keeps only the setting values. Some fields are meant to be shown only when others are
 * set, such as soft shadows only when shadows are on.
 */
using Solrelia.Editor.PropertyAttributes;
using UnityEngine;
using System;
using System.Xml.Serialization;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Represents a collection of graphics settings 
    /// </summary>
    [CreateAssetMenu(fileName="GraphicsSettingsPreset", menuName = "Solrelia/Graphics Settings/Preset")]
    public class GraphicsSettingsPreset : ScriptableObject
    {
        /// <summary>
        /// The values AntiAliasing takes.
        /// </summary>
        public enum AntiAliasingTypes
        {
            /// <summary>
            /// The enum values match the 0 to 3 range of the AntiAliasing int, so casting that int
            /// yields the type; the sample count doubles with each step above Off.
            /// </summary>
            Off = 0,
            Samples2x = 1,
            Samples4x = 2,
            Samples8x = 3
        }

        #region Public Variables

        [XmlIgnore]
        public string Name = string.Empty;
        
        [XmlIgnore]
        public int Index = -1;

        [Header("Anti-Aliasing")] 
        [Range(0, 3)]
        [Tooltip("Anti-Aliasing: 0 = Off, 1 = 2x, 2 = 4x, 3 = 8x")]
        public int AntiAliasing;
        
        [Header("Small Mesh Screen Percentage")]
        [Tooltip("Small Mesh Screen Percentage, value should be multiplied by 0.5%, providing a value between 0% and 5%")]
        [MultipleOfWithinRange(SmallMeshScreenPercentageIncrement, 0, 5)]
        public float SmallMeshScreenPercentage;
        /// <summary>
        /// Declared const because an attribute argument must be a compile-time constant.
        /// </summary>
        private const float SmallMeshScreenPercentageIncrement = 0.5f;

        [Header("Shadows")]
        public bool CastShadows;
        [MultipleOfWithinRange(ShadowCastDistanceIncrement, 0, 150)]
        public float ShadowCastDistance;
        /// <summary>
        /// The same compile-time constant pattern, here for a step of 10 over 0 to 150.
        /// </summary>
        private const float ShadowCastDistanceIncrement = 10;
        
        [Tooltip("Soft Shadows toggles should only be available if Shadows are active")]
        public bool UseSoftShadows = true;
        [Range(0, 2)]
        [Tooltip("Shadow Quality, should only be available when Soft Shadows is active\n" +
                 "0 = Low, 1 = Medium, 2 = High")]
        public int ShadowQuality;

        #region Device Specific Settings

        [Header("Device Specific Settings")]
        [Header("Desktop Settings")]
        public bool Vsync = true;
        public float FrameRateLimit = 60f;

        [Header("VR Settings")]
        public float EyeTextureResolutionScale = 1.0f;
        #endregion
#endregion
    }
}
