/*
 * Records switching one node's outline on or off, addressed by instance id and path name. Redo
 * applies the recorded state and Undo its opposite through ChangeOutlineVisibility. The first
 * number in the path name is kept as the component id that ReferencesComponent checks against.
 */
using XR.ProductStructure;
using XR.Utility;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	internal class OutlineToggleAction : BaseUndoAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly string _pathName;
		private readonly bool _isOn;
		private readonly int _componentId;

		public OutlineToggleAction(int instanceId, string pathName, bool isOn, string nodeName)
		{
			_instanceId = instanceId;
			_pathName = pathName;
			_isOn = isOn;
			ShortDescription = "Outline " + (isOn ? "On" : "Off");
			DetailText = nodeName;

			// The component id comes from the path name, not from the instance id passed in.
			_componentId = pathName.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentId;
		}

		public override string ShortDescription { get; }

		public override string DetailText { get; }

		/// <summary>
		/// Redo the Outline toggle action
		/// </summary>
		public override Task Redo()
		{
			BaseProductStructureManager.Instance.ChangeOutlineVisibility(_instanceId, _pathName, _isOn);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the Outline toggle action
		/// </summary>
		public override Task Undo()
		{
			// Undo negates _isOn instead of restoring a saved previous state.
			BaseProductStructureManager.Instance.ChangeOutlineVisibility(_instanceId, _pathName, !_isOn);
			return Task.CompletedTask;
		}
	}
}
