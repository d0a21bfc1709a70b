namespace XR.MultiUserClient
{
    /// <summary>
    ///  Handles requests to network and apply animation commands.
    /// </summary>
    public interface IAnimationActionHandler
    {
        /// <summary>
        /// Inactive handlers are switched off through this; the remaining calls expect it to be
        /// active.
        /// </summary>
        void SetActiveState(bool isActive);
        /// <summary>
        /// Command type is passed as a plain int, so sender and receiver must agree on its
        /// numbering.
        /// </summary>
        void NetworkedCommand(
            int instanceId,
            int animationCommandType,
            int frameNumber,
            bool loop
        );
        void ChangeAnimation(
            int instanceId,
            int animationDefinitionId,
            int animationId
        );

    }
}
