using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The WebRTC video link that mirrors the presenter's view to the users who ask for it: the
/// presenter opens a stream under a connection name, a viewer connects to that name and shows the
/// video. This build carries no WebRTC video plug-in and no signalling server, so no stream opens:
/// a presenter's server reports that it failed, and a viewer that its connection failed (a
/// negative user count), through the callbacks the presenter view listens to.
/// </summary>
public class WebRTCNetworkManager : MonoBehaviour
{
    public enum ServerState
    {
        None,
        Establishing,
        Established,
        Failed,
    }

    [Header("Presenter video feed")]
    [SerializeField]
    private int _captureWidth = 1280;
    [SerializeField]
    private int _captureHeight = 720;

    /// <summary>
    /// Told the number of viewers connected to this presenter's stream, or, for a viewer, 1 once
    /// connected, 0 once disconnected; a negative count reports a failed connection.
    /// </summary>
    public Action<int> ConnectedUsersCountChanged;
    public Action<ServerState> ServerStateChanged;

    private int _videoFeedWidth;
    private int _videoFeedHeight;
    private string _connectionString = string.Empty;
    private bool _isServer;

    public ServerState WebRTCServerState { get; private set; } = ServerState.None;

    /// <summary>
    /// Opens the stream (as the presenter) or connects to one (as a viewer) under the connection
    /// name; a viewer is given the size of the presenter's video.
    /// </summary>
    public IEnumerator ConnectToNetwork(bool isServer, string connectionString, int width, int height)
    {
        _isServer = isServer;
        _connectionString = connectionString ?? string.Empty;
        _videoFeedWidth = isServer ? _captureWidth : width;
        _videoFeedHeight = isServer ? _captureHeight : height;

        if (isServer)
        {
            SetServerState(ServerState.Establishing);
        }

        // The connection is attempted asynchronously; its outcome is reported on a later frame.
        yield return null;

        Debug.LogWarning($"[WebRTC] No WebRTC video link is available: '{_connectionString}' could not be {(isServer ? "opened" : "joined")}");
        if (isServer)
        {
            SetServerState(ServerState.Failed);
        }
        else
        {
            ConnectedUsersCountChanged?.Invoke(-1);
        }
    }

    /// <summary>
    /// Closes the stream or leaves it.
    /// </summary>
    public void Disconnect()
    {
        StopAllCoroutines();
        _connectionString = string.Empty;
        if (_isServer && (WebRTCServerState == ServerState.Establishing || WebRTCServerState == ServerState.Established))
        {
            SetServerState(ServerState.None);
        }
        else
        {
            WebRTCServerState = ServerState.None;
        }
    }

    public int GetVideoFeedWidth()
    {
        return _isServer || _videoFeedWidth == 0 ? _captureWidth : _videoFeedWidth;
    }

    public int GetVideoFeedHeight()
    {
        return _isServer || _videoFeedHeight == 0 ? _captureHeight : _videoFeedHeight;
    }

    private void SetServerState(ServerState state)
    {
        if (WebRTCServerState == state)
        {
            return;
        }

        WebRTCServerState = state;
        ServerStateChanged?.Invoke(state);
    }
}
