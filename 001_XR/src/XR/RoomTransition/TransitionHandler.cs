/*
 * Adds grip-button toggling of the bounding box to the base handler. The first Initialise
 * subscribes ToggleBoxContainer to the secondary controller's GripPressed event, and the Destroy
 * override unsubscribes it; _hasGripEvent prevents a double subscription.
 */
using UnityEngine;

namespace XR.RoomTransition
{
    public class TransitionHandler : BaseTransitionHandler
    {
        private bool _hasGripEvent;

        public override void Initialise(Bounds ModelBounds, Material boxMaterial, GameObject modelRoot, bool baseScenery)
        {
            base.Initialise(ModelBounds, boxMaterial, modelRoot, baseScenery);
            if (!_hasGripEvent)
            {
                Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed += ToggleBoxContainer;
                _hasGripEvent = true;
            }
        }

        protected override void Destroy(GameObject quadTreeHolder)
        {
            if (_hasGripEvent)
            {
                Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed -= ToggleBoxContainer;
                _hasGripEvent = false;
            }
        }
    }
}
