/*
 * Component categories in a layout, numbered explicitly from Scenery at 0.
 */
namespace XR.ProductionLayout
{
    public enum ComponentType
    {
        Scenery = 0,
        Movable = 1,
        Locked = 2,
        Rigid = 3
    }
}
