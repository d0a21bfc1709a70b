/*
 * Extends the per-instance update of BaseMultiModelMoveAction. It first repositions the
 * alternative models of the instance's original component model, then lets the base update the
 * instance, then asks NavigationManager to update meshes from the instance's transform.
 */
using UnityEngine;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
    public class MultiModelMoveAction : BaseMultiModelMoveAction
    {
        public MultiModelMoveAction(UndoRedoModelStruct[] modelStructs, bool redoIncluded = false)
            : base(modelStructs, redoIncluded)
        {
            // ignore
        }

        protected override void UpdateInstance(ComponentInstance instance)
        {
            if (instance.OriginalComponentModel != null)
            {
                instance.OriginalComponentModel.RepositionAlternativeComponentModels();
            }

            base.UpdateInstance(instance);

            // move the meshes
            if (NavigationManager.Instance)
            {
                // This comes after the base update, so the meshes are built from the instance
                // transform as that update leaves it.
                NavigationManager.Instance.ModifyMeshes(instance.transform, instance.transform);
            }
        }
    }
}
