/*
 * Kinds of material swap action, numbered explicitly, with None as zero and the default.
 */
namespace XR.General
{
    public enum SwapMaterialType
    {
        None = 0,
        ResetMaterials = 1,
        ResetMaterial = 2,
        ChangeMaterial = 3,
        ChangeConfiguration = 4,
        RemoveChanges = 5
    }
}
