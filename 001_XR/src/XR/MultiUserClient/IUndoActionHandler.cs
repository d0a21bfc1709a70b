using XR.UndoRedo;

namespace XR.MultiUserClient
{
    /// <summary>
    /// IUndoActionHandler must handle the networking aspect of an undo action before it can be applied to a session
    /// </summary>
    public interface IUndoActionHandler
    {
        /// <summary>
        /// The flag says whether the action is sent as a redo rather than a fresh action.
        /// </summary>
        void NetworkedAction(IUndoAction undoAction, bool isRedoAction);
        void NetworkedUndo();
        void NetworkedRedo();
        /// <summary>
        /// Undoes the whole stack in one call instead of one step at a time.
        /// </summary>
        void NetworkedUndoAll();
    }
}
