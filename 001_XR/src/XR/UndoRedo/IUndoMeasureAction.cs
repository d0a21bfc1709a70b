namespace XR.UndoRedo
{
    /// <summary>
    /// Marks the undo actions that add or delete measurements. When the redo of a component's changes
    /// meets a delete of all measurements, the measure actions behind it are skipped, since the delete
    /// already cleared what they made.
    /// </summary>
    public interface IUndoMeasureAction : IUndoAction
    {
    }
}
