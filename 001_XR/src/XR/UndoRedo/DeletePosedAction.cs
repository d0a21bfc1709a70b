/*
 * Records the removal of a posed manikin. Undo re-adds it by poseable name at the stored position
 * and rotation. Redo deletes it through the same async layout call used for ordinary components,
 * and the detail text is the poseable name.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
    public class DeletePosedAction : BaseUndoAction
    {
        private readonly int _instanceId;
        private readonly string _poseableName;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;
        /// <summary>
        /// Only Redo uses this flag, because PosedComponentAdded in Undo takes no such argument.
        /// </summary>
        private readonly bool _isComponent;

        public DeletePosedAction(int instanceId, string poseableName, Vector3 position, Quaternion rotation, bool isComponent)
        {
            _instanceId = instanceId;
            _poseableName = poseableName;
            _position = position;
            _rotation = rotation;
            _isComponent = isComponent;
        }

        public override string ShortDescription => "Remove Manikin";
        public override string DetailText => _poseableName;

        public override Task Undo()
        {
            LayoutBehaviour.Instance.PosedComponentAdded(_instanceId, _poseableName, _position, _rotation);

            return Task.CompletedTask;
        }

        public async override Task Redo()
        {
            await LayoutBehaviour.Instance.ComponentDeletedAsync(_instanceId, _isComponent);
        }
    }
}
