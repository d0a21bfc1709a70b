using XR.ProductionLayout;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	public class UnlockAction : BaseUndoAction
	{
		private readonly int _instanceId;

		public UnlockAction(int instanceId)
		{
			_instanceId = instanceId;
			// The label is read at construction; this throws if no component exists for the id.
			DetailText = BaseComponentManagerBase.Instance.GetComponentForInstance(_instanceId).CadFile.Name;
		}

		public override string ShortDescription => "Unlock Component";

		public override string DetailText { get; }

		/// <summary>
		/// Undo the unlock component action, as lock
		/// </summary>
		public override Task Undo()
		{
			// Undo relocks the component and redo unlocks it again.
			LayoutBehaviour.Instance.ComponentLocked(_instanceId);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Redo the unlock component action
		/// </summary>
		public override Task Redo()
		{
			LayoutBehaviour.Instance.ComponentUnlocked(_instanceId);
			return Task.CompletedTask;
		}
	}
}
