/*
 * Settings panel for Varjo mixed reality. Show stores a close callback and activates the panel.
 * OnCloseButtonPressed hides the panel and then runs that callback. The near view, mixed reality,
 * distance and reflection handlers update the panel's own controls and pass each value to
 * VarjoManager. Turning a feature off dims its canvas group to 0.2 alpha and blocks interaction.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.MixedReality.VarjoXR
{
	public class VarjoSettingsViewModel : MonoBehaviour
	{
		[Header("UI Elements")]
		[SerializeField] private List<GameObject> _uiToShow = new List<GameObject>();

		[Header("Mixed Reality")]
		[SerializeField] private CanvasGroup _mixedRealitySettings;
		[SerializeField] private Toggle _reflectionsToggle;

		[Header("Near View")]
		[SerializeField] private Toggle _nearViewToggle;
		[SerializeField] private CanvasGroup _nearViewSettings;
		[SerializeField] private Slider _distanceSlider;
		[SerializeField] private TextMeshProUGUI _distanceText;

		private MixedRealityManager _mixedRealityManager;
		private VarjoManager _varjoManager;
		private System.Action _onCloseAction;

		/// <summary>
		/// Shows The Dynamic UI Panel; with respected Scenarios UI's components
		/// </summary>
		public void ShowUI()
		{
			foreach (var obj in _uiToShow)
			{
				obj.SetActive(true);
			}
		}

		public void Show(System.Action onCloseAction)
		{
			// The callback is kept until the next Show replaces it. It may be null, because the
			// close handler invokes it with ?.
			_onCloseAction = onCloseAction;
			gameObject.SetActive(true);
		}

		public void OnCloseButtonPressed()
		{
			this.gameObject.SetActive(false);
			_onCloseAction?.Invoke();
		}

		/// <summary>
		/// VarjoManager.SetNearView enables depth estimation when turned on. If mixed reality is
		/// off, it also starts pass-through rendering, and stops it again when turned off.
		/// </summary>
		public void SetNearViewMode(bool isOn)
		{
			// change appearance of UI
			SetNearViewModeUI(isOn);

			// set varjo near view distance mode
			_varjoManager.SetNearView(isOn);
		}

		public void SetMixedRealityMode(bool isOn)
		{
			// change the appearance of UI
			SetMixedRealityUI(isOn);

			// set varjo mixed reality mode
			_varjoManager.SetMixedReality(isOn);
		}


		public void OnViewDistanceChanged(float value)
		{
			// F2 gives two decimals, so a slider value of 0.5 shows as "0.50m". The value then
			// becomes the depth test far Z, which is the near view cutoff in metres.
			this._distanceText.text = $"{value:F2}m";
			_varjoManager.SetNearViewDistance(value);
		}

		public void SetRelections(bool isOn)
		{
			// VarjoManager starts or stops reflections only while the mixed reality manager
			// reports mixed reality in use. Otherwise it just stores the flag.
			_varjoManager.SetReflections(isOn);
		}

		private void SetNearViewModeUI(bool isOn)
		{
			_nearViewSettings.alpha = isOn ? 1 : 0.2f;
			_nearViewSettings.interactable = isOn;
		}

		private void SetMixedRealityUI(bool isOn)
		{
			_mixedRealitySettings.alpha = isOn ? 1 : 0.2f;
			_mixedRealitySettings.interactable = isOn;
		}

	}
}
