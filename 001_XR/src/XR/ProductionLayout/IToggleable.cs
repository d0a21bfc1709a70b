/*
 * Toggle takes no argument, so the implementer tracks its own current state.
 */
namespace XR.ProductionLayout
{
    public interface IToggleable
    {
        void Toggle();
    }
}
