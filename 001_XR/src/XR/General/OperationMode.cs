/*
 * Session operating modes, each numbered explicitly so its integer value stays fixed.
 */
namespace XR.General
{
    public enum OperationMode 
    {
        Configuration = 0,
        SingleUser = 1,
        Collaborative = 2
    }
}
