using System;
using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// Utility extensions for the Material, used for reading a materials properties
    /// </summary>
    internal static class MaterialExtensions
    {
        /// <summary>
        /// The shader's smoothness property: "_Glossiness", or "_Smoothness" when the shader has no "_Glossiness".
        /// </summary>
        public static string SmoothnessProperty(this Material material) =>
            material.HasProperty("_Glossiness") ? "_Glossiness" : "_Smoothness";

        /// <summary>
        /// Output is name, r, g, b, a, metallic, smoothness, e.g. "Wood,1,0.5,0,1,0,0.3". A comma
        /// in the material name would shift every later field.
        /// </summary>
        public static string ToDataString(this Material material)
        {
            // Defaults to 0 for materials that have missing data
            float metallic = material.HasProperty("_Metallic") ? material.GetFloat("_Metallic") : 0;
            
            // Same lookup order as SmoothnessProperty: _Glossiness first, then _Smoothness,
            // otherwise 0.
            float smoothness = material.HasProperty("_Glossiness") ? 
                material.GetFloat("_Glossiness") :
                (material.HasProperty("_Smoothness") ? 
                    material.GetFloat("_Smoothness") : 
                    0);
            
            // Numbers are written in the invariant format, as the comma separates the values.
            return FormattableString.Invariant(
                $"{material.name},{material.color.r},{material.color.g},{material.color.b},{material.color.a},{metallic},{smoothness}");
        }
    }
}
