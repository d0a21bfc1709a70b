/*
 * Records erasing every drawn line, keeping each line's instance number and segment data. Redo
 * erases all lines in one call, and Undo recreates them one at a time from the stored pairs.
 */
using MeshLineRenderer;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
	internal class ToolLineEraseAllAction : BaseUndoAction
	{
		private readonly (int lineInstance, Vector3[][] segmentData)[] _segmentData;

		public ToolLineEraseAllAction((int lineInstance, Vector3[][] segmentData)[] data)
		{
			_segmentData = data;
		}

		public override string ShortDescription => "Erase All";

		public override string DetailText => "remove all drawings";

		/// <summary>
		/// Redo the erase all line action
		/// </summary>
		public override Task Redo()
		{
			// The false argument is passed through to EraseLines unchanged.
			DrawMeshLineManager.Instance.EraseLines(false);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the erase all line action
		/// </summary>
		public override Task Undo()
		{
			// Lines are recreated in the order they were stored. An empty array restores nothing.
			foreach (var item in _segmentData)
			{
				var lineInstance = item.lineInstance;
				var segmentData = item.segmentData;

				DrawMeshLineManager.Instance.CreateLineFromSegmentData(lineInstance, segmentData);
			}
			return Task.CompletedTask;
		}
	}
}
