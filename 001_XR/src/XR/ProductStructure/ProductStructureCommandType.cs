/*
 * Product-structure command kinds, with None as 0 so an unset value means no command.
 */
namespace XR.ProductStructure
{
    public enum ProductStructureCommandType
    {
        None = 0,
        OutlineStateChange = 1,
        OutlineColour = 2,
        RemoveInstance = 3
    }
}
