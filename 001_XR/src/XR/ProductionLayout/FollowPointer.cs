/*
 * Feeds the base follow-pointer logic the UI hit flag, hit position and surface normal from the
 * gaze manager's pointer ray; these stay unavailable until Start runs.
 */
using Solrelia.OpenXR;
using UnityEngine;
using XR.General;

namespace XR.ProductionLayout
{
    public class FollowPointer : BaseFollowPointer
    {
        private GazeRayHandler _pointerRayHandler;
        
        protected override bool IsOnUI => _pointerRayHandler.IsOnUI;
        protected override Vector3 Position => _pointerRayHandler.Position;
        protected override Vector3 Normal => _pointerRayHandler.Normal;
        
        private void Start()
        {
            _pointerRayHandler = GazeManager.Instance.PointerRay;
        }
    }
}
