/*
 * When the alternate transform is enabled, the billboard looks at 2A - C, which is the point A +
 * (A - C). This makes it face along the line from the camera through the alternate transform.
 * Otherwise it uses the base behaviour.
 */
using UnityEngine;

namespace XR.General
{
	public class CameraFacingBillboard : CameraFacingBillboardBase
	{
		[SerializeField]
		private bool _useAlternateTransform;
		
		[SerializeField]
		private Transform _alternateTransform;
		public bool UseAlternateTransform
		{
			get => _useAlternateTransform;
			set => _useAlternateTransform = value;
		}

		protected override void LateUpdate()
		{
			if (_useAlternateTransform)
			{
				transform.LookAt(_alternateTransform.position * 2 - ( _camera as Component ).transform.position, Vector3.up);
			}
			else
			{
				base.LateUpdate();
			}
		}
	}
}
