using System;
using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// Utility MonoBehaviour that tracks all movement on the attached game object. Subscribers are notified in
    /// LateUpdate with the new position and rotation whenever either changes.
    /// </summary>
    public class TransformActivityTracker : MonoBehaviour
    {
        public Action<Vector3, Quaternion> OnTransformActivityDetected;

        private Vector3 _position = Vector3.zero;
        private Quaternion _rotation = Quaternion.identity;

        private void Start()
        {
            // The baseline is taken in Start so the initial placement is not reported as movement.
            _position = transform.position;
            _rotation = transform.rotation;
        }

        private void LateUpdate()
        {
            // Unity's == on Vector3 and Quaternion is approximate, so tiny changes neither fire
            // nor move the baseline. A slow drift is reported only once it exceeds the tolerance.
            if (transform.position != _position || transform.rotation != _rotation)
            {
                _position = transform.position;
                _rotation = transform.rotation;

                // The baseline is updated before invoking, so a handler that moves the transform
                // is reported on the next frame.
                OnTransformActivityDetected?.Invoke(_position, _rotation);
            }
        }
    }
}
