/*
 * Sends a haptic pulse to one controller, scaled by the strength modifier of the controller type
 * currently recorded on the owning SolreliaControllerHandler. Initialise must run before
 * SendHaptics, which dereferences both the handler and the tracking handler read from it once
 * here. A device exposing XRControllerWithRumble gets the impulse directly. Any other device gets
 * the pulse through OpenXRInput, using the haptic action and the tracked input device.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using UnityEngine.XR.OpenXR.Input;
using UnityEngine.XR.Interaction.Toolkit.Inputs;

namespace Solrelia.OpenXR
{
    public class ControllerHapticsHandler : MonoBehaviour
    {
        [SerializeField] private InputActionProperty _hapticAction;

        private SolreliaControllerHandler _controllerHandler;
        private ControllerTrackingHandler _controllerTrackingHandler;

        public void Initialise(SolreliaControllerHandler controllerHandler)
        {
            _controllerHandler = controllerHandler;
            _controllerTrackingHandler = _controllerHandler.ControllerTrackingHandler;
        }

        public void SendHaptics(float amplitude = 1f, float duration = 0.5f, float frequency = 0f)
        {
            var controllerTypeDefinition = _controllerHandler.ControllerTypeDefinition;
            if (controllerTypeDefinition != null)
            {
                // For example, amplitude 1 with a modifier of 0.5 sends 0.5. Without a definition
                // the amplitude passes through unscaled.
                amplitude *= controllerTypeDefinition.HapticsStrengthModifier;
            }
            
            var inputDevice = _controllerTrackingHandler.InputDevice;
            if (inputDevice == null)
            {
                return;
            }
            
            var hapticAction = _hapticAction.action;
            if (hapticAction == null)
            {
                return;
            }

            if (hapticAction?.activeControl?.device is XRControllerWithRumble xrControllerWithRumble)
            {
                // This call takes no frequency, so the frequency argument is dropped on this path.
                xrControllerWithRumble.SendImpulse(amplitude, duration);
                return;
            }
            OpenXRInput.SendHapticImpulse(hapticAction, amplitude, frequency, duration, inputDevice);
        }
        
        private void OnEnable()
        {
            // EnableDirectAction only enables an action defined directly on the property, not one
            // taken from a referenced asset.
            _hapticAction.EnableDirectAction();
        }
        
        private void OnDisable()
        {
            _hapticAction.DisableDirectAction();
        }
    }
}
