/*
 * Records ungrouping a node, identified by instance id and node name. Undo and Redo pass both
 * values to UngroupManager's UndoUngroup and RedoUngroup.
 */
using XR.Utility;
using System.Threading.Tasks;
using TS_Ungroup;

namespace XR.UndoRedo
{
	public class UngroupAction : BaseUndoAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly string _nodeName;

		public UngroupAction(int instanceId, string nodeName)
		{
			_instanceId = instanceId;
			_nodeName = nodeName;
		}

		public bool ReferencesComponent(int componentId)
		{
			// Unlike the name-based actions, this one compares the given id directly with the
			// stored instance id.
			return componentId == _instanceId;
		}

		public override string ShortDescription => "Ungroup";

		public override string DetailText => _nodeName;

		/// <summary>
		/// Undo the ungroup action, as a group
		/// </summary>
		public override Task Undo()
		{
			UngroupManager.Instance.UndoUngroup(_instanceId, _nodeName);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Redo the ungroup action
		/// </summary>
		public override Task Redo()
		{
			UngroupManager.Instance.RedoUngroup(_instanceId, _nodeName);
			return Task.CompletedTask;
		}
	}
}
