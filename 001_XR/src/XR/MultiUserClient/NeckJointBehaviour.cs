/*
 * Keeps a neck joint upright while it follows its parent's heading. Each LateUpdate it eases
 * toward an orientation whose up axis is world up and whose yaw is the parent's, minus 90 degrees
 * by default.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
    /// <summary>
    ///  Responsible for rotation neck to stay upright
    /// </summary>
    public class NeckJointBehaviour : MonoBehaviour
    {
        #region Serialised Fields

        [SerializeField] 
        private bool _rotateY = true;

        #endregion
        
        #region Private Fields
        
        private Quaternion _targetRotaion;
        private Vector3 _angles;
        
        // Rotation speed
        private readonly float _speed = 5f;

        #endregion

        #region MonoBehaviour Callbacks
        
        private void LateUpdate() {
            _targetRotaion = Quaternion.FromToRotation(transform.up, Vector3.up) * transform.rotation;
            _angles = _targetRotaion.eulerAngles;
            // Yaw comes from the parent rather than the tilted joint; with _rotateY set, a parent
            // yaw of 30 gives -60.
            _angles.y = transform.parent.eulerAngles.y - (_rotateY ? 90 : 0);
            _targetRotaion.eulerAngles = _angles;
            transform.rotation = Quaternion.Slerp(transform.rotation, _targetRotaion, Time.deltaTime * _speed);
        }
        
        #endregion
    }
}
