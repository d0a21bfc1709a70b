using Unity.Netcode;

namespace XRServer
{
    /// <summary>
    /// Loading the session's model on the clients, once the server has set it.
    /// </summary>
    public partial class CADModelNetworkBehaviour
    {
        /// <summary>
        /// Every client loads the model and experience the server has just set.
        /// </summary>
        [ClientRpc]
        private void LoadModelClientRpc(ExperienceType expType, NGOString[] additionalExperienceIds, string modelId, string expId, bool useLayoutHeightOffset)
        {
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.LoadModelClientRpc({expType}, {modelId}, {expId}, {useLayoutHeightOffset}) [ID={OwnerClientId}]");
            }
            _cadModel.LoadModel(expType, additionalExperienceIds.ToArray(), modelId, expId, useLayoutHeightOffset);
        }
    }
}
