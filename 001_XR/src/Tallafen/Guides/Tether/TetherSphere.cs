using Tallafen.Guides.UI;
using Tallafen.Guides.Utility;
using System.Collections;
using System;
using Solrelia.OpenXR;
using UnityEngine;

namespace Tallafen.Guides.Tether
{    
    /// <summary>
    /// Singleton tether anchor for the current step. The sphere is only active when a nonzero
    /// position is stored, so Vector3.zero means "no tether".
    /// </summary>
    public class TetherSphere : MonoBehaviour, IStepMonitor
    {
        #region " declarations"

        //Serialised fields
        [SerializeField] private TetherLineBehaviour _tetherLine;

        [SerializeField] private Transform _tetherSphereObj;

        [SerializeField] private GameObject _tetherPoint;

        [SerializeField] private int _speedOfTetherMovement = 60;

        //Script references
        private GuidesManager _guidesManager;

        // object tether information
        private GameObject _hitObject;

        // Ray values
        private Vector3 _rayForward;
        private Vector3 _rayOrigin;

        //Bool values
        private bool _hasBeenPositioned;
        private bool _pointerTriggerHeld;
        private bool _isHolding;

        // private values
        private float _tetherDistance;

        private Coroutine _monitorCoroutine;

        private const string TETHER_TAG = "Tether";

        // Public Values
        public static TetherSphere Instance { get; private set; }
        public Transform TetherPoint { get { return _tetherPoint.transform; } }

        #endregion

        #region " IStepMonitor Methods"

        /// <summary>
        /// Implement the IStepMonitor function of loading a step. This is called when a new step is loaded, this sets the position of the sphere
        /// </summary>
        /// <param name="stepId">the ID of the newly loaded step</param>
        public void LoadAStep(Guid stepId)
        {
            PositionSphere();
        }

        /// <summary>
        /// Implement the IStepMonitor function of unloading a step. This is called when a new step is loaded, and we save per-step data in this instance
        /// </summary>
        /// <param name="stepId">the ID of the step being unloaded</param>
        public void UnloadAStep(Guid stepId)
        {
            // Only authors save. An inactive sphere is skipped so the saved position is not
            // overwritten.
            if (_guidesManager.IsAuthorMode && _tetherSphereObj.gameObject.activeSelf)
            {
                SaveStepTetherPosition();
            }
        }

        #endregion

        #region " public methods"

        /// <summary>
        /// Set active state of tether sphere in the world 
        /// </summary>
        /// <param name="active">true - tether active, false - disabled</param>
        public void SetTetherSphereActiveState(bool active)
        {
            _tetherSphereObj.gameObject.SetActive(active);

            if (active)
            {
                SetResetTetherButtonActiveState(_guidesManager.IsAuthorMode);
                SetGenerateTetherButtonActiveState(false);
                // Each activation replaces any running monitor coroutine; the loop ends once the sphere
                // is unpositioned or inactive.
                if (_monitorCoroutine != null)
                {
                    StopCoroutine(_monitorCoroutine);
                }
                _monitorCoroutine = StartCoroutine(MonitorActiveTether());
            }
            else
            {
                SetResetTetherButtonActiveState(false);                
                SetGenerateTetherButtonActiveState(_guidesManager.IsAuthorMode);
                _tetherLine.gameObject.SetActive(false);
                // Cleared so Update and the monitor loop treat the tether as absent.
                _hasBeenPositioned = false;
            }
        }

        /// <summary>
        /// Reset the tether sphere to its origin position
        /// </summary>
        public void ResetTether()
        {
            _hasBeenPositioned = false;
            // remove the point so the position return zero
            _guidesManager.DataManager.SetTetherPosition(StepTracker.Instance.CurrentStep, Vector3.zero);
            SetGenerateTetherButtonActiveState(true);
        }

        /// <summary>
        /// Generate a tether sphere one unit in front of the user in the world 
        /// </summary>
        public void GenerateTether()
        {
            // One metre along the camera's forward direction, taken from Camera.main at this
            // moment.
            _tetherSphereObj.position = Camera.main.transform.position + Camera.main.transform.forward;
            _hasBeenPositioned = true;
            SetTetherSphereActiveState(true);
            // Reset is enabled after activation because SetTetherSphereActiveState enables it only
            // in author mode.
            SetResetTetherButtonActiveState(true);
        }

