/*
 * Records a colour change for a whole outline group, identified by its assembly Guid. Redo and
 * Undo each send one of the two stored property strings to ChangeGroupOutlineColour. The node name
 * is used only as the label.
 */
using XR.ProductStructure;
using System;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	internal class OutlineGroupColourAction : BaseUndoAction
	{
		/// <summary>
		/// Redo and Undo both act on the group with this same Guid.
		/// </summary>
		private readonly Guid _assemblyId;
		private readonly string _redoColourProperties;
		private readonly string _undoColourProperties;

		public OutlineGroupColourAction(Guid assemblyId, string redoColourProperties, string undoColourProperties, string nodeName)
		{
			_assemblyId = assemblyId;
			_redoColourProperties = redoColourProperties;
			_undoColourProperties = undoColourProperties;
			DetailText = nodeName;
		}

		public override string ShortDescription => "Outline Group Colour";

		public override string DetailText { get; }

		/// <summary>
		/// Redo the outline colour action
		/// </summary>
		public override Task Redo()
		{
			BaseProductStructureManager.Instance.ChangeGroupOutlineColour(_assemblyId, _redoColourProperties);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the outline colour action
		/// </summary>
		public override Task Undo()
		{
			BaseProductStructureManager.Instance.ChangeGroupOutlineColour(_assemblyId, _undoColourProperties);
			return Task.CompletedTask;
		}
	}
}
