/*
 * Lets a ruler end be edited by gaze. While modification is allowed, gazing at the end makes the
 * shared measurement behaviour use this end's attachment point and its parent RulerLine as the
 * active node, in ModifyNode mode. Looking away resets the behaviour. References are resolved
 * once, lazily, in Awake or on the first SetCollidable call, whichever comes first. Destroying the
 * end also destroys its attachment point object.
 */
using UnityEngine;
using XR.General;
using XR.ProductionLayout;

namespace XR.Measurement
{
    /// <summary>
    /// Initialise fetches the Collider that SetCollidable toggles, and this attribute keeps one
    /// present.
    /// </summary>
    [RequireComponent(typeof(Collider), typeof(Renderer))]
    public abstract class BaseRulerEndNode : RulerEndBase, IGazeEnterExitHandler
    {
        [SerializeField]
        private Transform _attachmentPoint;

        [SerializeField]
        protected TextTipBehaviour _textTip;

        private MeasurementBehaviour _measurementBehaviour;

        private Collider _collider;

        private RulerLine _rulerLine;

        /// <summary>
        /// Off by default, so gaze does nothing here until CanModify(true) is called.
        /// </summary>
        protected bool _canModify = false;

        private bool _hasInitialised;

        public override Transform AttachmentPoint => _attachmentPoint;

        public override void CanModify(bool canModify)
        {
            _canModify = canModify;
        }

        public override void SetCollidable(bool isCollidable)
        {
            // SetCollidable can be called before Awake has run, for example while the object is
            // still inactive, so it initialises on demand.
            if (!_hasInitialised)
            {
                Initialise();
            }

            _collider.enabled = isCollidable;
        }

        public virtual void OnGazeEnter(IGazeRay a)
        {
            if (_canModify && _measurementBehaviour != null)
            {
                _measurementBehaviour.ActiveNode = _attachmentPoint;
                _measurementBehaviour.ActiveRuler = _rulerLine;
                _measurementBehaviour.Mode = MeasurementMode.ModifyNode;
            }
        }

        public virtual void OnGazeExit(IGazeRay a)
        {
            if (_canModify && _measurementBehaviour != null)
            {
                _measurementBehaviour.Reset();
            }
        }

        public string GetName()
        {
            return name;
        }

        protected virtual void Initialise()
        {
            _measurementBehaviour = BaseMeasurementBehaviour.Instance;
            _collider = GetComponent<Collider>();
            _rulerLine = GetComponentInParent<RulerLine>();

            _hasInitialised = true;
        }

        #region Unity event
        private void Awake()
        {
            if (!_hasInitialised)
            {
                Initialise();
            }
        }

        private void OnDestroy()
        {
            // The attachment point may sit outside this object's hierarchy, so it is destroyed
            // explicitly rather than along with this node.
            if (_attachmentPoint != null && _attachmentPoint.gameObject != null)
            {
                Destroy(_attachmentPoint.gameObject);
            }
        }
        #endregion
    }
}
