/*
 * Undo action for a scale reset holding the uniform scale before and after. Undo and redo set that
 * value on every axis of the model's local scale, for example 0.5 gives (0.5, 0.5, 0.5), and
 * finish synchronously.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
    public class VisualisationResetScaleAction : BaseUndoAction
    {
        public override string ShortDescription => "Reset Scale";
        public override string DetailText => "Reset the model scale";
        
        private readonly float _undoScale;
        private readonly float _redoScale;

        public VisualisationResetScaleAction(float startScale, float endScale)
        {
            _undoScale = startScale;
            _redoScale = endScale;
        }

        public override Task Undo()
        {
            UndoHelper.ModelTransform.localScale = Vector3.one * _undoScale;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.localScale = Vector3.one * _redoScale;
            return Task.CompletedTask;
        }
    }
}
