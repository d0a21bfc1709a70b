/*
 * Adds nothing to BaseUndoHistoryRow. The history panel controller instantiates and reuses it as
 * its row type.
 */
namespace XR.UndoRedo
{
    public class UndoHistoryRow : BaseUndoHistoryRow
    {
    }
}
