namespace XR.CADModel
{
    using System.Collections;
    using MultiUserClient;
    using Solrelia.OpenXR;
    using UnityEngine;
    using XR.General;
    using XR.UndoRedo;

    /// <summary>
    /// The base view model for a CAD model.
    /// </summary>
    public abstract class BaseCADModelViewModel : MonoBehaviour, ISelectionHandler
    {
        #region Private Fields

        #region Unity Editor Fields

        // Constraints on gesture control
        [SerializeField] private float zoomSensitivity = 4f;
        [SerializeField] protected float rotationSensitivity = 180f;
        [SerializeField] protected float followSensitivity = 1f;

        [Tooltip("The speed of rotation for standard views.")]
        [SerializeField] private float rotationSpeed = 2f;
        #endregion

        #region Section Box
        [Tooltip("The Section Box Updater to ensure accuracy whilst performing Views logic")]
        [SerializeField] private SectionBoxUpdater _sectionBoxUpdater;
        #endregion

        #region Scenario Model Frame
        [SerializeField] protected GameObject modelFrame;
        #endregion

        #region Internal References

        // Gesture Handler
        protected GestureManager _gestureManager;

        //Primary Gaze Ray Handler
        protected GazeRayHandler _pointerRayHandler;
        #endregion

        #region Rotation and Scale Parameters

        //The Rotation to move to
        protected Quaternion _endRotation;

        //The Rotation to start at
        private Quaternion _startRotation;

        //The Camera of the User
        protected Transform _camera;

        //The Scale to move from
        protected Vector3 _scaleFrom;

        //The Scale to move to
        protected Vector3 _scaleTo;

        //The current Scale
        protected Vector3 _scale;

        //The Position Velocity
        protected Vector3 _moveVelocity;

        //The Original Scale
        protected float _originalScale;

        //The Time the Scaling started
        protected float _scaleTime;

        //The Scale To save
        protected float _autoScaleStart;

        //The Scale Factor
        protected float _scaleFactor;

        // Store distance for follow
        protected float _followDistance;
        #endregion

        #region Intermediary Values

        // Value for Slerp
        private float _value;

        // Time to save to
        private float _startTime;

        //'rotateValue'.
        private float _rotateValue;
        #endregion

        #region Flow Control

        // Determines when the Model is Repositioning
        protected bool _isPositioning = false;

        // Keeps track of when the model is scaling
        protected bool _isScaling = false;

        //Determines when the model is following
        protected bool _isFollowing = false;

        //Track if the Rotate Coroutine is currently running
        private bool _isRotating = false;
        #endregion

        #region Coroutine References

        // Rotate Reference
        private Coroutine _rotateMethod;

        #endregion

        #region Scale Limits

        private float _minScale;

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Shows the Model.
        /// </summary>
        public virtual void ShowModel()
        {
            // At full scale the lower scale limit is scaled by the model diameter so the shrunken
            // model is about 0.02 across; e.g. a diameter of 4 gives 0.005. A zero diameter falls
            // back to 0.02.
            _minScale = ApplicationManager.Instance.IsFullScale && ApplicationManager.Instance.CurrentBaseCADFile.Diameter > 0f ? 0.02f / ApplicationManager.Instance.CurrentBaseCADFile.Diameter : 0.02f;
        }

