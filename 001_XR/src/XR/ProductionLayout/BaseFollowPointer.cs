/*
 * Hides the pointer's child objects while it is over UI, and otherwise moves the object to the
 * subclass-supplied position facing along its normal.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    public abstract class BaseFollowPointer : MonoBehaviour
    {
        /// <summary>
        /// Tracks whether the children are shown, so SetActive runs only when the state changes.
        /// </summary>
        bool _isOn = true;

        protected abstract bool IsOnUI { get; }
        protected abstract Vector3 Position { get; }
        protected abstract Vector3 Normal { get; }

        private void LateUpdate()
        {
            if (IsOnUI)
            {
                if (_isOn)
                {
                    foreach (Transform child in transform)
                        child.gameObject.SetActive(false);
                    _isOn = false;
                }
            }
            else
            {
                if (!_isOn)
                {
                    foreach (Transform child in transform)
                        child.gameObject.SetActive(true);
                    _isOn = true;
                }

                // Update position
                transform.position = Position;
                // A zero normal has no direction, so the previous facing is kept.
                if (Normal.sqrMagnitude > 0f)
                    transform.forward = Normal;
            }
        }
    }
}