        /// <summary>
        /// add the tether positon to our guides DataManager
        /// </summary>
        public void SaveStepTetherPosition()
        {
            // An inactive sphere is stored as zero, which removes the step's tether.
            var pos = _tetherSphereObj.gameObject.activeSelf ? _tetherSphereObj.position : Vector3.zero;
           _guidesManager.DataManager.SetTetherPosition(StepTracker.Instance.CurrentStep, pos);
        }

        #endregion

        #region " private methods"

        /// <summary>
        /// Set the reset tether button in the Step Panel menu active status
        /// </summary>
        /// <param name="active">true - button is active to user, false - button is disabled</param>
        private void SetResetTetherButtonActiveState(bool active)
        {
            GuidesUI.StepPanel.SetResetTetherButtonActive(active);

            if (active)
            {
                // The two buttons exclude each other: turning one on turns the other off. Turning
                // one off leaves the other as it is.
                SetGenerateTetherButtonActiveState(false);
            }
        }

        /// <summary>
        /// Set the generate tether button in the Step Panel Menu actuve status
        /// </summary>
        /// <param name="active">true - button is active to user, false - button is disabled</param>
        private void SetGenerateTetherButtonActiveState(bool active)
        {
            GuidesUI.StepPanel.SetGenerateTetherButtonActive(active);

            if (active)
            {
                SetResetTetherButtonActiveState(false);
            }
        }

        /// <summary>
        /// Called when a trigger has been pressed and a tether has been pointed at. Sets the tether position as being positioned, and records the current gameobject 
        /// </summary>
        /// <param name="hitInfo"></param>
        private void GrabTether(RaycastHit hitInfo)
        {
            _hasBeenPositioned = true;
            _isHolding = true;
            _hitObject = hitInfo.collider.gameObject;
            Vector3 rayOrigin = PlatformHandler.IsVR ? GazeManager.Instance.PointerRay.Origin : GazeManagerDesktop.Instance.Origin;
            // Keeps the grab distance so dragging moves the sphere along the ray at the same
            // range.
            _tetherDistance = (_tetherSphereObj.transform.position - rayOrigin).magnitude;

            if (PlatformHandler.IsVR)
            {
                // disable navigaion
                GestureManager.Instance.SetNavigationEnabled(false);
            }
        }

        /// <summary>
        /// Release the tether from player control 
        /// </summary>
        private void ReleaseTether()
        {
            Vector3 pos = _hitObject.transform.position;
            _isHolding = false;
            _hitObject.transform.position = pos;
            _hitObject = null;

            if (PlatformHandler.IsVR)
            {
                GestureManager.Instance.SetNavigationEnabled(true);
            }
        }

        /// <summary>
        /// Implementation of the gesture control timer event state changed, updates if player is holding the trigger down or not
        /// </summary>
        /// <param name="triggerIsDown">bool to get if the play is pressing the trigger down or not</param>
        private void GestureManagerTriggerUpdate(bool	 triggerIsDown)
        {
            _pointerTriggerHeld = triggerIsDown;
        }

        /// <summary>
        /// Position the sphere in the scene dependant on saved data 
        /// </summary>
        private void PositionSphere()
        {
            _hasBeenPositioned = false;
            // look at existing data
            var pos = _guidesManager.DataManager.GetTetherPosition(StepTracker.Instance.CurrentStep);
            // A stored zero places the sphere at the fixed point, but it stays inactive.
            _tetherSphereObj.transform.position = pos == Vector3.zero ? _tetherPoint.transform.position : pos;
            _hasBeenPositioned = (pos != Vector3.zero);
            // if we don't exist, or we are in not author mode simply turn the button off
            if (!_hasBeenPositioned || !_guidesManager.IsAuthorMode)
            {
                SetResetTetherButtonActiveState(false);
            } else if (_guidesManager.IsAuthorMode)
            {
                SetResetTetherButtonActiveState(true);
            }
            // Called after the button update, so in author mode activation can enable Reset again.
            SetTetherSphereActiveState(pos != Vector3.zero);
        }

        /// <summary>
        /// Called when the tether has been grabbed.  Updates the position of the tether sphere and the distance to keep it at the same place from the tracked device
        /// </summary>
        private void MoveGrabbedTether()
        {
            // Place first, then change the distance, so touchpad input takes effect on the next
            // frame.
            _tetherSphereObj.position = _rayOrigin + (_rayForward * _tetherDistance);

            // Touchpad up and down movement
            Vector2 touchPadValue = PlatformHandler.IsVR ? GestureManager.Instance.PrimaryControllerGestureHandler.TouchPadValue : GestureManagerDesktop.Instance.ArrowPadValue;
            if (touchPadValue != Vector2.zero)
            {
                // Larger _speedOfTetherMovement gives slower travel. Example: a full push of 1 at
                // 60 adds about 0.017 per frame.
                _tetherDistance += touchPadValue.y / _speedOfTetherMovement;

                // To stop the tether sphere getting too close or passing the player
                if(_tetherDistance < 0)
                {
                    // Clamped at zero so the sphere cannot pass behind the ray origin.
                    _tetherDistance = 0;
                }
            }
        }

