// Stand-in for Netcode for GameObjects' NetworkTransport and the Unity Transport (UTP) component: the
// address and port a client connects to or a server listens on, and the connection attempt settings.
// Nothing is sent over the wire: NetworkManager connects a client only to a server in this process.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        public virtual bool IsSupported => true;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        /// <summary>Time to wait for the server's answer to one connection attempt.</summary>
        public int ConnectTimeoutMS = 1000;
        /// <summary>Attempts before a client gives up connecting.</summary>
        public int MaxConnectAttempts = 60;

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = null };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }
    }
}
