/*
 * Blocks dragging of the linked annotation while a pointer is over this object: entering sets the
 * handler's blocked state and exiting clears it. The local flag remembers the last state sent, so
 * disabling the object while it is hovered still clears the block.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;

namespace XR.UI
{
	public class DraggableAnnotationHandlerBlocker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField]
		private DraggableAnnotationHandler _draggableAnnotationHandler;

		private bool _draggableBlocked;

		public void OnPointerEnter( PointerEventData eventData )
		{
			SetDraggableBlockedState( draggableBlocked: true );
		}

		public void OnPointerExit( PointerEventData eventData )
		{
			SetDraggableBlockedState( draggableBlocked: false );
		}

		private void SetDraggableBlockedState( bool draggableBlocked )
		{
			if( _draggableAnnotationHandler != null )
			{
				_draggableBlocked = draggableBlocked;
				_draggableAnnotationHandler.SetDraggableBlockedState( _draggableBlocked );
			}
		}

		private void OnDisable()
		{
			if( _draggableBlocked == true )
			{
				SetDraggableBlockedState( draggableBlocked: false );
			}
		}
	}
}
