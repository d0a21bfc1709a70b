using UnityEngine;

namespace XR.General
{
    // Make the object face the camera
    public abstract class BaseFaceCamera : MonoBehaviour
    {
        protected Transform _camera;
        protected Vector3 _lookDirection;

        /// <summary>
        /// Meant to be overwritten for classes that need their look rotation to be weird.
        /// </summary>
        protected virtual void ModifyLookDirection() 
        {
            
        }

        #region Unity Events

        protected virtual void Start()
        {
            // Camera.main is read once; a later main-camera change is not followed.
            _camera = Camera.main.transform;
        }

        private void Update()
        {
            // Points from the camera to the object, so the object's forward faces away from the
            // viewer, as world-space UI expects.
            _lookDirection = gameObject.transform.position - _camera.position;

            // ignore when cam is close to the object, probably causing weird rotation.
            if (_lookDirection.sqrMagnitude > .1f)
            {
                _lookDirection.Normalize();
                // Receives the normalized direction and may change it before the rotation is
                // built.
                ModifyLookDirection();

                gameObject.transform.rotation = Quaternion.LookRotation(_lookDirection);
            }
        }

        #endregion
    }
}
