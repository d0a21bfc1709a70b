/*
 * Undo action for a position reset that takes both local positions at construction and writes one
 * of them to the model's localPosition on undo or redo, leaving rotation and scale untouched.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
    public class VisualisationResetPositionAction : BaseUndoAction, IUndoPosition
    {
        public override string ShortDescription => "Reset Position";
        public override string DetailText => "Reset the model position";
        
        private readonly Vector3 _undoPosition;
        private readonly Vector3 _redoPosition;

        public VisualisationResetPositionAction(Vector3 undoPosition, Vector3 redoPosition)
        {
            _undoPosition = undoPosition;
            _redoPosition = redoPosition;
        }
        
        public Vector3 UndoPosition => _undoPosition;

        public override Task Undo()
        {
            UndoHelper.ModelTransform.localPosition = _undoPosition;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.localPosition = _redoPosition;
            return Task.CompletedTask;
        }
    }
}