        /// <summary>
        /// Resets the Rotation.
        /// </summary>
        public virtual void ResetRotation()
        {
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Sets the view.
        /// </summary>
        /// <param name="view">The view direction.</param>
        public virtual bool SetView(ViewDirection view)
        {
            // Ensure any certain actions are halted
            if (_isRotating)
            {
                // Stops a rotation already running, so a new view starts from wherever the model
                // is now.
                StopCoroutine(_rotateMethod);
                _isRotating = false;
            }

            _startRotation = transform.localRotation;
            var rotateDistance = Quaternion.Angle(_startRotation, _endRotation);

            if (rotateDistance > 0f)
            {
                // Duration is scaled by angle: 180 degrees takes 1/rotationSpeed seconds, e.g. 0.5
                // s at the default 2, and 90 degrees takes half that.
                _rotateMethod = StartCoroutine(Rotate(rotationSpeed * 180f / rotateDistance));
                UndoManager.Instance.Add(new VisualisationViewAction(_startRotation, _endRotation, view));
                UndoManager.Instance.SetState(true);
                ApplicationManager.Instance.UndoActionListener?.VisualisationView(_startRotation, _endRotation, (int)view);
            }

            return rotateDistance > 0f;
        }

        /// <summary>
        /// Called when the model is selected.
        /// </summary>
        /// <param name="rayHandler">The ray handler.</param>
        public virtual void OnSelect(IGazeRay rayHandler = null)
        {
            if (_isPositioning)
            {
                _isPositioning = false;
                modelFrame.SetActive(false);
            }
            else if (_isFollowing)
            {
                _isFollowing = false;
                modelFrame.SetActive(false);
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Completes a Smooth Scaling based on the Time.
        /// </summary>
        protected virtual void SmoothScale()
        {
            //Modify Scale
            _value = (Time.time - _scaleTime);

            // Transition lasts one second; at or past it the scale is clamped to the target and
            // scaling ends.
            if (_value >= 1f)
            {
                _value = 1f;
                _isScaling = false;
            }

            transform.localScale = Vector3.Slerp(_scaleFrom, _scaleTo, _value);

            _sectionBoxUpdater.UpdateSectioning();
        }

        /// <summary>
        /// Updates the Scale.
        /// </summary>
        protected virtual void UpdateScale()
        {
        }

        /// <summary>
        /// Handles the Zoom Gesture.
        /// </summary>
        protected virtual void HandleZoomGesture()
        {
            // Multiplies the current scale, so zoom speed is proportional to size; e.g. value 1
            // over one 0.01 s frame at sensitivity 4 grows it by 4 percent.
            _scaleFactor = (1f + (_gestureManager.GestureValue * Time.deltaTime * zoomSensitivity)) * transform.localScale.x;

            //Constrain Min / Max Scale
            if (_scaleFactor < _minScale)
            {
                _scaleFactor = _minScale;
            }

            // Upper limit is fixed at 1000 regardless of model size.
            if (_scaleFactor > 1000f)
            {
                _scaleFactor = 1000f;
            }

            transform.localScale = new Vector3(_scaleFactor, _scaleFactor, _scaleFactor);
        }

        /// <summary>
        /// Starts the Following.
        /// </summary>
        protected virtual void StartFollowing()
        {
            _isFollowing = true;
            _moveVelocity = Vector3.zero;
            _followDistance = Vector3.Magnitude(_pointerRayHandler.Origin - transform.position);
        }

        /// <summary>
        /// Updates the model to position compared to distance scale.
        /// </summary>
        protected void UpdateDistanceToScale()
        {
            // Half the scale change since last call moves the model back and up, so a growing
            // model shifts away from the user.
            var scaleDiff = (transform.localScale.x - _autoScaleStart) / 2f;
            _autoScaleStart = transform.localScale.x;
            transform.position -= transform.forward * scaleDiff;
            transform.position += transform.up * scaleDiff;
        }

        /// <summary>
        /// Starts the Rotation.
        /// </summary>
        /// <param name="speed">The rotation speed.</param>
        protected virtual IEnumerator Rotate(float speed)
        {
            _isRotating = true;
            try
            {
                _startTime = Time.time;

                do
                {
                    // Yields before the first step so the first frame's rotation already has
                    // elapsed time.
                    yield return null;
                    _rotateValue = (Time.time - _startTime) * speed;
                    transform.localRotation = Quaternion.Slerp(_startRotation, _endRotation, _rotateValue);
                    _sectionBoxUpdater.UpdateSectioning();
                }
                while (_rotateValue < 1f);
            }
            finally
            {
                _isRotating = false;
                _sectionBoxUpdater.UpdateSectioning();
            }
        }

            /// <summary>
            /// Executed on the unity awake.
            /// </summary>
            protected void OnAwake()
        {
            _camera = Camera.main.transform;
            // Starting scale that TransitionToScale multiplies.
            _originalScale = transform.localScale.x;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
        }

        /// <summary>
        /// Executed on the unity start.
        /// </summary>
        protected void OnStart()
        {
            _gestureManager = GestureManager.Instance;
            // Default lower scale until ShowModel works out one from the model diameter.
            _minScale = 0.02f;
        }
        #endregion
    }
}
