/*
 * Scene singleton that keeps connected clients by NetworkID and relays connect, disconnect and
 * host-change notifications to subscribers such as the user management panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.MultiUserClient;

public class MultiUserConnectionsManager : MonoBehaviour
{
    public static MultiUserConnectionsManager Instance;

    public Action SessionHostChanged;
    public Action<ClientNetworkBehaviour> UserConnected;
    public Action<ClientNetworkBehaviour> UserDisconnected;

    private Dictionary<ulong, ClientNetworkBehaviour> _connectedClientDict = new Dictionary<ulong, ClientNetworkBehaviour>();
    public ClientNetworkBehaviour GetClient(ulong clientID)
    {
        if (_connectedClientDict.ContainsKey(clientID))
        {
            return _connectedClientDict[clientID];
        }
        return null;
    }

    public Dictionary<ulong, ClientNetworkBehaviour> GetCurrentConnections()
    {
        // Returns the live dictionary, so later connects and disconnects show up in it.
        return _connectedClientDict;
    }

    public void ClientConnected(ClientNetworkBehaviour user)
    {
        // A repeated NetworkID keeps the first entry but still raises UserConnected.
        if (!_connectedClientDict.ContainsKey(user.NetworkID))
        {
            _connectedClientDict.Add(user.NetworkID, user);
        }

        UserConnected?.Invoke(user);
    }

    public void ClientDisconnected(ClientNetworkBehaviour user)
    {
        // Entries are removed only when the user still has a RemoteUser; UserDisconnected is
        // raised either way.
        if (user.RemoteUser != null && _connectedClientDict.ContainsKey(user.NetworkID))
        {
            _connectedClientDict.Remove(user.NetworkID);
        }

        UserDisconnected?.Invoke(user);
    }

    public void HostChanged()
    {
        SessionHostChanged?.Invoke();
    }

    private void Awake()
    {
        // The first instance to wake stays registered; later ones leave it in place.
        if (Instance == null)
        {
            Instance = this;
        }
    }
}
