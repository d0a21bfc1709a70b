/*
 * Turns a planar passthrough underlay on or off through the VIVE OpenXR passthrough API, keeping
 * the created handle and an on/off flag so a request matching the current state returns at once.
 */
using UnityEngine;
using VIVE.OpenXR;
using VIVE.OpenXR.CompositionLayer;
using VIVE.OpenXR.Passthrough;

namespace Solrelia.MixedReality.FocusXR
{
	public class FocusDeviceManager : MonoBehaviour
	{
		private XrPassthroughHTC _passthrough;
		private bool _isPassthroughOn;

		public void SetMixedRealityState(bool isPassthroughOn)
		{
			if (isPassthroughOn == _isPassthroughOn) return;
			_isPassthroughOn = isPassthroughOn;

			if (isPassthroughOn)
			{
				var result = PassthroughAPI.CreatePlanarPassthrough(out _passthrough, LayerType.Underlay, null, 1f);
				if(result != XrResult.XR_SUCCESS )
				{
					Debug.Log($"Failed to set Passthrough: {result}");
					// Clearing the flag lets a later call with true try creation again instead of
					// returning early.
					_isPassthroughOn = false;
				}
			}
			else
			{
				var result = PassthroughAPI.DestroyPassthrough(_passthrough);
			}
		}
	}
}
