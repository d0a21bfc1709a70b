/*
 * Lets the user show or hide one model's distance rulers by pointing at it and pressing the
 * trigger. EnableAlignmentDistance subscribes to the trigger and starts a hover loop that records
 * the pointer's focused object each frame. TriggerPressed finds the ModelRulerManager above that
 * object, and ToggleModelRulerManager switches rulers so that at most one model shows them. Plane
 * collisions are switched on around EnableRulers, and the model's ComponentInstance tracking flag
 * is set around each ruler change. Other code reaches the ruler prefab and layer mask through the
 * static Instance set in Awake.
 */
using System.Collections;
using Solrelia.OpenXR;
using XR.MultiUserClient;
using XR.ProductionLayout;
using UnityEngine;

namespace Solrelia.Alignment
{
    public class AlignmentDistanceBehaviour : MonoBehaviour
    {
        [SerializeField]
        private LayerMask alignmentLayerMask;

        [SerializeField]
        private AlignmentDistanceRuler AlignmentDistanceRuler;

        private GestureManager _gestureManager;

        private GameObject _focusedObject;
        private ModelRulerManager _currentModelRulerManager;

        private bool _hasEvents = false;

        /// <summary>
        /// Set by BeginEditingDimension; while true, a trigger press only flips it back instead of
        /// toggling rulers.
        /// </summary>
        private bool _editingDimension;

        /// <summary>
        /// ComponentInstance above the last focused model with rulers; its tracking flag wraps
        /// every ruler change.
        /// </summary>
        private ComponentInstance _grabbedInstance;

        /// <summary>
        /// Holds the last instance to run Awake.
        /// </summary>
        public static AlignmentDistanceBehaviour Instance { get; private set; }

        public void EnableAlignmentDistance()
        {
            if (!_hasEvents)
            {
                _hasEvents = true;
                // Clears rulers left over from an earlier session before hover monitoring
                // restarts.
                if (_currentModelRulerManager)
                {
                    _currentModelRulerManager.DisableRulers();
                    _currentModelRulerManager = null;
                }

                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += TriggerPressed;

                StartCoroutine(MonitorAlignDistHover());
            }
        }

        public void DisableAlignmentDistance()
        {
            if (_hasEvents)
            {
                _hasEvents = false;

                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= TriggerPressed;
                if (_currentModelRulerManager != null)
                {
                    // Toggling the current manager hides its rulers and clears the field.
                    ToggleModelRulerManager(_currentModelRulerManager);
                    _currentModelRulerManager = null;
                }
            }
        }

        /// <summary>
        /// Returns the serialized ruler prefab, or null when none is assigned.
        /// </summary>
        public AlignmentDistanceRuler GetDistanceRulerPrefab()
        {
            if (AlignmentDistanceRuler != null)
                return AlignmentDistanceRuler;

            return null;
        }

        public LayerMask GetAlignmentLayerMask()
        {
            return alignmentLayerMask;
        }

        private IEnumerator MonitorAlignDistHover()
        {
            // Only records focus; ruler changes happen on trigger presses, which read
            // _focusedObject.
            do
            {
                GameObject focusedObject = null;
                //When the user starts to navigate and disable things, clear the objects in focus.
                if (_gestureManager.IsNavigating)
                {
                    if (_focusedObject != null)
                    {
                        _focusedObject = null;
                        focusedObject = null;
                    }

                    //Wait to monitor hover until the user has finished navigating.
                    yield return new WaitWhile(() => _gestureManager.IsNavigating);
                }

                focusedObject = GazeManager.Instance.PointerRay.FocusedObject;
                if (focusedObject != _focusedObject)
                {
                    _focusedObject = focusedObject;
                }

                yield return null;
            } while (_hasEvents);
        }

        private void TriggerPressed()
        {
            // Pointing at a model with rulers hides another model's rulers first and then toggles
            // this one, so pressing the same model twice hides them. Pointing at anything else, or
            // at nothing, hides the current rulers.
            if (!_editingDimension)
            {
                if (_focusedObject != null)
                {
                    var rulerManager = _focusedObject.GetComponentInParent<ModelRulerManager>();
                    if (rulerManager != null)
                    {
                        if (_currentModelRulerManager != null && _currentModelRulerManager != rulerManager)
                        {
                            ToggleModelRulerManager(_currentModelRulerManager);
                        }

                        // Set after the old manager is toggled, so the old model's tracking calls
                        // still target the old instance and the new toggle targets the new one.
                        _grabbedInstance = _focusedObject.GetComponentInParent<ComponentInstance>();
                        ToggleModelRulerManager(rulerManager);
                    }
                    else if (_currentModelRulerManager != null)
                    {
                        ToggleModelRulerManager(_currentModelRulerManager);
                    }
                }
                else if (_currentModelRulerManager != null)
                {
                    ToggleModelRulerManager(_currentModelRulerManager);
                }
            }
            else
            {
                _editingDimension = !_editingDimension;
            }
        }

        /// <summary>
        /// Hides the current rulers; if the argument is that same manager it stops there, leaving
        /// none shown. Otherwise it shows the new manager's rulers while other alignables' plane
        /// collisions are on.
        /// </summary>
        private void ToggleModelRulerManager(ModelRulerManager modelRulerManager)
        {
            if (_currentModelRulerManager != null)
            {
                _grabbedInstance.SetTracking(true);
                _currentModelRulerManager.DisableRulers();
                _grabbedInstance.SetTracking(false);
            }

            if (_currentModelRulerManager == modelRulerManager)
            {
                _currentModelRulerManager = null;
                return;
            }

            _grabbedInstance.SetTracking(true);
            AlignmentSnappingManager.Instance.EnableAlignment(modelRulerManager.gameObject);
            _currentModelRulerManager = modelRulerManager;
            _currentModelRulerManager.EnableRulers();
            AlignmentSnappingManager.Instance.DisableAlignment();
            _grabbedInstance.SetTracking(false);
        }

        private void BeginEditingDimension()
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= TriggerPressed;
            _editingDimension = true;
            _grabbedInstance.SetTracking(true);
        }


        /// <summary>
        /// Clearing the field first makes the toggle show the given manager's rulers rather than
        /// hide them.
        /// </summary>
        private void EndEditingDimension(ModelRulerManager modelRulerManager)
        {
            _currentModelRulerManager = null;
            ToggleModelRulerManager(modelRulerManager);
            _focusedObject = null;
            _grabbedInstance.SetTracking(false);
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += TriggerPressed;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            _gestureManager = GestureManager.Instance;
        }

        private void LateUpdate()
        {
        }
    }
}
