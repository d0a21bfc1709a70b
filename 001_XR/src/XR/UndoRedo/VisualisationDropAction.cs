/*
 * Records dropping the model to the floor as two world positions. Undo puts
 * UndoHelper.ModelTransform back at the start position, and Redo moves it to the end position.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
	public class VisualisationDropAction : BaseUndoAction, IUndoPosition
	{
		private readonly Vector3 _undoPosition;
		private readonly Vector3 _redoPosition;

		public VisualisationDropAction(Vector3 startPosition, Vector3 endPosition)
		{
			_undoPosition = startPosition;
			_redoPosition = endPosition;
		}

		/// <summary>
		/// Exposes the start position so other code can read where the model was before the drop.
		/// </summary>
		public Vector3 UndoPosition => _undoPosition;

		public override string ShortDescription => "Drop";

		public override string DetailText => "Drop to floor";

		/// <summary>
		/// Undo the drop action
		/// </summary>
		public override Task Undo()
		{
			// This sets the world position, not localPosition. Rotation is left unchanged.
			UndoHelper.ModelTransform.position = _undoPosition;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Redo the drop action
		/// </summary>
		public override Task Redo()
		{
			UndoHelper.ModelTransform.position = _redoPosition;
			return Task.CompletedTask;
		}
	}
}
