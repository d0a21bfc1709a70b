/*
 * Undo action for a rotation reset that holds both rotations as Euler angles in degrees rather
 * than quaternions and writes them to the model's localEulerAngles. Unity converts the angles to a
 * rotation on assignment, so reading them back may give different but equivalent values.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
    public class VisualisationResetRotationAction : BaseUndoAction
    {
        public override string ShortDescription => "Reset Rotation";
        public override string DetailText => "Reset the model Rotation";
        
        private readonly Vector3 _undoRotation;
        private readonly Vector3 _redoRotation;

        public VisualisationResetRotationAction(Vector3 undoRotation, Vector3 redoRotation)
        {
            _undoRotation = undoRotation;
            _redoRotation = redoRotation;
        }

        public override Task Undo()
        {
            UndoHelper.ModelTransform.localEulerAngles = _undoRotation;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.localEulerAngles = _redoRotation;
            return Task.CompletedTask;
        }
    }
}
