// Stand-in for Netcode for GameObjects' NetworkTransform: the component that keeps an object's transform
// the same for everyone. In one process every view shares the same Transform, so moving it is all there is.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace;
        public bool Interpolate = true;

        /// <summary>Moves the object at once, without interpolation.</summary>
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (InLocalSpace)
            {
                transform.localPosition = newPosition;
                transform.localRotation = newRotation;
            }
            else
            {
                transform.position = newPosition;
                transform.rotation = newRotation;
            }
            transform.localScale = newScale;
        }
    }
}
