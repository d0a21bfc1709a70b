/*
 * Keeps the collider enabled exactly while this behaviour is enabled.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    public class UIColliderBehaviour : BaseUIColliderBehaviour
    {   
        protected override void OnEnable()
        {
            // Parent function might disable it
            base.OnEnable();
            // Runs after the base call, so this setting wins.
            _collider.enabled = true;
        }

        void OnDisable()
        {
            _collider.enabled = false;
        }
    }
}
