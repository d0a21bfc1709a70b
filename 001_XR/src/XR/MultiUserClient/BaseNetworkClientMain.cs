/*
 * Drives a client's connection to the multi-user server and tracks its state for the rest of the
 * app. Start resolves the web client's host name to an IPv4 address, hooks the NetworkManager
 * callbacks, starts the client and launches a ten-second watchdog. The connect, disconnect, stop
 * and transport-failure callbacks then update the IsConnecting, IsConnected, HasShutdown and
 * IsError flags. Presenter status arrives through SetPresenterState, which ends the watchdog wait
 * and gives hosting to the CAD model and every registered pointer, while PassHost takes it back.
 * Comment-permission and comment-change notifications are relayed to subscribers through delegate
 * fields.
 */
using System.Collections;
using System.Threading.Tasks;
using Solrelia.Checklists;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using XR.External;
using XR.General;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
	public abstract class BaseNetworkClientMain : MonoBehaviour
	{
		[Header("Networking")]
		[SerializeField] private NetworkManager _networkManager;
		[SerializeField] private UnityTransport _unityTransport;
		[SerializeField] private ClientManager _clientManager;
		[SerializeField] protected Transform networkContainer;
		[Header("Synchronisation settings")] [SerializeField]
		private float updateTime = 0.1f;
		
		[Header("Connected Users")]
		[SerializeField] private GameObject remoteUserPrefab;
		[SerializeField] private GameObject localUserPrefab;
		private string userName = "Name";
		/// <summary>
		/// Starts true because Start begins connecting at once; the connect, disconnect, stop,
		/// server-stop and failure handlers all clear it.
		/// </summary>
		private bool _isConnecting = true;
		private bool _isConnected = false;
		public bool IsConnecting => _isConnecting;
		public bool IsConnected => _isConnected;
		public bool HasShutdown { get; private set; }

		public bool IsError => _isError;
		public bool IsPresenter { get; private set; }
		private bool _isError = false;

		public string Error => _error;
		private string _error = string.Empty;
		
		private readonly System.Collections.Generic.List<PointerBehaviour> _pointerBehaviours = 
			new System.Collections.Generic.List<PointerBehaviour>();
		
		protected UserNetworkBehaviour _localUserBehaviour;
		private ClientNetworkedBehaviour _networkedBehaviour;

		/// <summary>
		/// Set by the first SetPresenterState call; MonitorStart waits for it.
		/// </summary>
		private bool _hasStarted;
		/// <summary>
		/// Remembers a state request made before the local user existed; SetLocalUser sends it once
		/// the user is set.
		/// </summary>
		private bool _requestState;

		public GameObject RemoteUserPrefab => remoteUserPrefab;
		public GameObject LocalUserPrefab => localUserPrefab;

		public float UpdateTime => updateTime;
		public string Name => userName;
		public UserNetworkBehaviour LocalUserBehaviour => _localUserBehaviour;
		public ICADModel ModelBehaviour
		{
			get;
			set;
		}
		public ClientNetworkedBehaviour ExperienceBehaviour => _networkedBehaviour;

		public System.Collections.Generic.List<PointerBehaviour> PointerBehaviours => _pointerBehaviours;
			
		public static NetworkClientMain Instance { get; private set; }
		
		/// <summary>
		/// Used to indicate that the user wants to disconnect from the server
		/// </summary>
		public void Disconnect()
		{
			VerboseDebug.Log($"NetworkClientMain.Disconnect isConnected={_isConnected}", LogType.Log);
			// Only shuts down while connected; clearing _isError first means a user-requested
			// disconnect is not reported as an error.
			if (_isConnected)
			{
				_isError = false;
				_isConnected = false;
				_networkManager.Shutdown(true);
			}
		}

		public async Task ChangeHostAsync(ulong Id)
		{
			// The host is handed over only when neither check intercepts: an unsaved checklist is
			// exited and the hand-over is dropped for this call, and unsaved path-analysis changes
			// whose warning has not yet been shown trigger that warning and also drop it.
			bool shouldPassHost = true;

			// Check Checklist state & discard if needed
			if (null != ChecklistsManager.Instance && ChecklistsManager.Instance.HasUnsavedChecklist())
			{
				await ChecklistsManager.Instance.ExitChecklistAsync(true);
				shouldPassHost = false;
			}

			// Check Path Analysis state & discard if needed
			if (null != Solrelia.PathAnalysis.PathAnalysisManager.Instance && Solrelia.PathAnalysis.PathAnalysisManager.Instance.HasUnsavedChanges &&
			    !Solrelia.PathAnalysis.PathAnalysisManager.Instance.ChangeHostUnsavedRecordingsWarningHasShown)
			{
				Debug.LogWarning("Change Host Request intercepted - unsaved path analysis content");
				Solrelia.PathAnalysis.PathAnalysisManager.Instance.ShowChangeHostUnsavedRecordingsWarning();
				shouldPassHost = false;
			}

			if (shouldPassHost)
			{
				PassHost(Id);
			}

		}

		protected virtual void PassHost(ulong Id)
		{
			// The base version only clears the local hosting flags on the model and on every
			// registered pointer; the cast expects ModelBehaviour to be a CadModelBehaviour.
			if (ModelBehaviour != null)
				((CadModelBehaviour)ModelBehaviour).IsHosting = false;
			foreach (PointerBehaviour pointerBehaviour in _pointerBehaviours)
				pointerBehaviour.IsHosting = false;
		}
		
		public void SetLocalUser(UserNetworkBehaviour userBehaviour)
		{
			_localUserBehaviour = userBehaviour;
			// If RequestState ran before a local user existed, the deferred request is sent now.
			if (_requestState)
				_localUserBehaviour.RequestStateServerRpc();
		}

		public void SetNetworkedBehaviour(ClientNetworkedBehaviour networkedBehaviour)
		{
			_networkedBehaviour = networkedBehaviour;
		}
		
		public void AddPointerBehaviour(PointerBehaviour pointerBehaviour)
		{
			_pointerBehaviours.Add(pointerBehaviour);
		}

		public virtual void SetPresenterState(bool isPresenter)
		{
			// Receiving presenter state marks the session as started, which lets MonitorStart
			// finish without error. Subscribers are notified before the hosting flags change, and
			// a false value leaves the existing flags as they are.
			_hasStarted = true;
			IsPresenter = isPresenter;
			OnPresenterStateChange?.Invoke(isPresenter);
			if (isPresenter)
			{
				if (ModelBehaviour != null)
					((CadModelBehaviour)ModelBehaviour).IsHosting = true;
				foreach (PointerBehaviour pointerBehaviour in _pointerBehaviours)
					pointerBehaviour.IsHosting = true;
			}
		}

		public void RequestState(bool request = true)
		{
			// With request true, the RPC is sent at once if the local user exists and is otherwise
			// deferred to SetLocalUser; passing false cancels a pending deferred request.
			if (request)
			{
				if (_localUserBehaviour != null)
					_localUserBehaviour.RequestStateServerRpc();
				else
					_requestState = request;
			}
			else
			{
				_requestState = request;
			}
		}

		/// <summary>
		/// Change user comments permission
		/// </summary>
		/// <param name="Id">The user id</param>
		/// <param name="permissions">new specified permissions</param>
		public void ChangeUserCommentsPermissions(ulong Id, CommentsPermissions permissions)
		{
			// Requires SetLocalUser to have run, because the request goes through the local user's
			// server RPC.
			_localUserBehaviour.SetUserCommentsPermissionsServerRpc(Id, permissions);
		}

		public void CommentsPermissionsChanged(CommentsPermissions permissions)
		{
			OnCommentsPermissionsChanged?.Invoke(permissions);
		}

		public void NotifyCommentsChanged()
		{
			OnNotifyCommentsChanged?.Invoke();
		}

		public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
		{
			OnNotifyCommentsChangedWithID?.Invoke(clientID, commentsListingChanged);
		}

		public event System.Action<bool> OnPresenterStateChange;
		public System.Action<CommentsPermissions> OnCommentsPermissionsChanged;
		public System.Action OnNotifyCommentsChanged;
		public System.Action<ulong, bool> OnNotifyCommentsChangedWithID;

		public void ClearOnPresenterStateChangeEvents()
        {
			// Removes every subscriber by walking the invocation list; this is needed because
			// OnPresenterStateChange is an event, unlike the three comment delegate fields.
			if (OnPresenterStateChange == null)
				return;
			System.Delegate[] delegates = OnPresenterStateChange.GetInvocationList();
			foreach(System.Delegate d in delegates)
            {
				OnPresenterStateChange -= d as System.Action<bool>;
            }
        }
		
		protected virtual void ClientConnected(ulong connection)
		{
			VerboseDebug.Log($"Client Connected With ID {connection}", LogType.Log);
			// Marks the connection as live and reports joining the named session to the web
			// service with this machine's ID; the returned task is not awaited.
			_isConnecting = false;
			_isConnected = true;
			WebClientManager.Instance.NotifyConnectToSessionAsync(MachineID.GetID(), MultiUserGlobalData.SessionName);
		}

		private void ClientDisconnected(ulong connection)
		{
			VerboseDebug.Log($"Client Disconnected With ID {connection}", LogType.Log);
			// ClientDisconnected and ClientStopped leave the same state and both notify
			// MultiUserManager. NetworkFailure and ServerStopped set the flags without notifying
			// it, and only NetworkFailure sets IsError.
			if (_isConnecting)
				_isConnecting = false;

			HasShutdown = true;
			_isConnected = false;
			MultiUserManager.Instance.ClientDisconnected();
		}
		
		private void NetworkFailure()
		{
			VerboseDebug.Log($"[Network] Network Failure", LogType.Log);
			_isError = true;
			_isConnecting = false;

			HasShutdown = true;
			_isConnected = false;
		}
		
		private void ClientStopped(bool value)
		{
			VerboseDebug.Log($"Client Stopped ({value})", LogType.Log);
			if (_isConnecting)
				_isConnecting = false;

			HasShutdown = true;
			_isConnected = false;
			MultiUserManager.Instance.ClientDisconnected();
		}
		
		private void ServerStopped(bool value)
		{
			VerboseDebug.Log($"[Network] Server Stopped {value}", LogType.Log);
			_isConnecting = false;

			HasShutdown = true;
			_isConnected = false;
		}
		
		// Waits a limited time for the presenter state to arrive from the server
		private IEnumerator MonitorStart()
		{
			// Polls once per frame for up to ten seconds of game time. If presenter state never
			// arrives, _error is set and a live connection is shut down through Disconnect, which
			// leaves IsError false in this path.
			float timeout = Time.time + 10f;
			while (!_hasStarted && Time.time < timeout)
				yield return null;

			if (!_hasStarted)
			{
				_error = "Communication with the server has been lost.";
				if (_isConnected)
					Disconnect();
			}
		}
		
		private void Awake()
		{
			// The first instance becomes the static Instance, cast to NetworkClientMain. A later
			// instance destroys only this component, not its GameObject.
			if (Instance == null)
				Instance = (NetworkClientMain)this;
			else
				Destroy(this);
		}
		
		protected virtual void Start()
		{
			userName = MultiUserGlobalData.AvatarData.userName;

			VerboseDebug.Log($"NetworkClientMain.Start Connecting to server {WebClientManager.Instance.HostName}:{MultiUserGlobalData.Port}", LogType.Log);

			ClientServerManager.CreateInstance(_clientManager);

			//Initiate the network connection to the server.
			_networkManager.OnClientConnectedCallback += ClientConnected;
			// The callbacks are registered before StartClient so that no connection event is
			// missed; OnDestroy removes the same five.
			_networkManager.OnClientDisconnectCallback += ClientDisconnected;
			_networkManager.OnClientStopped += ClientStopped;
			_networkManager.OnServerStopped += ServerStopped;
			_networkManager.OnTransportFailure += NetworkFailure;
			string hostAddress = WebClientManager.Instance.HostName;
			System.Net.IPAddress [] hostAddresses;
			try
			{
				// A resolution failure is handled like a transport failure: IsError is set and no
				// client is started.
				hostAddresses = System.Net.Dns.GetHostAddresses(WebClientManager.Instance.HostName);
			}
			catch (System.Net.Sockets.SocketException e)
			{
				Debug.LogError($"Failed to resolve host {WebClientManager.Instance.HostName}: {e.Message}");
				NetworkFailure();
				return;
			}

			// Picks the first address that is IPv4 or IPv4-mapped IPv6, converting the latter to
			// plain IPv4. For example, a list with an IPv6 entry followed by an IPv4 entry yields
			// the IPv4 one. If no address qualifies, the host name string itself goes to the
			// transport.
			if(hostAddresses != null && hostAddresses.Length > 0)
			{
				foreach(System.Net.IPAddress ipAddress in hostAddresses)
				{
					if(ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
						hostAddress = ipAddress.ToString();
						break;
					}

					if(ipAddress.IsIPv4MappedToIPv6)
					{
						hostAddress = ipAddress.MapToIPv4().ToString();
						break;
					}
				}
            }

			VerboseDebug.Log($"[Network] Setting URL {WebClientManager.Instance.HostName}:{MultiUserGlobalData.Port} ({hostAddress})", LogType.Log);

			// The port is narrowed to ushort, so it has to lie within 0 to 65535.
			_unityTransport.SetConnectionData(hostAddress, (ushort)MultiUserGlobalData.Port);
			// The watchdog runs only when StartClient succeeds.
			if (_networkManager.StartClient())
			{
				Debug.Log("Starting client network...");
			
				// Monitor the connection, if the start hasn't been received.
				StartCoroutine(MonitorStart());
			}
			else
			{
				Debug.LogError("Failed to start client network");
			}
			
		}

		private void OnDestroy()
		{
			_networkManager.OnClientConnectedCallback -= ClientConnected;
			_networkManager.OnClientDisconnectCallback -= ClientDisconnected;
			_networkManager.OnClientStopped -= ClientStopped;
			_networkManager.OnServerStopped -= ServerStopped;
			_networkManager.OnTransportFailure -= NetworkFailure;

			if (_networkManager.gameObject != null)
				Destroy(_networkManager.gameObject);
		}
	}
}
