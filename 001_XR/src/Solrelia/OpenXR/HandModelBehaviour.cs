/*
 * Drives a hand model's Animator through three bool parameters, Open, Point and Grab, setting one
 * to true and the others to false. SetAnimationState picks a pose from an integer code, but only
 * when the preference for layout hands is on and the device platform is not Oculus.
 * TriggerStateChanged and GripStateChanged record button states and recompute the pose: either
 * button down gives Grab, otherwise Open. OnEnable reapplies the pose computed from the stored
 * button states.
 */
using UnityEngine;

namespace Solrelia.OpenXR
{
    public class HandModelBehaviour : MonoBehaviour
    {
        [SerializeField] private Animator _handAnimator;

        private HandPoseState _currentHandPoseState = HandPoseState.Unknown;

        private bool _gripDown = false;
        private bool _triggerDown = false;

        public void SetAnimationState(int state)
        {
	        // Either early return leaves the Animator's parameters untouched.
	        if (XR.External.PreferenceManager.Instance.IsLayoutHandEnabled == false) return;
	        if (XR.General.BaseDeviceManager.Instance.CurrentDevicePlatform == XRServer.DevicePlatform.Oculus) return;

            switch (state)
            {
	            // Code 0 gives Point, 1 gives Open and 2 gives Grab. Any other value changes
	            // nothing. Each case clears the other two bools before setting its own.
	            case 0:
		            _handAnimator.SetBool("Grab", false);
		            _handAnimator.SetBool("Open", false);
		            _handAnimator.SetBool("Point", true);
		            break;
	            case 1:
		            _handAnimator.SetBool("Grab", false);
		            _handAnimator.SetBool("Point", false);
		            _handAnimator.SetBool("Open", true);
		            break;
	            case 2:
		            _handAnimator.SetBool("Point", false);
		            _handAnimator.SetBool("Open", false);
		            _handAnimator.SetBool("Grab", true);
		            break;
                default:
		            break;
            }
        }

        public void TriggerStateChanged(bool state)
        {
            _triggerDown = state;
            SetHandPoseState(DetermineHandPoseState());
        }

        public void GripStateChanged(bool state)
        {
            _gripDown = state;
            SetHandPoseState(DetermineHandPoseState());
        }

        private void SetHandPoseState(HandPoseState handPoseState)
        {
            // Animator parameters are written only while its object is active in the hierarchy.
            // The pose is still recorded, and OnEnable reapplies it from the button flags.
            if (this._handAnimator.gameObject.activeInHierarchy)
            {
                _handAnimator.SetBool("Open", handPoseState == HandPoseState.Open);
                _handAnimator.SetBool("Point", handPoseState == HandPoseState.Point);
                _handAnimator.SetBool("Grab", handPoseState == HandPoseState.Grab);
            }

            _currentHandPoseState = handPoseState;
        }

        private HandPoseState DetermineHandPoseState()
        {
            // Returns only Open or Grab. For example, trigger down with grip up gives Grab, and
            // both buttons up gives Open.
            HandPoseState handPoseState = HandPoseState.Open;
            if (_gripDown || _triggerDown)
            {
                handPoseState = HandPoseState.Grab;
            }

            return handPoseState;
        }

        private void OnEnable()
        {
            SetHandPoseState(DetermineHandPoseState());
        }

        private enum HandPoseState
        {
            /// <summary>
            /// Unknown is the starting value of the current pose before any input arrives.
            /// </summary>
            Unknown = 0,
            Open = 1,
            Point = 2,
            Grab = 3
        }
    }
}
