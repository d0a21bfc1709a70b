/*
 * Lets the user drag an annotation label with either the pointer ray or the menu ray. Hovering a
 * ray over the label subscribes that controller's trigger press. Pressing starts a drag and
 * subscribes the matching trigger release, and releasing ends the drag once the base class agrees.
 * After a short hold delay, each update projects the ray to the distance captured at grab time and
 * moves the text canvas by the change since the last frame. Handlers are removed on exit, on
 * release and in OnDestroy.
 */
using System;
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.General
{
	public class DraggableAnnotationHandler : BaseDraggableAnnotationHandler, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField]
		private CurvedUI.CurvedUISettings _curvedUISettings;

		/// <summary>
		/// Seconds after a trigger press during which DoUpdate leaves the label where it is.
		/// </summary>
		[SerializeField]
		private float _dragTimeThreshold = 0.1f;

		/// <summary>
		/// Ray length captured at grab time. Every later pointer position is taken at this same
		/// distance along the ray, not at whatever the ray currently hits.
		/// </summary>
		private float _pointerDistance;

		private Vector3 _initialPointerPosition;

		private Vector3 _initialGrabPoint;

		private Vector3 _currentGrabPoint;

		private GestureManager _gestureManager;

		/// <summary>
		/// Rays currently over the label. ExitHandler runs only when the last one leaves, so one
		/// ray leaving while the other still hovers keeps the hover state.
		/// </summary>
		private List<GazeRayHandler> _currentlyHoveringRayHandlers = new List<GazeRayHandler>();

		private GazeRayHandler _currentGazeRayHandler;

		private float _remainingDragThresholdTime;

		public Action<GazeRayHandler> PointerExitedPanel;

		#region MonoBehaviour Functions
		private void Awake()
		{
			BlockRaycasts( active: false );

			_textCanvas.gameObject.AddComponent<OverlayMenuReactBehaviour>();

			if( _annotationLineMesh != null )
			{
				_annotationLineMesh.gameObject.AddComponent<OverlayMenuReactBehaviour>();
			}

			if( _annotationLineEndTransform != null )
			{
				_annotationLineEndTransform.gameObject.AddComponent<OverlayMenuReactBehaviour>();
			}
		}

		private void Start()
		{
			_gestureManager = GestureManager.Instance;
			OnCurrentViewingCameraChanged( Camera.main );
			UpdateLabelRotation();
		}

		/// <summary>
		/// Clears the base hover and interaction flags and removes all four trigger handlers.
		/// Removing a delegate that was never added leaves the event unchanged, so this is harmless
		/// for handlers that were never subscribed.
		/// </summary>
		private void OnDestroy()
		{
			if( _annotationLineStartTransform != null && _annotationLineStartTransform.gameObject != null )
			{
				Destroy( _annotationLineStartTransform.gameObject );
			}

			_hoveredOver = false;
			_interactionActive = false;

			if( _gestureManager != null )
			{
				_gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerRayDraggableAnnotationStart;
				_gestureManager.SecondaryControllerGestureHandler.TriggerPressed -= MenuRayDraggableAnnotationStart;
				_gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= PointerRayDraggableAnnotationEnd;
				_gestureManager.SecondaryControllerGestureHandler.TriggerReleased -= MenuRayDraggableAnnotationEnd;
			}
		}
		#endregion

		#region Action Handlers
		public void OnPointerEnter( PointerEventData eventData )
		{
			// If the base class refuses the enter, no trigger is subscribed and the ray is not
			// tracked.
			if( EnterHandler() == false )
			{
				return;
			}

			GazeRayHandler gazeRayHandler = GazeManager.Instance.GetGazeRayForPointerEventData( eventData );

			// Only the pointer and menu rays get trigger subscriptions, but any other ray is still
			// added to the hover list.
			if( gazeRayHandler == GazeManager.Instance.PointerRay )
			{
				_gestureManager.PrimaryControllerGestureHandler.TriggerPressed += PointerRayDraggableAnnotationStart;
			}
			else if( gazeRayHandler == GazeManager.Instance.MenuRay )
			{
				_gestureManager.SecondaryControllerGestureHandler.TriggerPressed += MenuRayDraggableAnnotationStart;
			}

			_currentlyHoveringRayHandlers.Add( gazeRayHandler );
		}

		public void OnPointerExit( PointerEventData eventData )
		{
			if( CanExit() == false )
			{
				return;
			}

			GazeRayHandler gazeRayHandler = GazeManager.Instance.GetGazeRayForPointerEventData( eventData );

			if( gazeRayHandler == GazeManager.Instance.PointerRay )
			{
				_gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerRayDraggableAnnotationStart;
			}
			else if( gazeRayHandler == GazeManager.Instance.MenuRay )
			{
				_gestureManager.SecondaryControllerGestureHandler.TriggerPressed -= MenuRayDraggableAnnotationStart;
			}

			_currentlyHoveringRayHandlers.Remove( gazeRayHandler );

			// PointerExitedPanel fires only when the last hovering ray leaves, and it receives
			// that final ray.
			if( _currentlyHoveringRayHandlers.Count == 0 )
			{
				ExitHandler();
				PointerExitedPanel?.Invoke( gazeRayHandler );
			}
		}
		#endregion
		public void BlockRaycasts( bool active )
		{
			if( _curvedUISettings != null )
			{
				_curvedUISettings.BlocksRaycasts = active;
			}
		}

		private void PointerRayDraggableAnnotationStart()
		{
			// A press is ignored while a drag is already running or while the handler is blocked.
			if( _interactionActive == true || _isBlocked == true )
			{
				return;
			}

			ProcessDraggableAnnotationStart( GazeManager.Instance.PointerRay );
		}

		private void MenuRayDraggableAnnotationStart()
		{
			if( _interactionActive == true || _isBlocked == true )
			{
				return;
			}

			ProcessDraggableAnnotationStart( GazeManager.Instance.MenuRay );
		}

		/// <summary>
		/// The grab point and the initial pointer position are computed identically, as origin plus
		/// direction times the hit distance. They are stored separately so DoUpdate can measure
		/// pointer travel from the start of the drag. The release handler is subscribed only here,
		/// so a release that follows no press does nothing.
		/// </summary>
		private void ProcessDraggableAnnotationStart( GazeRayHandler gazeRayHandler )
		{
			base.ProcessDraggableAnnotationStart();

			_pointerDistance = gazeRayHandler.Distance;
			_remainingDragThresholdTime = _dragTimeThreshold;
			_initialGrabPoint = gazeRayHandler.Origin + ( gazeRayHandler.GazeDirection * _pointerDistance );
			_currentGrabPoint = _initialGrabPoint;
			_initialPointerPosition = gazeRayHandler.Origin + ( gazeRayHandler.GazeDirection * _pointerDistance );
			_currentGazeRayHandler = gazeRayHandler;

			if( gazeRayHandler == GazeManager.Instance.PointerRay )
			{
				_gestureManager.PrimaryControllerGestureHandler.TriggerReleased += PointerRayDraggableAnnotationEnd;
			}
			else if( gazeRayHandler == GazeManager.Instance.MenuRay )
			{
				_gestureManager.SecondaryControllerGestureHandler.TriggerReleased += MenuRayDraggableAnnotationEnd;
			}
		}

		private void PointerRayDraggableAnnotationEnd()
		{
			// The base decides whether the drag really ends. If it returns false, the release
			// handler stays subscribed and the current ray is kept.
			if( ProcessDraggableAnnotationEnd() == true )
			{
				_currentGazeRayHandler = null;
				_gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= PointerRayDraggableAnnotationEnd;
			}
		}

		private void MenuRayDraggableAnnotationEnd()
		{
			if( ProcessDraggableAnnotationEnd() == true )
			{
				_currentGazeRayHandler = null;
				_gestureManager.SecondaryControllerGestureHandler.TriggerReleased -= MenuRayDraggableAnnotationEnd;
			}
		}

		public override void MoveOffset( Vector3 movementValue, bool userMovement = true )
		{
			_textCanvas.gameObject.transform.position += movementValue;

			base.MoveOffset( movementValue, userMovement );
		}

		/// <summary>
		/// The grab point becomes initialGrab + (pointer - initialPointer), and the two initial
		/// values are equal, so it always equals the current pointer position. The canvas position
		/// cancels out of movementValue, leaving the new grab point minus the previous one. For
		/// example, a previous grab point of (0,1,2) and a pointer now at (0.1,1,2) move the canvas
		/// by (0.1,0,0).
		/// </summary>
		protected override void DoUpdate()
		{
			// The label stays still during the hold delay: at 0.1 s and 60 frames per second,
			// about six frames are skipped before it moves.
			if( _remainingDragThresholdTime > 0 )
			{
				_remainingDragThresholdTime -= Time.deltaTime;
				return;
			}

			_currentPointerPosition = _currentGazeRayHandler.Origin + ( _currentGazeRayHandler.GazeDirection * _pointerDistance );
			Vector3 oldGrabPoint = _currentGrabPoint;
			_currentGrabPoint = _initialGrabPoint + _currentPointerPosition - _initialPointerPosition;
			Vector3 oldDistance = oldGrabPoint - _textCanvas.position;
			Vector3 movementValue = _currentGrabPoint - _textCanvas.position - oldDistance;
			MoveOffset( movementValue, true );
		}

		protected override void DoLateUpdate()
		{
			RepositionTextCanvas();
		}
	}
}
