/*
 * Extends the indicator so that each visual refresh also updates a minimap element found on the
 * same object, giving it a tooltip and a select action that teleports to this waypoint.
 */
using Solrelia.Minimap;
using UnityEngine;

namespace XR.Waypoints
{
	public class WaypointIndicator : WaypointIndicatorBase
	{
		protected bool _hasInitialised;
		protected MinimapElement _minimapElement;

		public override void UpdateVisuals(bool updatePosition = true)
		{
			Initialise();
			base.UpdateVisuals(updatePosition);

			// Objects without a MinimapElement skip the minimap update.
			if (_minimapElement != null)
			{
				_minimapElement.SetElementTooltip("Waypoint", _waypointDefinition.Name);
				_minimapElement.SetOnSelectedAction(() => { WaypointsManagerBase.Instance.TeleportToWaypoint(PointDefinition); });
			}
		}
		
		private void Initialise()
		{
			if (!_hasInitialised)
			{
				_minimapElement = GetComponent<MinimapElement>();

				_hasInitialised = true;
			}
		}
	}
}
