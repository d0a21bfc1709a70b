/*
 * Undo action for a pose reset that records local position, rotation and uniform scale before and
 * after, all fixed at construction. Undo applies the before set and redo the after set to the
 * transform from UndoHelper. It has no SetRedoData and no network call.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
    public class VisualisationResetAction : BaseUndoAction, IUndoPosition
    {
        public override string ShortDescription => "Reset Position";
        public override string DetailText => "Reset the model position";
        
        private readonly Vector3 _undoPosition;
        private readonly Quaternion _undoRotation;
        private readonly float _undoScale;
        private readonly Vector3 _redoPosition;
        private readonly Quaternion _redoRotation;
        private readonly float _redoScale;

        public VisualisationResetAction(Vector3 undoPosition, Quaternion undoRotation, float undoScale, Vector3 redoPosition, Quaternion redoRotation, float redoScale)
        {
            _undoPosition = undoPosition;
            _undoRotation = undoRotation;
            _undoScale = undoScale;
            _redoPosition = redoPosition;
            _redoRotation = redoRotation;
            _redoScale = redoScale;
        }
        
        public Vector3 UndoPosition => _undoPosition;

        public override Task Undo()
        {
            var trans = UndoHelper.ModelTransform;
            // Position and rotation are set in one call, then scale is applied uniformly; for
            // example, 1.5 gives (1.5, 1.5, 1.5).
            trans.SetLocalPositionAndRotation(_undoPosition, _undoRotation);
            trans.localScale = Vector3.one * _undoScale;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            var trans = UndoHelper.ModelTransform;
            trans.SetLocalPositionAndRotation(_redoPosition, _redoRotation);
            trans.localScale = Vector3.one * _redoScale;
            return Task.CompletedTask;
        }
    }
}
