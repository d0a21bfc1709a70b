using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;
using XR.General;

namespace Solrelia.OpenXR
{
    //*******************************************************************************************//
    // Summary: Create a scriptable object of this type to configure supported controller types through Unitys
    // XR Settings. The user can define the device identifier we interpret, and will be used to display the
    // corresponding controller model
    //*******************************************************************************************//
    [CreateAssetMenu(fileName="ControllerDefinition", menuName = "Solrelia/Controller Definition")]
    public class ControllerTypeDefinition : ScriptableObject
    {
        #region Editor Exposed Variables
        [Header("Device Platform")]
        public XRServer.DevicePlatform DevicePlatform;
        [Header("Defined Controller Name")]
        public string[] ControllerNames;
        [Header("Controller Models")]
        public GameObject RightControllerModel;
        public GameObject LeftControllerModel;
        /// <summary>
        /// This scales haptic strength per device, from 0 (none) to 1 (unchanged).
        /// </summary>
        [Header("Haptics")]
        [Range(0,1)]
        public float HapticsStrengthModifier = 1f;
        #endregion

        #region Public Functions
        
        /// <summary>
        /// The match is a case-insensitive substring test: "Touch" matches a device named "Oculus
        /// Touch Controller". An empty entry in ControllerNames matches every name, and a null
        /// input or entry throws.
        /// </summary>
        public bool DetermineControllerTypeNameMatch(string controllerNameToCompare)
        {
            string sanitisedControllerBaseName = controllerNameToCompare.ToLower();
            foreach (var controllerName in ControllerNames)
            {
                string sanitisedDefinitionBaseName = controllerName.ToLower();
                if (sanitisedControllerBaseName.Contains(sanitisedDefinitionBaseName))
                {
                    // We have found a match
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Returns the specific controller model applicable to the controller type
        /// </summary>
        /// <returns>The Unity <see cref="GameObject"/> representing the controller model</returns>
        public GameObject GetControllerModelByHandedness(ControllerHandedness handedness)
        {
            // Any handedness other than Left or Right gives null, which the display manager
            // reports as an error.
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    return LeftControllerModel;
                case ControllerHandedness.Right:
                    return RightControllerModel;
                default:
                    return null;
            }
        }
        #endregion

        #region Private Functions

        #endregion
    }
}
