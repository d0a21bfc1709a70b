/*
 * Records a reset of every material: Redo resets them all again, passing false, and Undo hands the
 * stored string pairs to RestoreMaterials. It references no component, but the undo manager uses
 * its presence to skip older material changes when replaying a deleted component's history.
 */
using System.Threading.Tasks;
using XR.SwapMaterial;
using XR.Utility;

namespace XR.UndoRedo
{
    class MaterialResetAllAction : BaseUndoAction
    {
        private readonly (string, string)[] _resetMaterials;

        public MaterialResetAllAction((string, string)[] resetMaterials)
        {
            _resetMaterials = resetMaterials;
        }

        public override string ShortDescription => "Reset Materials";
        public override string DetailText => "Reset all materials";

        public override Task Redo()
        {
            BaseSwapMaterialManager.Instance.ResetAllMaterials(false);
            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            BaseSwapMaterialManager.Instance.RestoreMaterials(_resetMaterials);

           return Task.CompletedTask;
        }
    }
}
