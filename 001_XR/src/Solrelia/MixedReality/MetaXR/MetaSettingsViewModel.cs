/*
 * Settings panel for Meta mixed reality. ShowUI activates each listed GameObject. SetARPlaneMode
 * passes the toggle value to MetaDeviceManager.SetPlaneVisibility. SetMixedRealityUI dims the
 * mixed reality settings group when it is off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.MixedReality.MetaXR
{
	public class MetaSettingsViewModel : MonoBehaviour
	{
		[Header("UI Elements")]
		[SerializeField] private List<GameObject> _uiToShow = new List<GameObject>();

		[SerializeField] private CanvasGroup _mixedRealitySettings;
		[SerializeField] private Toggle _arPlanesToggle;

		private MixedRealityManager _mixedRealityManager;
		private MetaDeviceManager _metaDeviceManager;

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

		public void EnableMetaScene()
		{
		}

		public void DisableMetaScene()
		{
		}

		public void SetARPlaneMode(bool isOn)
		{
			_metaDeviceManager.SetPlaneVisibility(isOn);
		}

		private void SetMixedRealityUI(bool isOn)
		{
			// Alpha is 1 when on and 0.2 when off, and interactable matches, so the settings stay
			// faintly visible but cannot be changed while off.
			_mixedRealitySettings.alpha = isOn ? 1 : 0.2f;
			_mixedRealitySettings.interactable = isOn;
		}
	}
}
