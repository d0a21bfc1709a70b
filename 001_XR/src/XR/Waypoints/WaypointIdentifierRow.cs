/*
 * Adds edit and delete buttons to a waypoint list row, shown only in authoring mode, and sends
 * panoramic waypoints to the panoramic viewer instead of the base row selection.
 */
using UnityEngine;

namespace XR.Waypoints
{
	public class WaypointIdentifierRow : WaypointIdentifierRowBase
	{
		[SerializeField] private GameObject _editButtonsContainer;

		public override void SetAuthoringModeState(bool inAuthoringMode)
		{
			base.SetAuthoringModeState(inAuthoringMode);

			_editButtonsContainer.SetActive(_inAuthoringMode);
		}

		public override void OnRowSelectButtonPressed()
		{
			if (_linkedWaypoint is PanoramicWaypoint)
				PanoramicManager.Instance.DisplayPanoramicContent((_linkedWaypoint as PanoramicWaypoint).LinkedPanoImage);
			else
				base.OnRowSelectButtonPressed();
		}

		/// <summary>
		/// Both buttons act on the row's linked waypoint through the shared waypoints manager.
		/// </summary>
		public void OnEditButtonPressed() => WaypointsManagerBase.Instance.EditWaypoint(_linkedWaypoint);
		public void OnDeleteButtonPressed() => WaypointsManagerBase.Instance.DeleteWaypoint(_linkedWaypoint);
	}
}
