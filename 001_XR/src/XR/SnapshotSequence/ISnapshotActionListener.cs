namespace XR.SnapshotSequence
{
    /// <summary>
    /// Interface to handle multi-user commands related to snapshot stage changes
    /// </summary>
    public interface ISnapshotActionListener
    {
        /// <summary>
        /// The handler must be set before snapshot calls can be forwarded.
        /// </summary>
        void SetActionHandler(ISnapshotActionHandler handler);
        void Home();
        /// <summary>
        /// Next and Back receive the stage that is the target of the move.
        /// </summary>
        void Next(int stage);
        void Back(int stage);
        void ShowStage(int stage);
        void Annotations(bool isOn);
        void ShowAll(bool isOn);
        void HideAll(bool isOn);
    }
}
