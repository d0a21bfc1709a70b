using Solrelia.PathAnalysis;
using UnityEngine;
using XR.ProductStructure;

namespace XR.ProductionLayout.ComponentManipulationAnalysis
{
    /// <summary>
    /// Put on a layout part chosen for component manipulation analysis. It keeps where the part
    /// stands in the layout (the end pose, taken when the part is chosen) and where the attempt
    /// starts (the start pose, confirmed by the user), tells the manager when the part moves, and
    /// lets a linked path analysis tracker know when the part has reached its end.
    /// </summary>
    public class AnalysisTargetComponent : MonoBehaviour
    {
        ComponentManipulationAnalysisManager _manager;
        ComponentInstance _linkedComponent;
        PathAnalysisTransformTracker _linkedTransformTracker;
        MonoBehaviour _linkedDisplayRow;
        CMAState _cmaState = CMAState.NotInCMAMode;

        Vector3 _endPosition;
        Quaternion _endRotation;
        Vector3 _startPosition;
        Quaternion _startRotation;
        bool _hasStartPose;

        Vector3 _lastPosition;
        Quaternion _lastRotation;

        public ComponentInstance LinkedComponent => _linkedComponent;
        /// <summary>
        /// The row that shows this target in the analysis pages, made once and kept.
        /// </summary>
        public MonoBehaviour LinkedDisplayRow => _linkedDisplayRow;
        public PathAnalysisTransformTracker LinkedTransformTracker => _linkedTransformTracker;
        public CMAState CMAState => _cmaState;

        /// <summary>
        /// Whether the manager still counts this part among its targets.
        /// </summary>
        public bool IsCurrentTarget => _manager != null && _manager.CurrentAnalysisTargets.Contains(this);

        /// <summary>
        /// The part may be moved while its start pose is set and during the attempt.
        /// </summary>
        public bool CanBeGrabbed => _cmaState == CMAState.SetStartPosition ||
                                    _cmaState == CMAState.ReadyToMoveToEnd ||
                                    _cmaState == CMAState.ManipulatingComponent;

        public bool IsAtEndPositionAndRotation => IsNear(_endPosition, _endRotation);
        public bool IsAtStartPositionAndRotation => _hasStartPose && IsNear(_startPosition, _startRotation);

        /// <summary>
        /// The part's present pose becomes its end pose, and it is outlined as chosen.
        /// </summary>
        public void Initialise(ComponentManipulationAnalysisManager manager, ComponentInstance component)
        {
            _manager = manager;
            _linkedComponent = component;
            _endPosition = transform.position;
            _endRotation = transform.rotation;
            _hasStartPose = false;
            _lastPosition = transform.position;
            _lastRotation = transform.rotation;
            enabled = true;

            if (_linkedComponent != null && _linkedComponent.MeshNodeVM != null)
            {
                ActiveOutlineEffects.Add(_linkedComponent.MeshNodeVM, false, Color.cyan);
            }
        }

        public void SetCMAState(CMAState state)
        {
            _cmaState = state;
        }

        public void SetLinkedDisplayRowEntry(MonoBehaviour row)
        {
            _linkedDisplayRow = row;
        }

        /// <summary>
        /// Links the tracker that records this part in a path analysis; its recording may end once
        /// the part is back at its end pose.
        /// </summary>
        public void SetLinkedPathAnalysisTransformTracker(PathAnalysisTransformTracker tracker)
        {
            if (_linkedTransformTracker == tracker)
            {
                return;
            }

            _linkedTransformTracker = tracker;
            if (_linkedTransformTracker != null)
            {
                _linkedTransformTracker.SetLinkedCMATargetComponent(this);
                _linkedTransformTracker.SetCompletionCheckFunction(() => IsAtEndPositionAndRotation && _manager != null && _manager.EndPathAnalysisRecordingOnCMACompletion, false);
            }
        }

        public void SetStartPose()
        {
            _startPosition = transform.position;
            _startRotation = transform.rotation;
            _hasStartPose = true;
        }

        public void MoveToEndPose()
        {
            transform.SetPositionAndRotation(_endPosition, _endRotation);
        }

        public void MoveToStartPose()
        {
            if (_hasStartPose)
            {
                transform.SetPositionAndRotation(_startPosition, _startRotation);
            }
        }

        /// <summary>
        /// No longer a target: the outline, the display row and this component go.
        /// </summary>
        public void Remove()
        {
            if (_linkedComponent != null && _linkedComponent.MeshNodeVM != null)
            {
                ActiveOutlineEffects.Remove(_linkedComponent.MeshNodeVM);
            }
            if (_linkedDisplayRow != null)
            {
                Destroy(_linkedDisplayRow.gameObject);
                _linkedDisplayRow = null;
            }
            _cmaState = CMAState.NotInCMAMode;
            _manager = null;
            Destroy(this);
        }

        bool IsNear(Vector3 position, Quaternion rotation)
        {
            float positionTolerance = _manager != null ? _manager.EndPositionTolerance : 0f;
            float rotationTolerance = _manager != null ? _manager.EndRotationTolerance : 0f;
            return Vector3.Distance(transform.position, position) <= positionTolerance &&
                   Quaternion.Angle(transform.rotation, rotation) <= rotationTolerance;
        }

        void Update()
        {
            if (_manager == null)
            {
                return;
            }

            if (transform.position != _lastPosition || transform.rotation != _lastRotation)
            {
                _lastPosition = transform.position;
                _lastRotation = transform.rotation;
                _manager.NotifyAnalysisTargetMoved(this);
            }
        }
    }
}
