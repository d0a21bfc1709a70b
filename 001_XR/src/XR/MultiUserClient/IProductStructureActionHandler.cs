namespace XR.MultiUserClient
{
    /// <summary>
    /// Handles requests to network and apply product structure changes (such as outlines).
    /// </summary>
    public interface IProductStructureActionHandler
    {
        void SetActiveState(bool isActive);
        /// <summary>
        /// Called once late-join state has been applied, so later updates are not mixed with the
        /// catch-up data.
        /// </summary>
        void ProcessedLateJoinState();
        void SetOutlineState(int instanceId, string path, bool visibility);
        /// <summary>
        /// The colour goes as a serialized string here; the listener takes a Color instead.
        /// </summary>
        void SetOutlineColour(int instanceId, string path, string colourProperties);
    }
}
