using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.Animations;

namespace Solrelia.PathAnalysis
{
    public class PathAnalysisControllerTransformTracker : PathAnalysisTransformTracker
    {
        [Header("Parent Constraint")]
        [SerializeField]
        private ParentConstraint _parentConstraint;
        
        private SolreliaControllerManager _controllerManager;
        private TrackedObjectType _trackedObjectType;

        private Transform _targetToTrack;
        private Transform _idleTransformTracker;

        private ControllerHandedness _controllerHandedness;

        /// <summary>
        /// Starts true but is overwritten in SetInitialConstraint from the controller manager's
        /// tracked state.
        /// </summary>
        private bool _trackingIdleTransform = true;
        
        public void InitialiseController(ControllerHandedness controllerHandedness, Transform idleTransformTracker, TrackedObjectType trackedObjectType)
        {
            _controllerManager = SolreliaControllerManager.Instance;
            _idleTransformTracker = idleTransformTracker;
            _controllerHandedness = controllerHandedness;
            _trackedObjectType = trackedObjectType;
            // The controller transform is looked up once here and reused on every later
            // tracking-state change.
            _targetToTrack = _controllerManager.ControllerTransform(_controllerHandedness);

            // OnDestroy removes this handler using the same handedness stored above.
            _controllerManager.ControllerHandler(_controllerHandedness).ControllerTrackingStateChanged += OnControllerTrackingStateChanged;
            
            SetInitialConstraint();

            // Base initialisation runs last, after the constraint already points at a source.
            Initialise(_trackedObjectType);
        }

        public override void Remove()
        {
            base.Remove();
            Destroy(gameObject);
        }

        /// <summary>
        /// A tracked controller gives the live controller transform; an untracked one gives the
        /// idle transform.
        /// </summary>
        private void OnControllerTrackingStateChanged(bool controllerTracking)
        {
            if (controllerTracking)
            {
                TrackTransform(_targetToTrack);
            }
            else
            {
                TrackTransform(_idleTransformTracker);
            }
        }

        private void SetInitialConstraint()
        {
            // Example: if the controller is not tracked at start, this is true and the idle
            // transform becomes the source.
            _trackingIdleTransform = !_controllerManager.ControllerTracked(_controllerHandedness);
            TrackTransform(_trackingIdleTransform ? _idleTransformTracker : _targetToTrack);
        }

        /// <summary>
        /// Copies the world pose once, then makes transformToTrack the full-weight source at index
        /// 0, replacing the previous one.
        /// </summary>
        private void TrackTransform(Transform transformToTrack)
        {
            // used if we're going to record without the parent constraint
            transform.position = transformToTrack.position;
            transform.rotation = transformToTrack.rotation;
            
            // used when parent constraint will be attached
            var source = new ConstraintSource()
            {
                sourceTransform = transformToTrack,
                weight = 1.0f
            };
            
            _parentConstraint.SetSource(0, source);
        }

        private void OnDestroy()
        {
            // Null when InitialiseController never ran, in which case nothing was subscribed.
            if (_controllerManager != null)
            {
                _controllerManager.ControllerHandler(_controllerHandedness).ControllerTrackingStateChanged -= OnControllerTrackingStateChanged;
            }
        }
        
    }
}
