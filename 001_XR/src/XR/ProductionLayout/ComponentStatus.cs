/*
 * Change status of a layout component, with every member given an explicit integer value.
 */
namespace XR.ProductionLayout
{
    public enum ComponentStatus
    {
        New = 0,
        Moved = 1,
        Unchanged = 2,
        Exisiting = 3,
        Changed = 4,
        Added = 5,
        Deleted = 6,
        Temporary = 7
    }
}
