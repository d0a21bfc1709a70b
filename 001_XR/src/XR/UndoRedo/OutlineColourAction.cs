/*
 * Records a change to one node's outline colour as two property strings, one for the new colour
 * and one for the old. Redo passes the first and Undo the second to
 * BaseProductStructureManager.ChangeOutlineColour, each with the same instance id and path name.
 */
using XR.ProductStructure;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	internal class OutlineColourAction : BaseUndoAction
	{
		private readonly int _instanceId;
		private readonly string _pathName;
		private readonly string _redoColourProperties;
		private readonly string _undoColourProperties;

		public OutlineColourAction(int instanceId, string pathName, string redoColourProperties, string undoColourProperties, string nodeName)
		{
			_instanceId = instanceId;
			_pathName = pathName;
			_redoColourProperties = redoColourProperties;
			_undoColourProperties = undoColourProperties;
			// An instance id of -1 labels the action "Default Colour" instead of using the node
			// name. The id is still passed on unchanged in both directions.
			DetailText = _instanceId == -1 ? "Default Colour" : nodeName;
		}

		public override string ShortDescription => "Outline Colour";

		public override string DetailText { get; }

		/// <summary>
		/// Redo the outline colour action
		/// </summary>
		public override Task Redo()
		{
			BaseProductStructureManager.Instance.ChangeOutlineColour(_instanceId, _pathName, _redoColourProperties);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the outline colour action
		/// </summary>
		public override Task Undo()
		{
			BaseProductStructureManager.Instance.ChangeOutlineColour(_instanceId, _pathName, _undoColourProperties);
			return Task.CompletedTask;
		}
	}
}
