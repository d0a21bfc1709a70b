/*
 * Records an erased line with its segment data, so Undo can rebuild it under the same instance
 * number. Redo removes that line again.
 */
using MeshLineRenderer;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
	internal class ToolLineEraseAction : BaseUndoAction
	{
		private readonly int _lineInstance;
		private readonly Vector3[][] _segmentData;

		public ToolLineEraseAction(int lineInstance, Vector3[][] segmentData)
		{
			_lineInstance = lineInstance;
			_segmentData = segmentData;
			// The label is read the same way as for a drawn line: the first segment's second point
			// x, cast to LineType.
			DetailText = $"{(LineType)(int)segmentData[0][1].x}";
		}

		public override string ShortDescription => "Erase";

		public override string DetailText { get; }

		/// <summary>
		/// Redo the line erase action
		/// </summary>
		public override Task Redo()
		{
			DrawMeshLineManager.Instance.RemoveAndForgetLine(_lineInstance);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the line erase action
		/// </summary>
		public override Task Undo()
		{
			DrawMeshLineManager.Instance.CreateLineFromSegmentData(_lineInstance, _segmentData);
			return Task.CompletedTask;
		}
	}
}