        /// <summary>
        /// Monitor the state of the active tether.  Handles positioning the line, and watching for hold and drags from the player 
        /// </summary>
        private IEnumerator MonitorActiveTether()
        {
            _tetherLine.gameObject.SetActive(true);

            do
            {
                // Get the current tether of the platform type
                GazeRayHandler gazeRay = GazeManager.Instance.PointerRay;
                _rayForward = PlatformHandler.IsVR ? gazeRay.RayOriginForward : GazeManagerDesktop.Instance.FPSPointerManagerTransform.forward;
                _rayOrigin = PlatformHandler.IsVR ? gazeRay.RayOriginPosition : GazeManagerDesktop.Instance.FPSPointerManagerTransform.position;
                bool isHit = PlatformHandler.IsVR ? gazeRay.IsHit : GazeManagerDesktop.Instance.IsHit;
                RaycastHit hit = PlatformHandler.IsVR ? gazeRay.Hit : GazeManagerDesktop.Instance.Hit;

                // The line is redrawn every frame, whether or not the sphere is being dragged.
                _tetherLine.DrawLine();
               
                // Grabbing needs the hit collider to have the "Tether" tag.
                bool isHittingTether = isHit && hit.collider != null && hit.collider.tag.Equals(TETHER_TAG);
                // have we grabbed the tether next frame
                if (_guidesManager.IsAuthorMode && 
                    isHittingTether && 
                    !_isHolding && 
                    _pointerTriggerHeld)
                {
                    GrabTether(hit);
                }
                // are we dragging it around
                if (_guidesManager.IsAuthorMode && 
                    _isHolding && 
                    _pointerTriggerHeld)
                {
                    MoveGrabbedTether();
                }
                // have we let go of the held tether 
                if (_guidesManager.IsAuthorMode && 
                    _isHolding && 
                    !_pointerTriggerHeld)
                {
                    // Release runs only on a held tether. _hitObject is set by GrabTether before
                    // this can happen.
                    ReleaseTether();
                }
                // Loop test runs after the first frame, so the body runs at least once.
                yield return null;
            }
            // exit if the tether point is gone, the tether is not positioned or the sphere is inactive
            while (_tetherPoint != null && _hasBeenPositioned && _tetherSphereObj.gameObject.activeSelf);

            // Hides the line when the loop exits; SetTetherSphereActiveState(false) hides it as
            // well.
            _tetherLine.gameObject.SetActive(false);
        }

        #endregion

        #region " unity methods"

        private void Awake()
        {
            if(Instance != null)
            {
                // Destroys only this component, not its GameObject, so the first instance stays
                // the singleton.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            StepTracker.Instance.StartMonitoring(this);

            if (PlatformHandler.IsVR)
            {
                // The same handler is removed in OnDestroy; the platform check must match here and
                // there.
                GestureManager.Instance.PrimaryControllerGestureHandler.TriggerStateChanged += GestureManagerTriggerUpdate;
            }
            else
            {
                GestureManagerDesktop.Instance.PointerTriggerDownStateChanged += GestureManagerTriggerUpdate;
            }
            
            // we switch the tether off initially
            SetTetherSphereActiveState(false);
        }

        void Update()
        {
            // if we have the tether but don't have a valid sphere here we need to know that
            if(!_hasBeenPositioned && _tetherPoint != null && _tetherSphereObj.gameObject.activeSelf)
            {
                // Catches a sphere that became active without a position and turns it off again.
                SetTetherSphereActiveState(false);
            }
        }

        private void OnDestroy()
        {
            if (PlatformHandler.IsVR)
            {
                GestureManager.Instance.PrimaryControllerGestureHandler.TriggerStateChanged -= GestureManagerTriggerUpdate;
            }
            else
            {
                GestureManagerDesktop.Instance.PointerTriggerDownStateChanged -= GestureManagerTriggerUpdate;
            }

            StepTracker.Instance.StopMonitoring(this);
        }

        #endregion
    }
}
