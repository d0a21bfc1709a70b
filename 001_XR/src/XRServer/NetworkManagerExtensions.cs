using Unity.Netcode;

namespace XRServer
{
    /// <summary>
    /// Looks up connected clients on the server.
    /// </summary>
    public static class NetworkManagerExtensions
    {
        /// <summary>
        /// The connected client with this id, or null when no such client is connected. Only the
        /// server knows the connected clients.
        /// </summary>
        public static NetworkClient FindClient(this NetworkManager networkManager, ulong clientId)
        {
            if (networkManager == null || !networkManager.IsServer) return null;
            return networkManager.ConnectedClients.TryGetValue(clientId, out var client) ? client : null;
        }
    }
}
