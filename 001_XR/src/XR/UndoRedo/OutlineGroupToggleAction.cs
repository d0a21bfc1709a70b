/*
 * Records switching the outline of an assembly group on or off. Redo applies the recorded state,
 * and Undo applies its opposite through ChangeGroupOutlineVisibility.
 */
using XR.ProductStructure;
using System;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	internal class OutlineGroupToggleAction : BaseUndoAction
	{
		private readonly Guid _assemblyId;
		private readonly bool _isOn;

		public OutlineGroupToggleAction(Guid assemblyId, bool isOn, string nodeName)
		{
			_assemblyId = assemblyId;
			_isOn = isOn;
			// The short label follows the new state, for example "Outline Group On".
			ShortDescription = "Outline Group " + (isOn ? "On" : "Off");
			DetailText = nodeName;
		}

		public override string ShortDescription { get; }

		public override string DetailText { get; }

		/// <summary>
		/// Redo the Outline toggle action
		/// </summary>
		public override Task Redo()
		{
			BaseProductStructureManager.Instance.ChangeGroupOutlineVisibility(_assemblyId, _isOn);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the Outline toggle action
		/// </summary>
		public override Task Undo()
		{
			// No earlier state is saved. Undo simply negates the recorded one, which assumes the
			// group was in the opposite state beforehand.
			BaseProductStructureManager.Instance.ChangeGroupOutlineVisibility(_assemblyId, !_isOn);
			return Task.CompletedTask;
		}
	}
}
