/*
 * Adapts the shared manipulation box for axis-aligned moves. After the first handle is grabbed,
 * only that axis's handles stay visible. The box stays that way until it is disabled or
 * ResetHandleGrabbed releases the lock, and only the latter shows every axis again.
 */
using Solrelia.ModelManipulation;
using XR.ProductionLayout;
using UnityEngine;

namespace Solrelia.PathAnalysis.OrthogonalAnimation {
    public class OrthogonalAnimationManipulationHandler : ManipulationHandler
    {
        ManipulationHandle.HandleType _currentHandleType;

        /// <summary>
        /// Locks the axis to the first handle grabbed. Later grabs still reach the base handler but
        /// don't change which handles are shown.
        /// </summary>
        bool _handleGrabbed;
        protected override void Awake()
        {
            base.Awake();
            _handleGrabbed = false;
        }

        public override void HandleManipulationBegun(ManipulationHandle.HandleType handleType, ManipulationHandle handle)
        {
            base.HandleManipulationBegun(handleType, handle);

            if (!_handleGrabbed)
            {
                _currentHandleType = handleType;
                _handleGrabbed = true;
                HideNonSelectedHandles();
            }
        }

        /// <summary>
        /// Clears the lock so the next box starts with no axis chosen. Unlike ResetHandleGrabbed,
        /// it leaves handle visibility untouched.
        /// </summary>
        public override void DisableManipulationBox(Transform defaultParentTransform = null)
        {
            base.DisableManipulationBox(defaultParentTransform);
            _handleGrabbed = false;
            _currentHandleType = ManipulationHandle.HandleType.None;
        }

        public void ResetHandleGrabbed()
        {
            _handleGrabbed = false;
            _currentHandleType = ManipulationHandle.HandleType.None;
            HideNonSelectedHandles();
        }

        /// <summary>
        /// A grab of OrthPositionY shows only the Y handles, and None shows all three axes. Any
        /// other handle type leaves all three flags false, which hides every axis handle.
        /// </summary>
        void HideNonSelectedHandles()
        {
            bool showPosX = false;
            bool showPosY = false;
            bool showPosZ = false;

            switch (_currentHandleType)
            {
                case ManipulationHandle.HandleType.OrthPositionX:
                    showPosX = true;
                    break;
                case ManipulationHandle.HandleType.OrthPositionY:
                    showPosY = true;
                    break;
                case ManipulationHandle.HandleType.OrthPositionZ:
                    showPosZ = true;
                    break;
                case ManipulationHandle.HandleType.None:
                    showPosX = true;
                    showPosY = true;
                    showPosZ = true;
                    break;
            }

            foreach (var transform in OrthogonalPosXHandles)
            {
                transform.gameObject.SetActive(showPosX);
            }

            foreach (var transform in OrthogonalPosYHandles)
            {
                transform.gameObject.SetActive(showPosY);
            }

            foreach (var transform in OrthogonalPosZHandles)
            {
                transform.gameObject.SetActive(showPosZ);
            }
        }
    }
}
