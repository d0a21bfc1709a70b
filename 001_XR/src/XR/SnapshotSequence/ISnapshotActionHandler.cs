namespace XR.SnapshotSequence
{

    /// <summary>
    /// Handles requests and actions for local and multi-user views of snapshot externals UI (s1/2/3/4/5/Annotations/ShowAll/HideAll/NextPrevious)
    /// </summary>
    public interface ISnapshotActionHandler
    {
        /// <summary>
        /// isError marks that the handler was switched off because of an error.
        /// </summary>
        void SetActiveState(bool isActive, bool isError = false);
        void HandleActionHome();
        /// <summary>
        /// The stage is an int index.
        /// </summary>
        void HandleActionShowStage(int stage);
        void HandleActionAnnotations(bool isOn);
        void HandleActionShowAll(bool isOn);
        void HandleActionHideAll(bool isOn);
    }
}
