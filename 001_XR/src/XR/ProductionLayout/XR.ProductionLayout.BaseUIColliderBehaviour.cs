/*
 * Sizes the BoxCollider on the same object to match its RectTransform's rect. This happens when
 * the object is enabled, whenever ReSize is called, and optionally whenever Update sees the rect
 * size change. SetCollidable turns the collider on or off without resizing it.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    [RequireComponent(typeof(RectTransform), typeof(BoxCollider))]
    public class BaseUIColliderBehaviour : MonoBehaviour
    {
        /// <summary>
        /// When set, Update compares the rect with the last applied size once per frame.
        /// </summary>
        [SerializeField] private bool _monitorForSizeChangesOnUpdate;

        private RectTransform _rectTrans;
        protected BoxCollider _collider;
        private Vector2 _currentRectSizeForCollider = Vector2.zero;

        private bool _hasInitialised;

        /// <summary>
        /// Adjust its Collider size to be exactly the same as the rectTransform
        /// </summary>
        public void ReSize()
        {
            Initialise();
            var rect = _rectTrans.rect;
            // A rect with zero or negative width or height is ignored, leaving both the collider
            // size and the recorded size unchanged. Depth is fixed at 1, so a 200 by 50 rect gives
            // a collider of (200, 50, 1).
            if (rect.width > 0 && rect.height > 0)
            {
                _currentRectSizeForCollider = rect.size;
                _collider.size = new Vector3(rect.width, rect.height, 1);
            }
        }

        public void SetCollidable(bool isCollidable)
        {
            _collider.enabled = isCollidable;
        }

        private void Initialise()
        {
            // Done lazily, so other code can call ReSize before Awake has run.
            if(!_hasInitialised)
            {
                _collider = GetComponent<BoxCollider>();
                _rectTrans = GetComponent<RectTransform>();
                _hasInitialised = true;
            }

        }

        private void Awake()
        {
            Initialise();
        }

        private void Update()
        {
            if (_monitorForSizeChangesOnUpdate)
            {
                // While the rect has zero size, the recorded size never updates, so ReSize is
                // tried again every frame.
                if (_currentRectSizeForCollider != _rectTrans.rect.size)
                {
                    ReSize();
                }
            }
           
        }

        protected virtual void OnEnable()
        {
            Initialise();
            ReSize();
        }
    }
}
