/*
 * Pose panel for a posable character. Dropdown selections go to the controller, and the controller
 * pushes its index back through EnsureCorrectDropdownItem. While a guide is loading, the panel
 * waits for GuidesManager, hides itself, and from then on is shown only in author mode.
 */
using System.Collections;
using Tallafen.Guides;
using TMPro;
using UnityEngine;

namespace XR.CharactersPosed
{
	public class PoseableUIManager : PoseableUIManagerBase
	{
		[SerializeField]
		private TMP_Dropdown _posesDropdown;

		private bool _isGuides;

		public void OnPoseDropdownValueChanged(int poseIndex)
		{
			if (_poseController != null)
			{
				_poseController.ChangePose(poseIndex);
			}
		}

		/// <summary>
		/// Assigns only when the value differs; in TMP_Dropdown, a changed value fires
		/// onValueChanged.
		/// </summary>
		public void EnsureCorrectDropdownItem(int index)
		{
			if (_posesDropdown.value != index)
			{
				_posesDropdown.value = index;
			}
		}

		public void Initialise(PoseController poseController)
		{
			_poseableUI.SetActive(true);
			InitialiseController(poseController);

			if (VRStart.Instance != null && VRStart.Instance.IsLoadingGuide)
			{
				StartCoroutine(AwaitGuideLoad());
			}
		}

		/// <summary>
		/// Checks every frame until GuidesManager exists; _isGuides records the subscription so
		/// OnDestroy removes it.
		/// </summary>
		private IEnumerator AwaitGuideLoad()
		{
			yield return new WaitUntil(() => GuidesManager.Instance != null);

			GuidesManager.Instance.OnModeChange += OnGuidesModeChange;
			gameObject.SetActive(false);
			_isGuides = true;
		}

		private void OnGuidesModeChange()
		{
			gameObject.SetActive(GuidesManager.Instance.IsAuthorMode);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (_isGuides)
			{
				GuidesManager.Instance.OnModeChange -= OnGuidesModeChange;
			}
		}
	}
}
