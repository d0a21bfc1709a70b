using System;
using System.Collections;

using UnityEngine;

using XR.External;
using XR.Measurement;
using XRServer;

namespace XR.MultiUserClient
{
    // This behaviour carries out any networked actions. It is a client only MonoBehaviour that receives actions and performs them.
    // From each StartExperience RPC this class carries out the initialisation of networked controllers and the setting of the handlers.
    // Each type of action sucha as measurements and hideshow will be initialised with their respective controllers and handlers to allow for seamless
    // interaction with the networked actions locally.
    // The class instance should be destroyed/cleared at the end of an experience
    public class ClientNetworkedBehaviour : MonoBehaviour
    {
        [SerializeField] 
        private float _timeout = 5f;
        
        #region Private Fields

        private NetworkedActionManager _manager;

        #endregion

        #region Public Methods

        /// <summary>
        /// Linking the action manager to this behaviour is crucial for the set timeout people of being able to get the controllers
        /// </summary>
        /// <param name="manager"></param>
        public void LinkManager(NetworkedActionManager manager)
        {
            // This must be called before InitializeControllers or StartExperience, because both
            // rely on the manager.
            _manager = manager;
        }

        /// <summary>
        /// Each action type is linked as soon as it is available; if it is not ready yet, it is
        /// retried by its own coroutine.
        /// </summary>
        public void InitializeControllers()
        {
            // Measurments 
            SetControllerHandler(NetworkedActionType.Measurement,
                                 () => { return _manager.GetController(NetworkedActionType.Measurement) != null; },
                                 () => {
                                     ((NetworkedMeasurementsBehaviour)_manager.GetController(NetworkedActionType.Measurement)).
                                         SetActionHandler(BaseMeasurementBehaviour.Instance);
                                 });

            // Hide Show
            SetControllerHandler(NetworkedActionType.HideShow,
                                 () => { return _manager.GetController(NetworkedActionType.HideShow) != null && MultiUserManager.Instance != null; },
                                 () => {
                                     ((NetworkedHideShowBehaviour)_manager.GetController(NetworkedActionType.HideShow)).
                                        SetActionHandler(MultiUserManager.Instance.GetComponentManager);
                                 });
            
            // Animations
            SetControllerHandler(NetworkedActionType.Animation,
                                 () => { return _manager.GetController(NetworkedActionType.Animation) != null && XR.Animation.BaseAnimationManager.Instance != null; },
                                 () => {
                                     ((NetworkedAnimationBehaviour)_manager.GetController(NetworkedActionType.Animation)).
                                        SetActionHandler(XR.Animation.BaseAnimationManager.Instance.AnimationHandler);
                                 });
            
            // Manipulation
            SetControllerHandler(NetworkedActionType.Manipulation,
                                 () => { return _manager.GetController(NetworkedActionType.Manipulation) != null; },
                                 () => {
                                     ((NetworkedManipulationBehaviour)_manager.GetController(NetworkedActionType.Manipulation)).
                                        SetActionHandler(ManipulationManager.Instance);
                                 });
            
            // Swap Material
            SetControllerHandler(NetworkedActionType.SwapMaterial,
                                 () => { return _manager.GetController(NetworkedActionType.SwapMaterial) != null; },
                                 () => {
                                     ((NetworkedSwapMaterialBehaviour)_manager.GetController(NetworkedActionType.SwapMaterial)).
                                        SetActionHandler(XR.SwapMaterial.BaseSwapMaterialManager.Instance);
                                 });
            
            // Undo
            SetControllerHandler(NetworkedActionType.Undo,
                                 () => { return _manager.GetController(NetworkedActionType.Undo) != null; },
                                 () => {
                                     ((NetworkedUndoBehaviour)_manager.GetController(NetworkedActionType.Undo)).
                                        SetActionHandler(XR.UndoRedo.UndoManager.Instance);
                                 });
            
            // Product Structure
            SetControllerHandler(NetworkedActionType.ProductStructure,
                                 () => { return _manager.GetController(NetworkedActionType.ProductStructure) != null; },
                                 () => {
                                     ((NetworkedProductStructureBehaviour)_manager.GetController(NetworkedActionType.ProductStructure)).
                                        SetActionHandler(XR.ProductStructure.BaseProductStructureManager.Instance);
                                 });
        }

        /// <summary>
        /// Starts the local experience request for the user
        /// </summary>
        /// <param name="expType"></param>
        /// <param name="expId"></param>
        /// <param name="useLayoutHeightOffset"></param>
        public void StartExperience(EMainExperienceType expType, string expId, bool useLayoutHeightOffset = false)
        {
            // Rulers from the previous experience are cleared before the new experience loads.
            ClearControllers();
            // An empty ID maps to Guid.Empty. Any other string must be a valid GUID, or the Guid
            // constructor throws.
            MultiUserManager.Instance.LoadExperience(_manager, expType, string.IsNullOrEmpty(expId) ? Guid.Empty : new Guid(expId), useLayoutHeightOffset);
        }

        #endregion

        #region Private Methods
        
        private void SetControllerHandler(
            NetworkedActionType actionType,
            Func<bool> validationCheck,
            Action setHandlerAction)
        {
            // The handler is linked at once when it is ready, so no coroutine is started for it.
            if (validationCheck())
            {
                setHandlerAction();
                return;
            }

            // Wait until the manager/controller is valid
            StartCoroutine(GetControllerWhenReady(actionType, validationCheck, setHandlerAction));
        }
        
        private IEnumerator GetControllerWhenReady(
            NetworkedActionType actionType,
            Func<bool> validationCheck,
            Action setHandlerAction)
        {
            var timeout = Time.time + _timeout;

            yield return new WaitUntil(() => (validationCheck() || Time.time > timeout)); 

            // The check runs again because WaitUntil also finishes when the timeout expires.
            if (validationCheck())
            {
                setHandlerAction();
            }
            else
            {
                Debug.LogError($"Failed to validate network controller: { actionType }");
            }
        }

        /// <summary>
        /// Clear all controllers linked to the behaviour
        /// </summary>
        private void ClearControllers()
        {
            BaseMeasurementBehaviour.Instance.ForceClearAllRulers();
        }

        #endregion
        
        #region MonoBehaviour Callbacks
        
        private void Awake()
        {
            // Set networked behaviour on connection client
            BaseNetworkClientMain.Instance.SetNetworkedBehaviour(this);
        }
        
        #endregion
    }
}
