/*
 * Switches a controller slot between showing a controller model, a hand model or neither, and
 * connects that slot's trigger and grip input to the hand model's animation. The chosen display
 * mode and a visibility flag are stored separately, so hiding and then showing again restores the
 * last mode. Initialise and Deinitialise add and remove the subscriptions on the primary or
 * secondary gesture handler according to the controller's priority, so they must be called with
 * the same priority.
 */
using UnityEngine;

namespace Solrelia.OpenXR
{
    public class HandDisplayHandler : MonoBehaviour
    {
        [Header("Controller References")]
        [SerializeField]
        private GameObject _controllerModelHolder;
        [SerializeField]
        private GameObject _handModelHolder;
        [SerializeField]
        private HandModelBehaviour _handModelBehaviour;

        public Transform ControllerHolderTransform => _controllerModelHolder.transform;

        /// <summary>
        /// Remembered display mode, reapplied whenever visibility is turned back on.
        /// </summary>
        private HandVisualsDisplay _handVisuals = HandVisualsDisplay.Controller;
        private bool _controllerEnabled = true;
        private bool _handVisible = true;

        /// <summary>
        /// Only stored and exposed here; nothing in this class reads it to change what is shown.
        /// </summary>
        public bool ControllerEnabled => _controllerEnabled;

        /// <summary>
        /// Called externally by a bool unity event.
        /// </summary>
        /// <param name="visibilityState">Whether the hand is visible or not.</param>
        public void SetHandVisibilityState(bool visibilityState)
        {
            _handVisible = visibilityState;

            // Showing reapplies the stored mode; hiding deactivates both holders directly without
            // null checks, so both references must be assigned.
            if (visibilityState)
            {
                SetHandVisualsMode(_handVisuals);
            }
            else
            {
                _controllerModelHolder.SetActive(false);
                _handModelHolder.SetActive(false);
            }
        }

        public void SetHandVisualsMode(HandVisualsDisplay handVisuals)
        {
            if (_controllerModelHolder != null)
            {
                // At most one holder is active, and neither is while hidden. For example, Hand
                // mode while visible deactivates the controller holder and activates the hand
                // holder.
                _controllerModelHolder.SetActive(handVisuals == HandVisualsDisplay.Controller && _handVisible);
            }

            if (_handModelHolder != null)
            {
                _handModelHolder.SetActive(handVisuals == HandVisualsDisplay.Hand && _handVisible);
            }

            // The mode is stored even while hidden, so a later SetHandVisibilityState(true) shows
            // the right model.
            _handVisuals = handVisuals;
        }

        public void SetControllerVisibilityState(bool isVisible)
        {
            _handVisible = isVisible;
            if (_controllerModelHolder != null)
            {
                var controllerRigHandler
                    = _controllerModelHolder.GetComponentInChildren<ControllerRigHandler>(true);
                if (controllerRigHandler != null)
                {
                    controllerRigHandler.SetControllerVisibility(isVisible);
                }
                else
                {
                    // Without a rig handler, hiding deactivates the holder, while showing leaves
                    // it to SetHandVisualsMode below.
                    if (!isVisible)
                    {
                        _controllerModelHolder.SetActive(false);
                    }
                }
            }

            if (isVisible)
            {
                SetHandVisualsMode(_handVisuals);
            }
            else
            {
                // Unlike the controller holder, the hand holder is not null-checked on this path.
                _handModelHolder.SetActive(false);
            }
        }

        public void SetControllerEnabledState(bool enabled)
        {
            _controllerEnabled = enabled;
        }

        public void Initialise(SolreliaControllerHandler controllerHandler, GestureManager gestureManager)
        {
            if (gestureManager == null)
            {
                return;
            }

            // A null manager or a priority other than Primary or Secondary subscribes nothing.
            switch (controllerHandler.ControllerPriority)
            {
                case ControllerPriority.Primary:
                    gestureManager.PrimaryControllerGestureHandler.TriggerStateChanged +=
                        _handModelBehaviour.TriggerStateChanged;
                    gestureManager.PrimaryControllerGestureHandler.GripStateChanged +=
                        _handModelBehaviour.GripStateChanged;
                    break;
                case ControllerPriority.Secondary:
                    gestureManager.SecondaryControllerGestureHandler.TriggerStateChanged +=
                        _handModelBehaviour.TriggerStateChanged;
                    gestureManager.SecondaryControllerGestureHandler.GripStateChanged +=
                        _handModelBehaviour.GripStateChanged;
                    break;
            }
        }

        public void Deinitialise(SolreliaControllerHandler controllerHandler, GestureManager gestureManager)
        {
            if (gestureManager == null)
            {
                return;
            }

            // Removes the handlers from the same priority's gesture handler that Initialise used;
            // a different priority leaves the original subscriptions in place.
            switch (controllerHandler.ControllerPriority)
            {
                case ControllerPriority.Primary:
                    gestureManager.PrimaryControllerGestureHandler.TriggerStateChanged -=
                        _handModelBehaviour.TriggerStateChanged;
                    gestureManager.PrimaryControllerGestureHandler.GripStateChanged -=
                        _handModelBehaviour.GripStateChanged;
                    break;
                case ControllerPriority.Secondary:
                    gestureManager.SecondaryControllerGestureHandler.TriggerStateChanged -=
                        _handModelBehaviour.TriggerStateChanged;
                    gestureManager.SecondaryControllerGestureHandler.GripStateChanged -=
                        _handModelBehaviour.GripStateChanged;
                    break;
            }
        }
    }
}
