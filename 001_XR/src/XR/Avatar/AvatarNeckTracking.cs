/*
 * Each frame, drives an avatar's neck bone to copy the rotation of a followed parent transform
 * plus a fixed Euler offset. It also moves the eye bone onto that parent's position, dragging this
 * object's transform along with it. The eyewear models are only held and handed out through
 * getters.
 */
using UnityEngine;

namespace XR.Avatar
    {
    public class AvatarNeckTracking : MonoBehaviour
        {
        [SerializeField] Transform _neckBone;
        [SerializeField] Transform _avatarParentTransform;
        /// <summary>
        /// Offsets in degrees, added to the neck's local Euler angles after it copies the parent's
        /// world rotation.
        /// </summary>
        [SerializeField] int _xOffset = 0;
        [SerializeField] int _yOffset = 0;
        [SerializeField] int _zOffset = 0;
        [SerializeField] Transform _eyeBone;

        [Header("EyeWear Objects")]
        [SerializeField] GameObject _viveModel;
        [SerializeField] GameObject _oculusModel;
        [SerializeField] GameObject _hololensModel;
        [SerializeField] GameObject _indexModel;
        [SerializeField] GameObject _glassesModel;

        Vector3 _direction = Vector3.zero;

        public Transform AvatarParent
            {
            set
                {
                _avatarParentTransform = value;
                }
            }

        public GameObject ViveModel
            {
            get
                {
                return _viveModel;
                }
            }

        public GameObject OculusModel
            {
            get
                {
                return _oculusModel;
                }
            }
        public GameObject HololensModel
            {
            get
                {
                return _hololensModel;
                }
            }
        public GameObject IndexModel
            {
            get
                {
                return _indexModel;
                }
            }
        public GameObject GlassesModel     
            {
            get
                {
                return _glassesModel;
                }
            }

        void Update()
            {
            if (_avatarParentTransform != null && _neckBone != null)
                {
                _direction = _avatarParentTransform.position - _neckBone.position;

                _neckBone.rotation = _avatarParentTransform.rotation;
                // The offset is added in local space, so it is relative to the neck bone's own
                // parent rather than to the world.
                _neckBone.localEulerAngles = _neckBone.localEulerAngles + new Vector3(_xOffset, _yOffset, _zOffset);
                }

            // This only runs while the eye bone is away from the parent's position, using Unity's
            // approximate Vector3 comparison, so the reparenting stops once they line up.
            if (_eyeBone != null && _avatarParentTransform != null && _eyeBone.position != _avatarParentTransform.position)
                {
                Transform parenttoboneholder = transform.parent;
                Transform orginalparenteyebone = _eyeBone.parent;

                // This transform is briefly parented under the eye bone so that moving the eye
                // bone carries it along with their relative offset intact.
                _eyeBone.SetParent(transform.parent, true);
                transform.SetParent(_eyeBone, true);

                _eyeBone.position = _avatarParentTransform.position;
                transform.SetParent(parenttoboneholder, true);
                // Both transforms go back to their original parents, keeping the new world
                // positions.
                _eyeBone.SetParent(orginalparenteyebone);
                // Reparenting with world positions kept can alter local scale, so both scales are
                // reset to one.
                transform.localScale = Vector3.one;
                _eyeBone.localScale = Vector3.one;
                }
            }
        }
    }
