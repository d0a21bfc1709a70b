using UnityEngine;

namespace XR.MultiUserClient
{
    /// <summary>
    /// What a PointerNetworkBehaviour hands the received pointer pose to: the laser pointer shown
    /// for its user.
    /// </summary>
    public interface IPointerBehaviour
    {
        void SetTransform(Vector3 position, Vector3 rotation, float length);
    }
}
