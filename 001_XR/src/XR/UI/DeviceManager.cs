using UnityEngine;
using Unity.XR.CoreUtils;

namespace XR.General
{
	/// <summary>
	/// Global device manager implementation for HMD specific display systems
	/// </summary>
	public class DeviceManager : BaseDeviceManager
	{
		[Header("XR Origin")]
		[SerializeField]
		private XROrigin _xrOrigin;

		/// <summary>
		/// Only records the requested mode; the XR Origin component applies it.
		/// </summary>
		public void SetXROriginTrackingMode( XROrigin.TrackingOriginMode newMode )
		{
			_xrOrigin.RequestedTrackingOriginMode = newMode;
		}
	}
}
