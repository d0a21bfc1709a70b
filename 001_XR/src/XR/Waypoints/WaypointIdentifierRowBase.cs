/*
 * Shows one waypoint's name and description in a list row and links back to it through the
 * waypoint's LinkedRow field. SetLinkedDefinition must come first, since UpdateVisuals and the
 * select button read the linked waypoint; it also takes the authoring state from the manager's
 * CanEdit, which subclasses can act on by overriding SetAuthoringModeState. Selecting the row
 * teleports to the waypoint.
 */
using TMPro;
using UnityEngine;

namespace XR.Waypoints
{
    public class WaypointIdentifierRowBase : MonoBehaviour, IWaypointIdentifierRow
    {
        [SerializeField] 
        private TextMeshProUGUI _nameText;
        [SerializeField] 
        private TextMeshProUGUI _descriptionText;
        
        protected bool _inAuthoringMode = false;
        protected Waypoint _linkedWaypoint = null;

        public void SetLinkedDefinition(Waypoint linkedWaypoint)
        {
            _linkedWaypoint = linkedWaypoint;
            _linkedWaypoint.LinkedRow = this;
            UpdateVisuals();
            SetAuthoringModeState(WaypointsManagerBase.Instance.CanEdit);
        }

        public void UpdateVisuals()
        {
            _nameText.text = _linkedWaypoint.Name;
            _descriptionText.text = _linkedWaypoint.Description;
        }

        public virtual void SetAuthoringModeState(bool inAuthoringMode)
        {
            _inAuthoringMode = inAuthoringMode;
        }

        public virtual void OnRowSelectButtonPressed()
        {
            WaypointsManagerBase.Instance.TeleportToWaypoint(_linkedWaypoint);
        }
    }
}
