namespace XR.MultiUserClient
{
    /// <summary>
    /// Remote User interface extends the IRemoteUserbase and implements additional client interfaces such as adding the networkId
    /// </summary>
    public interface IRemoteUser : IRemoteUserBase
    {
        /// <summary>
        /// Binds this remote user to its network client id.
        /// </summary>
        void SetNetworkID(ulong id);
    }
}
