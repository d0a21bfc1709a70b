/*
 * Applies a shared floor height and a shared world origin, given as position and rotation vectors.
 */
using UnityEngine;
using XRServer;

namespace XRServer
{
    public interface IAnchorBehaviour
    {
        void SetClientSharedFloorLevel(float height);
        void SetClientSharedWorldOrigin(Vector3 position, Vector3 rotation);
    }
}
