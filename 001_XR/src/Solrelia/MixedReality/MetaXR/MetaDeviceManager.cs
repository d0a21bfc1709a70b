/*
 * Singleton component for mixed reality on a Meta headset. In Awake the first instance registers
 * itself as Instance and disables both itself and the AR session, while any later instance logs an
 * error and removes itself. SetMixedRealityState enables or disables the AR camera manager and
 * passes the same state to the QR code manager. The plane visibility and availability setters have
 * empty bodies.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using XR.QRCodes;

namespace Solrelia.MixedReality.MetaXR
{
	public class MetaDeviceManager : MonoBehaviour
	{

		[SerializeField] private ARSession _arSession;
		[SerializeField] private ARCameraManager _cameraManager;
		[SerializeField] private ARPlaneManager _planeManager;

		[Header("Meta QR Code Tracking")]
		[SerializeField] private Transform _xrOrigin;
		[SerializeField] private QRCodeManager _qrCodeManager;

		[Header("Valid AR Planes")]
		[SerializeField] private PlaneClassifications _validClassificationsMask;

		public static MetaDeviceManager Instance { get; private set; }

		public bool PlaneVisibility { get; private set; }

		private bool _mixedRealityEnabled = false;

		public void SetMixedRealityState(bool state)
		{
			_mixedRealityEnabled = state;
			// The camera manager's enabled state follows the flag, so turning mixed reality off
			// stops that component until it is turned on again.
			_cameraManager.enabled = _mixedRealityEnabled;
			_qrCodeManager.SetMixedRealityState(state);
		}

		public void SetPlaneVisibility(bool visibility)
		{
			// no functionality yet.

		}

		public void SetARPlaneAvailability(bool available)
		{
			
		}

		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
				enabled = false;
				_arSession.enabled = false;
				return;
			}

			Debug.LogError("Duplicate MetaDeviceManager");
			// Destroy(this) removes only this component, so the duplicate's GameObject and its
			// other components remain.
			Destroy(this);
		}
	}
}
