/*
 * Opens the placed comment's pop-up when gaze enters and closes it when gaze leaves. The base
 * class's hooks also route a draggable annotation's PointerExitedPanel event to the same close.
 */
using XR.General;
using XR.Utility;

namespace XR.Comments
{
	public class PlacedCommentPopUpHandler : BasePlacedCommentPopUpHandler, IGazeEnterExitHandler
	{
		public void OnGazeEnter(IGazeRay gazeRay)
		{
			PopUpOpen();
		}

		public void OnGazeExit(IGazeRay gazeRay)
		{
			PopUpClose();
		}

		public string GetName()
		{
			return name;
		}

		protected override void RemovePointerExit(DraggableAnnotationHandler draggableAnnotationHandler)
		{
			draggableAnnotationHandler.PointerExitedPanel -= OnGazeExit;
		}

		protected override void SubscribeToPointerExit(DraggableAnnotationHandler draggableAnnotationHandler)
		{
			draggableAnnotationHandler.PointerExitedPanel += OnGazeExit;
		}
	}
}
