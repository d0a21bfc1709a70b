/*
 * Undo action for scaling the whole CAD model to full size. It stores the uniform scale before and
 * after, and undo or redo writes that value to all three axes of the model's local scale,
 * finishing synchronously.
 */
using System.Threading.Tasks;

namespace XR.UndoRedo
{
    public class VisualisationFullScaleAction : BaseUndoAction
    {
        public override string ShortDescription
        {
            get { return "Full Scale"; }
        }
        
        public override string DetailText
        {
            get { return "Scale the model to actual size"; }
        }

        private readonly float _originalScale;
        private readonly float _fullScale;

        public VisualisationFullScaleAction(float startScale, float endScale)
        {
            _originalScale = startScale;
            _fullScale = endScale;
        }

        public override Task Undo()
        {
            // Example: a stored 2 gives (2, 2, 2), which replaces any non-uniform scale the model
            // had.
            UndoHelper.ModelTransform.localScale = UnityEngine.Vector3.one * _originalScale;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.localScale = UnityEngine.Vector3.one * _fullScale;
            return Task.CompletedTask;
        }
    }
}
