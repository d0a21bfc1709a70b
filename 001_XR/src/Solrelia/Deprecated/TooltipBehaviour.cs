/*
 * Shows a close-range tooltip on whichever gaze ray entered this UI element, and hides it again
 * when that ray exits.
 */
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrelia.Deprecated
{
	public class TooltipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler 
	{
		[SerializeField]
		bool isFollowingUser = true;

		[SerializeField]
		string tipText;

		private Selectable _selectable;

		public void OnPointerEnter(PointerEventData eventData)
		{
			GazeRayHandler gazeRayHandler = GazeManager.Instance.GetGazeRayForPointerEventData(eventData);
			// With no Selectable on the object the tip always shows; a Selectable that is not
			// interactable suppresses it.
			if (_selectable == null || _selectable.interactable)
			{
				GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, tipText, isFollowingUser);
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			GazeRayHandler gazeRayHandler = GazeManager.Instance.GetGazeRayForPointerEventData(eventData);
			// This hides the tip without any check, so a tip that was suppressed on enter still
			// gets a hide call.
			GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
		}

		void Awake()
		{
			_selectable = GetComponent<Selectable>();
		}
	}
}
