/*
 * Runs the presenter-view feature. In a shared session, a non-host device can ask to watch the
 * host's screen, and the host streams it over WebRTC. A client sends a request by server RPC. The
 * host receives it in `IncomingHostViewRequest`, queues it in `_incomingViewRequests` with a
 * matching UI entry, and answers through `HostViewRequestResponse`. That answer carries the WebRTC
 * connection string and the video size. On the client, `ConnectToWebRTC` either joins the stream
 * or shows the denial. Callbacks from `WebRTCNetworkManager` (server state and connected user
 * count) and presenter/host changes from the session drive the host and client panels. `_isHost`,
 * `_clientState` and `_currentConnectionCount` are the state these handlers share.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.MultiUserClient;
using XR.External;
using XRServer;

public class PresenterViewManager : MonoBehaviour
{
    /// <summary>
    /// Chooses which role's UI this device shows. `All` enables the host and client panels,
    /// `ClientOnly` only the client panel, and `None` neither. Anything but `All` makes a host
    /// refuse view requests at once.
    /// </summary>
    public enum DevicePresenterCapability
    {
        All,
        ClientOnly,
        None,
    }

    /// <summary>
    /// The local device's own request as a viewer: `Awaiting` after `RequestHostView`, and
    /// `Connected` once an accepted answer arrives.
    /// </summary>
    private enum ClientState
    {
        None,
        Awaiting,
        Rejected,
        Connected,
    }

    [Header("Presenter View Panel")]
    [SerializeField]
    private PresenterViewPanelBehaviour _presenterViewPanelBehaviour;

    [Header("Device Override")]
    [SerializeField]
    private DevicePresenterCapability _devicePresenterCapability = DevicePresenterCapability.None;

    [Header("WebRTC Management")]
    [SerializeField]
    private WebRTCNetworkManager _webRTCNetworkManager;
    /// <summary>
    /// Limit on concurrent viewers. It is checked both when a request arrives and again when the
    /// host accepts one.
    /// </summary>
    [SerializeField]
    private int _maxAvailableConnections = 2;

    [Header("Host UI Elements")]
    [SerializeField]
    private GameObject _presenterInitialPanel;
    [SerializeField]
    private TextMeshProUGUI _presenterInitialPanelText;
    [SerializeField]
    private GameObject _presenterInitialPanelButtons;
    [SerializeField]
    private GameObject _presenterPanel;
    [SerializeField]
    private TextMeshProUGUI _presenterPanelHeaderText;
    [SerializeField]
    private TextMeshProUGUI _connectedCountText;
    [SerializeField]
    private GameObject _presenterDisconnectButton;
    [SerializeField]
    private GameObject _presenterRequestViewPanel;
    [SerializeField]
    private GameObject _presenterRequest;

    [Header("Client UI Elements")]
    [SerializeField]
    private GameObject _clientPanel;
    [SerializeField]
    private TextMeshProUGUI _clientPanelHeaderText;
    [SerializeField]
    private GameObject _clientRequestButton;
    [SerializeField]
    private GameObject _clientDisconnectButton;
    [SerializeField]
    private GameObject _presenterViewImage;

    /// <summary>
    /// The host builds this from the session name; the client receives it in `ConnectToWebRTC`. It
    /// goes out with every response, and is empty when there is no server.
    /// </summary>
    private string _currentWebRTCConnectionString = string.Empty;

    /// <summary>
    /// Network IDs of unanswered requests. Each one has a request entry under
    /// `_presenterRequestViewPanel` whose buttons answer it.
    /// </summary>
    private List<ulong> _incomingViewRequests = new List<ulong>();
    /// <summary>
    /// The host sets this from the WebRTC user-count callback and resets it to 0 on disconnect or
    /// when it loses the presenter role.
    /// </summary>
    private int _currentConnectionCount;

    /// <summary>
    /// Set in `Start` only when empty, so the first instance to start keeps it.
    /// </summary>
    public static PresenterViewManager Instance;
    
    private bool _isHost;
    
    /// <summary>
    /// The host's video size, received with an accepted answer. It is applied to the view image
    /// once the client reports a connected user.
    /// </summary>
    private int _hostVideoWidth;
    private int _hostVideoHeight;

    private ClientState _clientState;

    /// <summary>
    /// The button is hidden so the same request cannot be sent twice. The request carries this
    /// user's own network ID, so the host can address its answer.
    /// </summary>
    public void RequestHostView()
    {
        _clientRequestButton.SetActive(false);
        BaseNetworkClientMain.Instance.LocalUserBehaviour.HostViewRequestServerRpc(BaseNetworkClientMain.Instance.LocalUserBehaviour.gameObject.NetworkID());

        _clientPanelHeaderText.text = "Awaiting Response";
        _clientState = ClientState.Awaiting;
    }

    public void IncomingHostViewRequest(ulong clientNetworkID)
    {
        // Only the host handles requests; on other devices the call does nothing.
        if (_isHost)
        {
            switch (_devicePresenterCapability)
            {
                case DevicePresenterCapability.ClientOnly:
                case DevicePresenterCapability.None:
                    HostViewRequestResponse(clientNetworkID, false);
                    break;
                default:
                    // No server yet: the request is queued and the start/reject buttons appear, so
                    // the host can decide whether to begin streaming.
                    if (_webRTCNetworkManager.WebRTCServerState != WebRTCNetworkManager.ServerState.Established
                        && _webRTCNetworkManager.WebRTCServerState != WebRTCNetworkManager.ServerState.Establishing)
                    {
                        _presenterInitialPanelText.text = "Requests Pending";
                        _presenterInitialPanelButtons.SetActive(true);
                        CreateViewRequestEntry(clientNetworkID);
                    }
                    else
                    {
                        // While the server is coming up, requests are queued without checking the
                        // cap.
                        if (_webRTCNetworkManager.WebRTCServerState == WebRTCNetworkManager.ServerState.Establishing)
                        {
                            CreateViewRequestEntry(clientNetworkID);
                            return;
                        }
                        // With an established server, the request is queued only below the cap.
                        // For example, at cap 2 with 2 viewers it is rejected immediately.
                        if (_currentConnectionCount < _maxAvailableConnections)
                        {
                            CreateViewRequestEntry(clientNetworkID);
                            return;
                        }
                        HostViewRequestResponse(clientNetworkID, false);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Starts the host side of the stream. Width and height are passed as 0 for the host. Pending
    /// request entries stay in place so they can be answered once the server reports `Established`.
    /// </summary>
    public void BeginWebRTCNetworkRequest()
    {
        _presenterInitialPanel.SetActive(false);
        _presenterInitialPanelButtons.SetActive(false);
        _presenterInitialPanelText.text = "Awaiting Requests";
        _presenterPanel.SetActive(true);
        _presenterPanelHeaderText.text = "Establishing Server";
        // Derived from the session name, so every client in the session is handed the same server
        // name.
        _currentWebRTCConnectionString = MultiUserGlobalData.SessionName + "-Network";
        StartCoroutine(_webRTCNetworkManager.ConnectToNetwork(true, _currentWebRTCConnectionString, 0 ,0));
    }

    public void RejectWebRTCNetworkRequest()
    {
        _presenterInitialPanel.SetActive(true);
        _presenterInitialPanelButtons.SetActive(false);
        _presenterInitialPanelText.text = "Awaiting Requests";
        RejectAllRequests();
    }

    /// <summary>
    /// Client side of the host's answer. Accepted answers store the connection string and video
    /// size, then start connecting as a client. The state becomes `Connected` before the connection
    /// completes; the user-count callback later shows the image or disconnects. A denial clears
    /// everything and re-enables the request button.
    /// </summary>
    public void ConnectToWebRTC(bool connectionReady, string connectionString, int width, int height)
    {
        if (connectionReady)
        {
            _clientPanelHeaderText.text = "Connecting to Server";
            _currentWebRTCConnectionString = connectionString;
            _hostVideoWidth = width;
            _hostVideoHeight = height;
            StartCoroutine(_webRTCNetworkManager.ConnectToNetwork(false, _currentWebRTCConnectionString, width, height));
            _clientState = ClientState.Connected;
        }
        else
        {
            _clientRequestButton.SetActive(true);
            _currentWebRTCConnectionString = string.Empty;
            _hostVideoWidth = 0;
            _hostVideoHeight = 0;
            _clientPanelHeaderText.text = "Request Denied";
            _clientState = ClientState.None;
        }     
    }

    /// <summary>
    /// Tears down WebRTC and resets whichever UI this device uses. A host with `All` returns to the
    /// initial panel, zeroes the viewer count and rejects every pending request. Other devices,
    /// unless `None`, get the request button back. Also called from `OnDestroy`.
    /// </summary>
    public void DisconnectFromWebRTC()
    {
        _currentWebRTCConnectionString = string.Empty;
        _webRTCNetworkManager.Disconnect();
        if (_isHost && _devicePresenterCapability == DevicePresenterCapability.All)
        {
            _presenterInitialPanel.SetActive(true);
            _presenterInitialPanelButtons.SetActive(false);
            _presenterInitialPanelText.text = "Awaiting Requests";
            _presenterPanel.SetActive(false);
            _currentConnectionCount = 0;
            _connectedCountText.text = _currentConnectionCount.ToString();
            RejectAllRequests();
            _presenterRequestViewPanel.SetActive(false);
        }
        else if (_devicePresenterCapability != DevicePresenterCapability.None)
        {
            _clientDisconnectButton.SetActive(false);
            _clientRequestButton.SetActive(true);
            _clientPanelHeaderText.text = "Request Presenter View";
            _presenterViewImage.SetActive(false);
        }
        _clientState = ClientState.None;
    }

    /// <summary>
    /// `_isHost` still holds the old role here, so the first branches clean up after the role being
    /// left. A host losing the role rejects requests and stops a running or starting server.
    /// Otherwise an active stream is dropped, or a pending request is treated as denied. Only after
    /// that are the new role and matching panels applied.
    /// </summary>
    private void PresenterStateChanged(bool newState)
    {
        if (_isHost && !newState && _devicePresenterCapability == DevicePresenterCapability.All)
        {
            RejectAllRequests();
            _presenterRequestViewPanel.SetActive(false);
            if (_webRTCNetworkManager.WebRTCServerState == WebRTCNetworkManager.ServerState.Established || _webRTCNetworkManager.WebRTCServerState == WebRTCNetworkManager.ServerState.Establishing)
            {
                _currentConnectionCount = 0;
                _webRTCNetworkManager.Disconnect();
            }
        }
        else if (_currentConnectionCount > 0 && _devicePresenterCapability != DevicePresenterCapability.None)
        {
            _currentConnectionCount = 0;
            _webRTCNetworkManager.Disconnect();
        }
        else if (_clientState == ClientState.Awaiting)
        {
            ConnectToWebRTC(false, "", 0, 0);
        }
        _isHost = newState;
        _clientState = ClientState.None;
        switch (_devicePresenterCapability)
        {
            case DevicePresenterCapability.All:
                _presenterInitialPanel.SetActive(_isHost);
                _presenterPanel.SetActive(false);
                _clientPanel.SetActive(!_isHost);
                return;
            case DevicePresenterCapability.ClientOnly:
                _clientPanel.SetActive(!_isHost);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// `None` and `Failed` both mean no usable server. Every pending request is refused, their
    /// entries are removed and both host and client texts are reset. `Established` reveals the
    /// request list and the disconnect button.
    /// </summary>
    private void ServerStateChanged(WebRTCNetworkManager.ServerState serverState)
    {
        switch (serverState)
        {
            case WebRTCNetworkManager.ServerState.None:
            case WebRTCNetworkManager.ServerState.Failed:
                {
                    _currentWebRTCConnectionString = string.Empty;
                    // Iterates a copy because `HostViewRequestResponse` removes IDs from the list,
                    // which would break a foreach over the list itself.
                    foreach (ulong clientNetworkID in new List<ulong>(_incomingViewRequests))
                    {
                        HostViewRequestResponse((uint)clientNetworkID, false);
                    }
                    _incomingViewRequests.Clear();
                    for (int i = _presenterRequestViewPanel.transform.childCount - 1; i >= 0; i--)
                    {
                        Destroy(_presenterRequestViewPanel.transform.GetChild(i).gameObject);
                    }
                    _presenterPanelHeaderText.text = "Server Creation Failed";
                    _presenterDisconnectButton.SetActive(false);
                    _clientPanelHeaderText.text = "Disconnected From Server";
                    _clientDisconnectButton.SetActive(false);
                    _clientRequestButton.SetActive(true);
                    _clientState = ClientState.None;
                    break;
                }
            case WebRTCNetworkManager.ServerState.Establishing:
                break;

            case WebRTCNetworkManager.ServerState.Established:
                _presenterRequestViewPanel.SetActive(true);
                _presenterDisconnectButton.SetActive(true);
                _presenterPanelHeaderText.text = "Server Established";
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// A negative count signals a failed connection. On the host, that returns to the initial panel
    /// with all requests rejected and records 0. On a client, any count of 0 or less disconnects. A
    /// positive count on a client shows the view image at the host's video size.
    /// </summary>
    private void ConnectedUsersCountChanged(int connectedUsersCount)
    {
        if (_isHost)
        {
            if (connectedUsersCount <= 0)
            {
                if (connectedUsersCount < 0)
                {
                    Debug.LogError("PresenterView - WebRTC Host Connection Failed");
                    RejectWebRTCNetworkRequest();
                    connectedUsersCount = 0;
                }
                else
                {
                    _clientPanelHeaderText.text = "Awaiting Requests";
                }              
            }
            else
            {
                _clientPanelHeaderText.text = "Streaming View";
            }
            _currentConnectionCount = connectedUsersCount;
            _connectedCountText.text = _currentConnectionCount.ToString();
        }
        else
        {
            if (connectedUsersCount <= 0)
            {
                if (connectedUsersCount < 0)
                {
                    Debug.LogError("PresenterView - WebRTC Client Connection Failed");
                    DisconnectFromWebRTC();
                }
                else
                {
                    DisconnectFromWebRTC();
                }
            }
            else
            {
                _clientPanelHeaderText.text = "Connected";
                _clientDisconnectButton.SetActive(true);
                _presenterViewImage.GetComponent<RectTransform>().sizeDelta = new Vector2(_hostVideoWidth, _hostVideoHeight);
                _presenterViewImage.SetActive(true);
            }
        }
    }

    private void CreateViewRequestEntry(ulong clientNetworkID)
    {
        _incomingViewRequests.Add(clientNetworkID);
        // Each entry's reject and accept delegates capture this request's ID. The button on the
        // entry therefore answers exactly that client, and the entry destroys itself afterwards.
        Instantiate(_presenterRequest, _presenterRequestViewPanel.transform).GetComponent<PresenterViewRequestHandler>().SetPresenterViewRequestHandler(MultiUserConnectionsManager.Instance.GetClient(clientNetworkID).RemoteUser.UserName, delegate ()
        {
            HostViewRequestResponse(clientNetworkID, false);
        }, delegate ()
        {
            HostViewRequestResponse(clientNetworkID, true);
        });
    }

    /// <summary>
    /// Removing an ID that is not queued is harmless. An acceptance is downgraded at the cap: with
    /// a cap of 2 and 2 viewers, accepting sends false.
    /// </summary>
    private void HostViewRequestResponse(ulong clientNetworkID, bool accepted)
    {
        _incomingViewRequests.Remove(clientNetworkID);
        if (accepted && _currentConnectionCount >= _maxAvailableConnections)
        {
            accepted = false;
        }
        BaseNetworkClientMain.Instance.LocalUserBehaviour.HostViewResponseServerRpc(clientNetworkID, accepted, _currentWebRTCConnectionString, _webRTCNetworkManager.GetVideoFeedWidth(), _webRTCNetworkManager.GetVideoFeedHeight());
    }

    /// <summary>
    /// Answers from a copy for the same reason as in `ServerStateChanged`, then destroys every
    /// entry object under the request panel.
    /// </summary>
    private void RejectAllRequests()
    {
        foreach (ulong clientNetworkID in new List<ulong>(_incomingViewRequests))
        {
            HostViewRequestResponse(clientNetworkID, false);
        }
        _incomingViewRequests.Clear();
        for (int i = _presenterRequestViewPanel.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(_presenterRequestViewPanel.transform.GetChild(i).gameObject);
        }
    }

    #region Unity Functions

    /// <summary>
    /// If the session host changes while this client is waiting for an answer, the request is
    /// treated as denied so the button comes back.
    /// </summary>
    private void OnHostChanged()
    {
        if (_clientState == ClientState.Awaiting)
        {
            ConnectToWebRTC(false, "", 0, 0);
            _clientState = ClientState.None;
        }
    }

    private void Start()
    {
        if (Instance == null)
            Instance = this;

        BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterStateChanged;
        _isHost = BaseNetworkClientMain.Instance.IsPresenter;
        MultiUserConnectionsManager.Instance.SessionHostChanged += OnHostChanged;
        // When the preference is off, the capability is forced to `None` and the method returns
        // before the WebRTC callbacks are assigned. This device then never reacts to server or
        // viewer changes.
        if (PreferenceManager.Instance.EnablePresenterView == true)
        {
            switch (_devicePresenterCapability)
            {
                case DevicePresenterCapability.All:
                    _presenterInitialPanel.SetActive(_isHost);
                    _clientPanel.SetActive(!_isHost);
                    break;
                case DevicePresenterCapability.ClientOnly:
                    _clientPanel.SetActive(!_isHost);
                    break;
                default:
                    break;
            }
            _presenterViewPanelBehaviour.Initialise();
        }
        else
        {
            _devicePresenterCapability = DevicePresenterCapability.None;
            _presenterViewPanelBehaviour.ClosePanel();
            Destroy(_presenterViewPanelBehaviour.gameObject);
            return;
        }

        // Plain assignment replaces any handler already set on the manager rather than adding to
        // it.
        _webRTCNetworkManager.ConnectedUsersCountChanged = ConnectedUsersCountChanged;
        _webRTCNetworkManager.ServerStateChanged = ServerStateChanged;
    }

    private void OnDestroy()
    {
        // Disconnecting runs first, while the UI references are still valid. The panel check
        // covers the case where `Start` already destroyed it.
        DisconnectFromWebRTC();
        _webRTCNetworkManager.ConnectedUsersCountChanged = null;
        _webRTCNetworkManager.ServerStateChanged = null;
        if (_presenterViewPanelBehaviour != null)
        {
            _presenterViewPanelBehaviour.ClosePanel();
            Destroy(_presenterViewPanelBehaviour.gameObject);
        }

        BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterStateChanged;
        MultiUserConnectionsManager.Instance.SessionHostChanged -= OnHostChanged;
    }
#endregion
}
