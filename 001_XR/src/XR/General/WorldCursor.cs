using Solrelia.OpenXR;
using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// The rigid transform that operates like a cursor in the world: it sits at the end point of
    /// the pointer it belongs to, facing along the ray, so objects parented to it (comment
    /// indicators, for example) follow where the user points. It is shown only while that pointer
    /// is active.
    /// </summary>
    public class WorldCursor : MonoBehaviour
    {
        [Tooltip("Pointer whose end point the cursor follows; found in the parents when empty")]
        [SerializeField] private SmoothPointerHandler _pointer = null;
        [SerializeField] private GameObject _cursorVisual = null;

        private void Awake()
        {
            if (_pointer == null)
            {
                _pointer = GetComponentInParent<SmoothPointerHandler>();
            }
        }

        /// <summary>
        /// Runs after the ray handlers have written the pointer's end point for this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_pointer == null)
            {
                return;
            }

            bool pointerActive = _pointer.PointerActive && _pointer.RayOrigin != null;
            if (_cursorVisual != null && _cursorVisual.activeSelf != pointerActive)
            {
                _cursorVisual.SetActive(pointerActive);
            }

            if (!pointerActive)
            {
                return;
            }

            Vector3 endPosition = _pointer.RayEndPosition;
            Vector3 direction = endPosition - _pointer.RayOrigin.position;
            transform.position = endPosition;
            if (direction.sqrMagnitude > 0f)
            {
                transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            }
        }
    }
}
