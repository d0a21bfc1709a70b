/*
 * Exposes the tooltip handler and transform rig of a spawned controller model and toggles the
 * model object's visibility; Start passes the rig to the tooltip handler, so both serialized
 * references must be assigned.
 */
using UnityEngine;

namespace Solrelia.OpenXR
{
    public class ControllerRigHandler : MonoBehaviour
    {
        [SerializeField]
        private ControllerTooltipHandler _controllerTooltipHandler;
        public ControllerTooltipHandler ControllerTooltipHandler => _controllerTooltipHandler;

        [SerializeField]
        private ControllerTransformRig _controllerTransformRig;
        public ControllerTransformRig ControllerTransformRig => _controllerTransformRig;

        [SerializeField]
        private GameObject _controllerModel;

        public void SetControllerVisibility(bool isVisible)
        {
            _controllerModel.SetActive(isVisible);
        }

        private void Start()
        {
            _controllerTooltipHandler.Initialise(_controllerTransformRig);
        }
    }
}
