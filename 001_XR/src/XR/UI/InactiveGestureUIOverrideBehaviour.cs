/*
 * Flags a gaze ray as hovering over this selectable UI element. Pointer enter sets the ray's
 * IsHoveredOverInactiveGestureUIOverride and pointer exit clears it. Only the pointer and menu
 * rays are tracked, so events from other rays change nothing. Disabling the component clears the
 * flag on both rays, whichever one was hovering, even if another element had set it.
 */
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.UI
{
	[RequireComponent(typeof(Selectable))]
	public class InactiveGestureUIOverrideBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public void OnPointerEnter(PointerEventData eventData)
		{
			GazeRayHandler gazeRayHandler = GazeManager.Instance.GetGazeRayForPointerEventData( eventData );

			if (gazeRayHandler == GazeManager.Instance.PointerRay)
			{
				GazeManager.Instance.PointerRay.IsHoveredOverInactiveGestureUIOverride = true;
			}
			else if (gazeRayHandler == GazeManager.Instance.MenuRay)
			{
				GazeManager.Instance.MenuRay.IsHoveredOverInactiveGestureUIOverride = true;
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			GazeRayHandler gazeRayHandler = GazeManager.Instance.GetGazeRayForPointerEventData( eventData );

			if (gazeRayHandler == GazeManager.Instance.PointerRay)
			{
				GazeManager.Instance.PointerRay.IsHoveredOverInactiveGestureUIOverride = false;
			}
			else if (gazeRayHandler == GazeManager.Instance.MenuRay)
			{
				GazeManager.Instance.MenuRay.IsHoveredOverInactiveGestureUIOverride = false;
			}
		}
		
		private void OnDisable()
		{
			GazeManager.Instance.PointerRay.IsHoveredOverInactiveGestureUIOverride = false;
			GazeManager.Instance.MenuRay.IsHoveredOverInactiveGestureUIOverride = false;
		}
	}
}
