using UnityEngine;
using UnityEngine.Events;
using XR.General;
using UnityEngine.XR.Management;

namespace Solrelia.OpenXR
{
    //*******************************************************************************************//
    // Summary: Use this class to calculate what controller model should be displayed, and apply correct Haptic
    // sensitivity to the current device platform
    //*******************************************************************************************//
    public class VRControllerDisplayManager : MonoBehaviour {
        #region Editor Exposed Variables
        [Header("Controller Manager")]
        [SerializeField]
        private SolreliaControllerManager _controllerManager;
        [Header("Supported Controller Type Definitions")]
        [SerializeField]
        private ControllerTypeDefinition[] _controllerTypeDefinitions = new ControllerTypeDefinition[0];
        [SerializeField]
        private ControllerTypeDefinition _fallbackControllerTypeDefinition;
        #endregion

        #region Public Accessors

        /// <summary>
        /// Set in Awake, so a second instance in the scene replaces the first and the last one to
        /// wake wins.
        /// </summary>
        public static VRControllerDisplayManager Instance
        {
            get; private set;
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Creates a controller model based on the inputted parameters
        /// </summary>
        /// <param name="handedness">The <see cref="ControllerHandedness"/> type</param>
        /// <param name="controllerTypeDefinition">The Specific <see cref="ControllerTypeDefinition"/> that should be used to apply model changes</param>
        public GameObject CreateControllerModel(ControllerHandedness handedness, ControllerTypeDefinition controllerTypeDefinition)
        {
            // A null definition usually means name matching failed and no fallback was assigned,
            // which is why the message refers to the fallback.
            if (controllerTypeDefinition == null)
            {
                Debug.LogError("No Fallback Controller Type Defined");
                return null;
            }
            
            Transform transformParent = _controllerManager.ControllerTransformHolder(handedness);
            GameObject controllerModelToUse = controllerTypeDefinition.GetControllerModelByHandedness(handedness);
            XRServer.DevicePlatform runningDevicePlatform = controllerTypeDefinition.DevicePlatform;
            
            // Check if we have retrieved a controller model
            if (controllerModelToUse == null)
            {
                Debug.LogError($"Error retrieving controller model for {runningDevicePlatform}");
                return null;
            }

            // Attempt to get the relevant controller
            GameObject createdController = Instantiate(controllerModelToUse, transformParent, false);
            // The platform is only set after a model has been instantiated; an early return leaves
            // it unchanged.
            BaseDeviceManager.Instance.SetDevicePlatform(runningDevicePlatform);

            return createdController;
        }
        
        /// <summary>
        /// Returns the relevant (if any) <see cref="ControllerTypeDefinition"/> from our configured supported list
        /// </summary>
        /// <param name="controllerName">The name of the controller used to detect which type matches</param>
        public ControllerTypeDefinition GetControllerTypeDefinitionFromName(string controllerName)
        {
            // The first definition in array order whose names match wins, so more specific names
            // must be listed before broader ones.
            foreach (ControllerTypeDefinition controllerTypeDefinition in _controllerTypeDefinitions)
            {
                if (controllerTypeDefinition.DetermineControllerTypeNameMatch(controllerName))
                {
                    return controllerTypeDefinition;
                }
            }
                
            Debug.LogError("Unable to determine controller type for controller named : " + controllerName);
            // The error is logged even when a fallback is returned, and the result is null if no
            // fallback is assigned.
            return _fallbackControllerTypeDefinition;
        }
 
        #endregion

        #region Private Variables

        #endregion

        #region Private Functions
        /// <summary>
        /// Matches on platform only; the first entry wins and the fallback is returned when none
        /// matches.
        /// </summary>
        private ControllerTypeDefinition GetControllerTypeDefinitionFromDevicePlatform(XRServer.DevicePlatform devicePlatform)
        {
            foreach (ControllerTypeDefinition controllerTypeDefinition in _controllerTypeDefinitions)
            {
                if (controllerTypeDefinition.DevicePlatform == devicePlatform)
                {
                    return controllerTypeDefinition;
                }
            }
            return _fallbackControllerTypeDefinition;
        }
        #endregion

        #region Monobehaviour Functions
        private void Awake()
        {
            Instance = this;
        }
        #endregion
    }
}
