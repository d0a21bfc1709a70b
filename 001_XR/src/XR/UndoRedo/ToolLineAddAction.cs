/*
 * Records a drawn line by its instance number and segment data. Redo rebuilds the line from that
 * data, and Undo removes the line through DrawMeshLineManager.
 */
using MeshLineRenderer;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
	internal class ToolLineAddAction : BaseUndoAction
	{
		private readonly int _lineInstance;
		private readonly Vector3[][] _segmentData;

		public ToolLineAddAction(int lineInstance, Vector3[][] segmentData)
		{
			_lineInstance = lineInstance;
			_segmentData = segmentData;
			// The label is the x of the second point in the first segment, cast to int and then to
			// LineType. segmentData therefore needs at least one segment holding two points, or
			// the constructor throws.
			DetailText = $"{(LineType)(int)segmentData[0][1].x}";
		}

		public override string ShortDescription => "Draw";

		public override string DetailText { get; }

		/// <summary>
		/// Redo the line add action
		/// </summary>
		public override Task Redo()
		{
			DrawMeshLineManager.Instance.CreateLineFromSegmentData(_lineInstance, _segmentData);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the line add action
		/// </summary>
		public override Task Undo()
		{
			DrawMeshLineManager.Instance.RemoveAndForgetLine(_lineInstance);
			return Task.CompletedTask;
		}
	}
}
