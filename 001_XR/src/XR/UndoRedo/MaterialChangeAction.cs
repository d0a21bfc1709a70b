/*
 * Records a material change on one path: Redo applies the stored material properties with the
 * stored selection mode, and Undo asks the swap material manager to restore that path's material.
 * The first integer in the path gives the component id checked by ReferencesComponent. When the
 * undo manager replays a deleted component's changes, it skips this action if it finds a newer
 * reset-all-materials action first.
 */
using System.Threading.Tasks;
using XR.SwapMaterial;
using XR.Utility;

namespace XR.UndoRedo
{
    class MaterialChangeAction : BaseUndoAction, IComponentInstanceReferenceUndoAction
    {
        private readonly string _pathName;
        private readonly string _materialProperties;
        private readonly MaterialSelectionMode _selectionMode;
        private readonly int _componentId;
        public MaterialChangeAction(string pathName, string materialProperties, MaterialSelectionMode selectionMode)
        {
            _pathName = pathName;
            _materialProperties = materialProperties;
            _selectionMode = selectionMode;

            // The detail shows the text after the last ':', so "a:b:Mat" gives "Change material
            // Mat". With no ':', LastIndexOf returns -1 and the whole path is used.
            DetailText = "Change material " + pathName[(pathName.LastIndexOf(':') + 1)..];

            _componentId = StringExtensions.ExtractFirstInt(pathName);
        }

        public bool ReferencesComponent(int componentId)
        {
            return componentId == _componentId;
        }

        public override string ShortDescription => "Change Material";
        public override string DetailText { get; }

        public override Task Redo()
        {
            BaseSwapMaterialManager.Instance.ChangeMaterial(_pathName, _selectionMode, _materialProperties);

            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            BaseSwapMaterialManager.Instance.RestoreMaterial(_pathName, _selectionMode);

            return Task.CompletedTask;
        }
    }
}
