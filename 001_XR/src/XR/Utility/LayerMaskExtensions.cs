using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// A utility extension library for the Unity LayerMask object.
    /// </summary>
    public static class LayerMaskExtensions
    {
        /// <summary>
        /// Determine if this layer mask contains the given layer
        /// </summary>
        public static bool ContainsLayer(this LayerMask layerMask, int layerIndex)
        {
            // True when setting the layer's bit leaves the mask unchanged: mask 0b0101 contains
            // layer 2 but not layer 1. C# masks shift counts to five bits, so index 32 behaves
            // like 0.
            return layerMask == (layerMask | (1 << layerIndex));
        }
    }
}
