/*
 * Adds nothing to BaseUndoActionIconManager and only gives it a concrete, non-abstract type.
 */
namespace XR.UndoRedo
{
    public class UndoActionIconManager : BaseUndoActionIconManager
    {
    }
}
