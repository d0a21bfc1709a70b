/*
 * Records locking a component: Undo unlocks it and Redo locks it again through the layout
 * behaviour, by instance id. The detail text is the instance's CAD file name, read once in the
 * constructor, so the component must exist when the action is built.
 */
using System.Threading.Tasks;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
    public class LockAction : BaseUndoAction
    {
        private readonly int _instanceId;
        public LockAction(int instanceId)
        {
            _instanceId = instanceId;
            DetailText = BaseComponentManagerBase.Instance.GetComponentForInstance(_instanceId).CadFile.Name;
        }
        public override string ShortDescription => "Lock Component";
        public override string DetailText { get; }

        public override Task Undo()
        {
            LayoutBehaviour.Instance.ComponentUnlocked(_instanceId);

            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            LayoutBehaviour.Instance.ComponentLocked(_instanceId);

            return Task.CompletedTask;
        }
    }
}
