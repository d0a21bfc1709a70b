using XR.General;
using XR.UI;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// Gaze Manager class.
    /// Locates the player's camera and keeps track of the gaze rays used for pointing.
    /// </summary>
    public class GazeManager : MonoBehaviour
    {
        /// <summary>
        /// Where the focused object is stored from.
        /// Either from the laser ray or the proximity ray.
        /// </summary>
        public enum FocusedObjectSource
        {
            /// <summary>
            /// No focused object.
            /// </summary>
            None,
            /// <summary>
            /// Focus came from the far laser ray.
            /// </summary>
            LaserSourced,
            /// <summary>
            /// Focus came from the near proximity ray.
            /// </summary>
            ProximitySourced,
        }

        /// <summary>
        /// Instance of the GazeManager in the current scene.
        /// </summary>
        public static GazeManager Instance { get; private set; }

        // ----------------------- INSPECTOR ASSIGNED -----------------------

        [SerializeField]
        private DaltaRiaRayInteractor[] _daltaRiaRayInteractors;

        /// <summary>
        /// Default ray, returned whenever a pointer event cannot be matched to a ray.
        /// </summary>
        [SerializeField]
        private GazeRayHandler _pointerRay;

        // Passthrough to the the hand that spawns the pointer.
        public GazeRayHandler PointerRay { get { return _pointerRay; } }

        [SerializeField]
        private GazeRayHandler _menuRay;
        public GazeRayHandler MenuRay {  get { return _menuRay; } }

        /// <summary>
        /// Being const, this value is not serialized, so it cannot be changed in the inspector.
        /// </summary>
        [SerializeField] private const float MAX_FOCUS_DISTANCE = 10f;

        // Max ray cast distance
        [SerializeField] private const float MAX_RAY_DISTANCE = 100f;

        // ----------------------- /INSPECTOR ASSIGNED -----------------------

        /// <summary>
        /// The player's main camera.
        /// </summary>
        private Camera _camera;

        // Passthrough
        public Camera PlayerCamera { get { return _camera; } }

        // Passthrough property to expose the private variable.
        public float MaxFocusDistance { get { return MAX_FOCUS_DISTANCE; } }

        // Passthrough property to expose the private variable.
        public float MaxRayDistance { get { return MAX_RAY_DISTANCE; } }

        // Vector value to find the centre or point of focus of a camera.
        private Vector3 _viewportCentre = Vector3.zero;

        // Passthrough property for centre point calculation.
        public Vector3 ViewportCentre { get { return _viewportCentre; } }

        /// <summary>
        /// The last instance to wake becomes Instance.
        /// </summary>
        private void Awake()
        {
            // Get this class instance and store it
            Instance = this;
        }

        /// <summary>
        /// Handlers are added before the camera check, so GetActiveRayHandlers works even if the
        /// manager disables itself.
        /// </summary>
        private void Start()
        {
            // Camera.main needs a camera tagged MainCamera, and it is read only once.
            _camera = Camera.main;

            // Iterate through the ray interactors and set their max distance.
            foreach (var item in _daltaRiaRayInteractors)
            {
                // Every assigned interactor gets the same 100 unit ray length.
                item.SetMaxRayDistance(MAX_RAY_DISTANCE);
            }

            // The order is pointer first, then menu. GetActiveRayHandlers keeps this order.
            _gazeRayHandlers.Add(_pointerRay);
            _gazeRayHandlers.Add(_menuRay);

            // Check if we have our main player camera
            if (_camera == null)
            {
                // Disable the gaze manager if we lack a camera and leave the function
                this.enabled = false;
                // ViewportCentre stays at zero if no camera was found.
                return;
            }

            // Initialize the viewport center
            _viewportCentre = new Vector3(0.5f, 0.5f, _camera.nearClipPlane);
        }

        // List of ray handlers to iterate through.
        private System.Collections.Generic.List<GazeRayHandler> _gazeRayHandlers = new System.Collections.Generic.List<GazeRayHandler>();

        /// <summary>
        /// Gathers a list of GazeRayHandler instances that have active pointers.
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<GazeRayHandler> GetActiveRayHandlers()
        {
            // A new list on every call. Callers may change it freely.
            var list = new System.Collections.Generic.List<GazeRayHandler>();

            // Every handler needs a RayInteractor with a SmoothPointerHandler, or this loop
            // throws.
            foreach (var item in _gazeRayHandlers)
            {
                // Check if the ray is active
                if (item.RayInteractor.SmoothPointerHandler.PointerActive == true)
                {
                    list.Add(item);
                }
            }

            // Return a list of all ray handlers that have an active pointer.
            return list;
        }


        /// <summary>
        /// Determines if the eventData's ray handler matches a ray handler in the Gaze Manager system.
        /// </summary>
        /// <param name="eventData"></param>
        /// <returns></returns>
        public GazeRayHandler GetGazeRayForPointerEventData(PointerEventData eventData)
        {
            // Anything that is not a tracked-device event from a ray interactor falls back to
            // PointerRay.
            GazeRayHandler gazeRayHandler = null;

            // Check if it is a tracked device event data
            TrackedDeviceEventData trackedDeviceEventData = eventData as TrackedDeviceEventData;
            // A mouse or other non-XR pointer event gives null here.
            if (trackedDeviceEventData != null)
            {
                // Check if the interactor is a ray interactor
                XRRayInteractor raycaster = trackedDeviceEventData.interactor as XRRayInteractor;

                // If it is a ray interactor, check if it matches the GazeRayHandler
                if (raycaster != null)
                {
                    // Get the ControllerHandler that owns it
                    GazeRayHandler rayControllerHandler = SolreliaControllerManager.Instance.GetControllerHandlerByInteractor(raycaster);

                    // Set as the current gaze ray handler
                    gazeRayHandler = rayControllerHandler;
                }
            }

            // If we couldn't find the gaze ray, use the default pointer ray.
            if (gazeRayHandler == null)
            {
                // Never returns null while a pointer ray is assigned.
                return GazeManager.Instance.PointerRay;
            }

            // Only ray interactors that the controller manager can resolve reach this line.
            return gazeRayHandler;
        }

        /// <summary>
        /// Determines the correct GazeRayTooltipHandler based on the supplied IGazeRay.
        /// This method compares references to determine which handler to return.
        /// If the supplied interface is null, or references cannot be compared, it defaults to returning the Pointer's gaze ray.
        /// </summary>
        /// <param name="gazeRayHandler">The IGazeRay interface instance to compare. Can be null.</param>
        /// <returns>The appropriate GazeRayTooltipHandler instance. Returns PointerTooltip if input is null or no match is found.</returns>
        public GazeRayTooltipHandler GetCorrectGazeRayTooltipHandler(IGazeRay gazeRayHandler)
        {
            // Check for null or reference equality with the Pointer ray
            if (gazeRayHandler == null || ReferenceEquals(gazeRayHandler, Instance.PointerRay))
            {
                // Default to or return the Pointer's tooltip handler
                return ApplicationManager.Instance.PointerTooltip;
            }

            // Check for reference equality with the Menu ray
            if (ReferenceEquals(gazeRayHandler, Instance.MenuRay))
            {
                // Return the Menu's tooltip handler
                return ApplicationManager.Instance.MenuTooltip;
            }

            // Log if the passed handler doesn't match known ones
            Debug.LogError("Unhandled GazeRayHandler in GazeManager.GetCorrectGazeRayTooltipHandler");

            // Fallback if the instance is neither PointerRay nor MenuRay
            return ApplicationManager.Instance.PointerTooltip;
        }
    }
}
