/*
 * Adds no members; all grouping behaviour comes from BaseGroupedComponent.
 */
namespace XR.ProductionLayout
{
    public class GroupedComponent : BaseGroupedComponent
    {
    }
}
