/*
 * Undo action for turning the CAD model to a named view direction, storing the rotations before
 * and after. Its short and detail texts are built once in the constructor from the view value's
 * string form, for example "View Top" if the value prints as Top.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
    internal class VisualisationViewAction : BaseUndoAction
    {
        private readonly Quaternion _undoRotation;
        private readonly Quaternion _redoRotation;

        public VisualisationViewAction(Quaternion startRotation, Quaternion endRotation, CADModel.ViewDirection view)
        {
            _undoRotation = startRotation;
            _redoRotation = endRotation;
            ShortDescription = $"View {view}";
            DetailText = $"View the model from the {view}";
        }

        public override string ShortDescription { get; }

        public override string DetailText { get; }

        public override Task Undo()
        {
            // Writes rotation, which is world space, unlike the local values the other actions
            // set, so the result depends on the parent's rotation; position and scale are left as
            // they are.
            UndoHelper.ModelTransform.rotation = _undoRotation;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.rotation = _redoRotation;
            return Task.CompletedTask;
        }
    }
}
