using UnityEngine;
using UnityEngine.UI;
using XR.UI;
using TMPro;
using Tallafen.Guides.Comments;

namespace Tallafen.Guides.UI
{
	/// <summary>
	/// The panel showing the various camera systems available in the current mode.
	/// </summary>
	public class CameraSystemPanel : GuidesBasePanel
	{
        public RawImage Image { get { return _image; } }

        [Header("Camera System")]
		[SerializeField]
		private CameraSystem _camSystem;
		[SerializeField]
		private RawImage _image;
		[SerializeField]
		private Toggle _cameraVisibilityToggle;

		public override void Initialise()
		{
			// Without notify, so starting up does not call SetCameraVisibility before the camera
			// system is ready.
			_cameraVisibilityToggle.SetIsOnWithoutNotify(true);
			base.Initialise();
		}

		/// <summary>
		/// Called when the 3D camera visibility toggle is switched.
		/// </summary>
		/// <param name="isOn"></param>
		public void OnCameraVisibilityTogglePressed(bool isOn)
		{
			_camSystem.SetCameraVisibility(isOn);
		}

		/// <summary>
		/// Closes the panel (inherited method)
		/// </summary>
		public override void ClosePanel()
		{
			// Closing also marks the panel as unavailable and hides the camera system itself, not
			// only the panel.
			SetPanelIsShowing(false);
			SetPanelIsAvailable(false);
			_camSystem.HideCameraSystem();
		}

		/// <summary>
		/// Shows the panel (inherited method).
		/// </summary>
		/// <param name="enabled"></param>
		public override void SetPanelIsShowing(bool enabled)
		{
			this.gameObject.SetActive(enabled);
			_isShowing = enabled;
			// In VR the panel moves to the shared spawn point each time it is shown; on desktop it
			// stays where it is.
			if (enabled && PlatformHandler.IsVR)
				transform.position = GuidesUI.Instance.PanelSpawnPosition;
		}

		/// <summary>
		/// Sets the available boolean (inherited method)
		/// </summary>
		/// <param name="available"></param>
		public override void SetPanelIsAvailable(bool available)
		{
			_isAvailable = available;
			// A panel that becomes unavailable is always hidden too.
			if (!_isAvailable)
				SetPanelIsShowing(false);
		}
	}
}
