using UnityEngine;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// Holds the focus data gathered from a gaze source.
    /// </summary>
    internal class FocusedSourceDataStruct
    {
        // Object that was focused before the current one.
        public GameObject PreviousFocusedObject;

        // Object that is currently focused.
        public GameObject CurrentFocusedObject;

        // Hit position of the focus.
        public Vector3 Position;

        // Origin of the ray.
        public Vector3 Origin;

        // Direction of the ray.
        public Vector3 Direction;

        // Surface normal at the hit position.
        public Vector3 Normal;

        // Distance from the origin to the hit position.
        public float Distance;

        // If the focus is on a hologram.
        public bool IsOnHologram;
    }
}
