/*
 * Undo and redo action for a single instance. After the base class has restored the stored pose,
 * it asks NavigationManager to update the meshes for that instance. The instance's transform is
 * looked up by id through UndoManager on every undo or redo rather than being held by the action.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
    public class MoveAction : MoveActionBase
    {
        public MoveAction(int instanceId, Vector3 position, Quaternion rotation)
            : base(instanceId, position, rotation)
        {
            // ignore
        }

        public MoveAction(int instanceId, Vector3 position, Quaternion rotation, Vector3 redoPosition, Quaternion redoRotation)
            : base(instanceId, position, rotation, redoPosition, redoRotation)
        {
            // ignore
        }

        public override async Task Undo()
        {
            await base.Undo();
            // The mesh update runs only after the base await completes, so it works from the
            // transform as restored.
            ModifyMeshes();
        }

        public override async Task Redo()
        {
            await base.Redo();
            ModifyMeshes();
        }

        private void ModifyMeshes()
        {
            // move the meshes
            Transform instanceTransform = UndoManager.Instance.GetTransform(_instanceId);
            // The update is skipped if the lookup gives no transform or NavigationManager.Instance
            // tests false. The same transform is passed as both arguments.
            if (instanceTransform != null && instanceTransform.gameObject != null && NavigationManager.Instance)
            {
                NavigationManager.Instance.ModifyMeshes(instanceTransform, instanceTransform);
            }
        }
    }
}
