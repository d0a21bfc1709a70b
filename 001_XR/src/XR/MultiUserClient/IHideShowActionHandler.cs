namespace XR.MultiUserClient
{
    /// <summary>
    /// Handles requests to network and apply Hide/Show changes.
    /// </summary>
    public interface IHideShowActionHandler
    {
        /// <summary>
        /// Toggles whether this handler acts on visibility requests at all.
        /// </summary>
        void SetActiveState(bool isActive);
        /// <summary>
        /// Instances are addressed by name, not id, so names must match on every peer.
        /// </summary>
        void SetInstanceVisibility(bool visibility, string instanceName);
        void ShowAllInstances();
    }
}
