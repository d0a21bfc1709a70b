/*
 * Targets the main camera and uses a 0.03 offset distance while the pointer ray is on UI.
 */
using UnityEngine;

namespace XR.General
{
	public class LookAtCamera : BaseLookAtCamera
	{
		protected override float OffsetDistance =>
			Solrelia.OpenXR.GazeManager.Instance.PointerRay.IsOnUI ? .03f : base.OffsetDistance;

		protected override void Start()
		{
			base.Start();
			_camera = Camera.main.transform;
		}
	}
}
