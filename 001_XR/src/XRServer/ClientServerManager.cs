/*
 * Holds a single process-wide instance that passes verbosity, behaviour creation and behaviour
 * type lookups on to an IClientServer implementation. CreateInstance must be called before
 * Instance is used, and calling it again swaps the implementation.
 */
using UnityEngine;
using XRRemoteNetworking;

namespace XRServer
{
    /// <summary>
    /// Serves as an entry point into both client-sided and server-sided functionality
    /// </summary>
    public class ClientServerManager
    {
        public static ClientServerManager Instance { get; private set; }

        private IClientServer _implementation;

        private ClientServerManager(IClientServer implementation)
        {
            Debug.Log("Created ClientServerManager");
            _implementation = implementation;
        }

        public static void CreateInstance(IClientServer implementation)
        {
            if (Instance == null)
            {
                Instance = new ClientServerManager(implementation);
            } else
            {
                // Keeps the same instance, so held references stay valid while later calls use the
                // new implementation.
                Instance._implementation = implementation;
            }
        }

        public bool IsVerbose => _implementation.IsVerbose;

        public T CreateBehaviour<T>(Unity.Netcode.NetworkBehaviour owner)
        {
            return _implementation.CreateBehaviour<T>(owner);
        }

        public System.Type GetBehaviourType(NetworkedActionType actionType)
        {
            return _implementation.GetNetworkBehaviour(actionType);
        }
    }
}
