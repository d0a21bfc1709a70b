using System;

namespace XR.SnapshotSequence
{
    /// <summary>
    /// The manager of the snapshot sequence experience. It reports the loading of the sequence on the
    /// application's progress indicator and its errors on the application's error display.
    /// </summary>
    public class SnapshotSequenceManager : BaseSnapshotSequenceManager
    {
        protected override void ShowProgress(string message)
        {
            ApplicationManager.Instance.ProgressIndicator.ShowProgress(message);
        }

        protected override void SetProgress(float value)
        {
            ApplicationManager.Instance.ProgressIndicator.SetProgress(value);
        }

        protected override void ShowError(string message)
        {
            ApplicationManager.Instance.ErrorDisplay.ShowError("Snapshot Sequence Load Error", message);
        }

        protected override void SetErrorCloseAction(Action closeAction)
        {
            ApplicationManager.Instance.ErrorDisplay.SetCloseAction(closeAction);
        }
    }
}
