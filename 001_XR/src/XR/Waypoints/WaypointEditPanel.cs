/*
 * Adapts the base waypoint edit panel to the XR rig: the pointer's UI state and position come from
 * the gaze manager's pointer ray, and trigger releases on the primary controller drive the panel's
 * pointer action.
 */
using System;
using Solrelia.OpenXR;
using UnityEngine;
using XR.Player;

namespace XR.Waypoints
{
	public class WaypointEditPanel : WaypointEditPanelBase
	{
		protected override IPlayerManager PlayerManager => IRPlayerManager.Instance;

		protected override bool IsPointerOnUI => GazeManager.Instance.PointerRay.IsOnUI;
		protected override Vector3 PointerPosition => GazeManager.Instance.PointerRay.Position;

		protected override void SetGestureEvent(Action pointerTriggerReleased) => GestureManager.Instance.PrimaryControllerGestureHandler.TriggerReleased += pointerTriggerReleased;

		protected override void ReleaseGestureEvent(Action pointerTriggerReleased) => GestureManager.Instance.PrimaryControllerGestureHandler.TriggerReleased -= pointerTriggerReleased;
	}
}
