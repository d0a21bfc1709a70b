/*
 * Shows or hides one hand's controller model, and builds a new model when the detected device type
 * changes. Initialise must run first with the owning SolreliaControllerHandler, because each
 * update reads its handedness and current type definition. UpdateControllerVisualState takes the
 * device from the serialized action's single bound control and resolves a type definition from the
 * device name. It then either reactivates the existing model or builds a new one. Building a model
 * records the new definition and the model's transform rig on the handler, and the next update
 * compares against that definition.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrelia.OpenXR
{
    public class ControllerDisplayHandler : MonoBehaviour
    {
        [Header("Input Action For Device Info")]
        [SerializeField] private InputActionReference _controllerInputAction;

        private SolreliaControllerHandler _controllerHandler;
        private GameObject _controllerModel;

        public void Initialise(SolreliaControllerHandler controllerHandler)
        {
            _controllerHandler = controllerHandler;
        }

        public void UpdateControllerVisualState(bool isTracking)
        {
            if (!isTracking)
            {
                if (_controllerModel != null)
                {
                    _controllerModel.SetActive(false);
                }
                return;
            }
            
            var inputDevice = GetInputDevice();
            if (inputDevice == null)
            {
                if (_controllerModel != null)
                {
                    _controllerModel.SetActive(false);
                }
                return;
            }
            
            var inputDeviceName = inputDevice.name;
            
            if (!string.IsNullOrEmpty(inputDeviceName))
            {
                Debug.Log($"Detected {_controllerHandler.Handedness} controller as of type {inputDeviceName}");
                
                var controllerTypeDefinition = VRControllerDisplayManager.Instance.GetControllerTypeDefinitionFromName(inputDeviceName);
                // A null definition logs an error and returns, leaving the current model in
                // whatever active state it already had.
                if (controllerTypeDefinition == null)
                {
                    Debug.LogError("No Fallback Controller Type Defined");
                    return;
                }

                var createNewControllerDisplay = true;
                // This compares by reference against the definition stored by
                // CreateControllerModel on the previous build. isTracking is always true here,
                // because the false case returned above.
                if (controllerTypeDefinition == _controllerHandler.ControllerTypeDefinition && _controllerModel != null)
                {
                    _controllerModel.SetActive(isTracking);
                    createNewControllerDisplay = false;
                }
                if (createNewControllerDisplay)
                {
                    CreateControllerModel(controllerTypeDefinition);
                }
            }
            else
            {
                Debug.LogError("Unable to detect device type, as device name was null");
            }
        }

        private InputDevice GetInputDevice()
        {
            // Only an action with exactly one resolved control yields a device. Zero or several
            // controls return null, which makes UpdateControllerVisualState hide the model.
            if (_controllerInputAction != null && _controllerInputAction.action != null && _controllerInputAction.action.controls.Count==1)
            {
                return _controllerInputAction.action.controls[0].device;
            }
            return null;
        }

        private void CreateControllerModel(ControllerTypeDefinition controllerTypeDefinition)
        {
            _controllerModel = VRControllerDisplayManager.Instance.CreateControllerModel(_controllerHandler.Handedness, controllerTypeDefinition);
            // The definition is recorded right after building, so the equality check in the next
            // update reuses this model.
            _controllerHandler.SetControllerTypeDefinition(controllerTypeDefinition);
            // A model without a ControllerRigHandler still displays, but the handler's transform
            // rig is left unchanged.
            var controllerRigHandler = _controllerModel.GetComponent<ControllerRigHandler>();
            if (controllerRigHandler != null)
            {
                _controllerHandler.SetControllerTransformRig(controllerRigHandler.ControllerTransformRig);
            }
        }
    }
}
