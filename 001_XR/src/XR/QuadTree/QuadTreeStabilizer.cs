/*
 * Holds its object's world rotation at identity every frame.
 */
using UnityEngine;

namespace XR.QuadTree
{
    public class QuadTreeStabilizer : MonoBehaviour
    {
        private void Update()
        {
            transform.rotation = Quaternion.identity;
        }
    }
}
