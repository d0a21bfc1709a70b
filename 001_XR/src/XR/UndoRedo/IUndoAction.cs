using System.Threading.Tasks;

namespace XR.UndoRedo
{
    /// <summary>
    /// Generic undo action interface for all undo and redo actions,
    /// excepting UndoRedoAllActions which have their own system-level access which don't need to exist as interface implementations
    /// </summary>
    public interface IUndoAction
    {
        /// <summary>
        /// Short descriptive title suitable for undo action panel item heading
        /// </summary>
        string ShortDescription { get; }
        /// <summary>
        /// Detailed description text suitable for undo action panel item content
        /// </summary>
        string DetailText { get; }
        /// <summary>
        /// Flagged as true for very destructive actions that we want to ask for confirmation before invoking an undo action in our islands UI panel
        /// </summary>
        bool IsConfirmationRequired { get; }
        /// <summary>
        /// AsyncTask-driven synchronous method for undoing an action unit by unit in the undo stack
        /// </summary>
        Task Undo();
        /// <summary>
        /// AsyncTask-driven synchronous method for redoing an action unit by unit in the redo stack
        /// </summary>
        Task Redo();
    }
}
