/*
 * Receiving side of animation sync, with calls keyed by component instance id.
 */
namespace XR.MultiUserClient
{
    public interface IAnimationActionListener
    {
        void SetActionHandler(IAnimationActionHandler handler);
        /// <summary>
        /// The frame number comes before the command type here, the reverse of
        /// IAnimationActionHandler.NetworkedCommand.
        /// </summary>
        void PlayAnimation(int instanceId, int frameNumber, int animationCommandType, bool loop);
        void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId);
        void RemoveAnimation(int instanceId);
    }
}
