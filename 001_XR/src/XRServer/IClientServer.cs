using System;
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    public interface IClientServer
    {
        /// <summary>
        /// Application logging level, print verbose network logging messages
        /// </summary>
        bool IsVerbose { get; }
        /// <summary>
        /// Creates a behaviour of type T owned by the given network behaviour.
        /// </summary>
        T CreateBehaviour<T>(NetworkBehaviour owner);
        /// <summary>
        /// Maps an action type to the network behaviour type that carries it.
        /// </summary>
        Type GetNetworkBehaviour(NetworkedActionType actionType);
    }
}
