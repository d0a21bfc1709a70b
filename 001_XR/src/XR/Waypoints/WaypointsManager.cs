using Solrelia.OpenXR;
using UnityEngine;
using XR.Player;

namespace XR.Waypoints
{

	public class WaypointsManager : WaypointsManagerBase
	{
		protected override void Initialise()
		{
			if (!_hasInitialised)
			{
				// The experience UI is registered only inside the first-initialisation guard.
				base.Initialise();

				ApplicationManager.Instance.AddExperienceUI(_waypointsPanel.gameObject);
			}
		}

		public override void TeleportToWaypoint(Waypoint waypointSelected)
		{
			// Feet waypoints map to positioning type 1 (feet) and all others to 0 (head). Panoramic points pass
			// a null rotation, while other points use the indicator's rotation.
			NavigationBehaviour.Instance.TeleportToPoint(
					waypointSelected.Type == WaypointType.FeetPosition ? PlayerPositioningType.FeetPosition : PlayerPositioningType.HeadPosition,
					waypointSelected.LinkedIndicator.Transform.position,
					waypointSelected is PanoramicWaypoint ? (Quaternion?)null : waypointSelected.LinkedIndicator.Transform.rotation,
					0.2f,
					0.5f,
					true);
		}

		protected override IPlayerManager IPlayerManager => IRPlayerManager.Instance;

		protected override bool IsWaypoint(string expName)
		{
			// Compares against the lowercase form "panoramicimages", so expName must already be
			// lowercase to match.
			return base.IsWaypoint(expName) || expName == "PanoramicImages".ToLower();
		}

	}
}
