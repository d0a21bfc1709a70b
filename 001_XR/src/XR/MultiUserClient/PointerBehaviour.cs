/*
 * Drives the local user's networked laser pointer from the gaze manager's rays, updating only when
 * this client owns the pointer's network behaviour.
 */
using Solrelia.OpenXR;
using UnityEngine;
using XRServer;

namespace XR.MultiUserClient
{
	public class PointerBehaviour : BasePointerBehaviour
	{
		private GazeManager _gazeManager;

		public override void SetLaserVisualState(LaserVisualState laserVisualState)
		{
			base.SetLaserVisualState(laserVisualState);

			// The cursor shows only in the FullGaze and PartialLaser states.
			var isCursorActive = laserVisualState == LaserVisualState.FullGaze || laserVisualState == LaserVisualState.PartialLaser;

			cursor.gameObject.SetActive(isCursorActive);
		}

		public void LinkNetworkBehaviour(PointerNetworkBehaviour pointerNetworkBehaviour)
		{
			_pointerNetworkBehaviour = pointerNetworkBehaviour;
		}

		protected override bool CanUpdatePointer
		{
			get
			{
				return base.CanUpdatePointer && _pointerNetworkBehaviour.IsOwner;
			}
		}

		protected override bool GetPointerData(out Vector3 origin, out Vector3 orientation, out float length)
		{
			// The primary pointer follows the pointer ray and any other pointer follows the menu
			// ray.
			var gaze = _pointerNetworkBehaviour.IsPrimaryPointer.Value ? _gazeManager.PointerRay : _gazeManager.MenuRay;

			origin = gaze.Origin;
			orientation = gaze.GazeOrientation;
			length = gaze.Distance;

			return true;
		}

		protected override void Start()
		{
			// Both fields are assigned before base.Start is called.
			_gazeManager = GazeManager.Instance;
			_networkTransform = transform;
			base.Start();
		}
	}
}
