/*
 * Lists every connected remote user as a pooled entry and lets the local user open one to see
 * their name, platform, host status and comments permissions, with host-only controls for changing
 * permissions, promoting and teleporting. Initialise must run before use: it subscribes to
 * presenter changes, applies the current host state, builds entries for users already connected,
 * then follows MultiUserConnectionsManager for joins and leaves. The selected user is held in
 * _currentClient, whose host-status event re-runs SelectUser. ClearSelectedUser drops that
 * subscription and returns to the list page, and DestroyPanel unsubscribes everything.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XRServer;
using Solrelia;
using XR.MultiUserClient;
using Solrelia.InteractionMenu;

public class MultiUserManagementPanel : BasePanelBehaviour, ICommentsPermissions
{
    [SerializeField] private Color _passiveUserColour = Color.white;
    [SerializeField] private Color _hostColor = Color.white;
    [SerializeField] private Transform _contentArea;
    [SerializeField] private RemoteUserManagementPanelEntry _remoteUserEntry;
    [SerializeField] private GameObject _noUsersBlockingPanel;
    [SerializeField] private GameObject _hostSettingsBar;

    [Header("Subpages")]
    [SerializeField] private GameObject _listPage;
    [SerializeField] private GameObject _individualPage;

    [Header("Individual User Page")]
    [SerializeField] private TextMeshProUGUI _usernameText;
    [SerializeField] private Image _devicePlatformImage;
    [SerializeField] private Image _headerBackground;
    [SerializeField] private GameObject _hostInidicator;
    [SerializeField] private TextMeshProUGUI _currentPermissionsText;
    [SerializeField] private List<RemoteUserManagementSelectable> _userManagementSelectables;
    [SerializeField] private CommentsPermissionsDropdown _commentsDropdown;
    [SerializeField] private GameObject _dropDownArrow;
    [SerializeField] private ShowOnHoverBehaviour _hoverBehaviour;

    private Dictionary<ClientNetworkBehaviour, RemoteUserManagementPanelEntry> _connectedUserEntries = new Dictionary<ClientNetworkBehaviour, RemoteUserManagementPanelEntry>();
    /// <summary>
    /// Entries from departed users are kept here with their data cleared, and are reused before new
    /// ones are instantiated.
    /// </summary>
    private List<RemoteUserManagementPanelEntry> _unusedEntries = new List<RemoteUserManagementPanelEntry>();

    private NetworkClientMain _networkClientMain;
    private MultiUserConnectionsManager _multiUserConnectionsManager;

    private bool _isHost = false;
    private ClientNetworkBehaviour _currentClient;

    public void Initialise()
    {
        InitialisePanel();
        _networkClientMain = BaseNetworkClientMain.Instance;
        _networkClientMain.OnPresenterStateChange += OnPresenterStateChanged;
        // Called once directly so the panel reflects the current presenter state without waiting
        // for a change.
        OnPresenterStateChanged(_networkClientMain.IsPresenter);

        _multiUserConnectionsManager = MultiUserConnectionsManager.Instance;
        // Existing connections are listed before subscribing, so users already present get entries
        // too.
        InitializeConnectionsListing(_multiUserConnectionsManager.GetCurrentConnections());
        _multiUserConnectionsManager.UserConnected += OnUserConnected;
        _multiUserConnectionsManager.UserDisconnected += OnUserDisconnected;

        _listPage.SetActive(true);
        _individualPage.SetActive(false);
        SetPanelIsShowing(false);
    }

    public override void DestroyPanel()
    {
        if (_networkClientMain != null)
        {
            _networkClientMain.OnPresenterStateChange -= OnPresenterStateChanged;
        }

        if (_multiUserConnectionsManager != null)
        {
            _multiUserConnectionsManager.UserConnected -= OnUserConnected;
            _multiUserConnectionsManager.UserDisconnected -= OnUserDisconnected;
        }

        // Clearing the selection also removes the subscription to the selected user's host-status
        // event.
        ClearSelectedUser();

        base.DestroyPanel();
    }

    public void SetCommentsPermissions(CommentsPermissions permissions)
    {
        // Applies to the user open on the individual page, so _currentClient must be set.
        _currentClient.RemoteUser.SetUserCommentsPermissions(permissions);
    }

    public void SelectUser(ClientNetworkBehaviour clientBehaviour)
    {
        _currentClient = clientBehaviour;
        RemoteUserBehaviour remoteBehaviour = clientBehaviour.RemoteUser;

        _listPage.SetActive(false);
        _individualPage.SetActive(true);

        _usernameText.text = remoteBehaviour.UserName;
        _devicePlatformImage.sprite = _currentClient.RemoteUser.DevicePlatformSprite;

        if (remoteBehaviour.IsRemoteUserHost)
        {
            _headerBackground.color = _hostColor;
        }
        else
        {
            _headerBackground.color = _passiveUserColour;
        }

        _hostInidicator.SetActive(remoteBehaviour.IsRemoteUserHost);

        foreach (var selectable in _userManagementSelectables)
        {
            selectable.HostStateChanged(_isHost);
        }

        var userCommentsPermissions = _currentClient.UserCommentsPermissions;
        if (remoteBehaviour.IsRemoteUserHost)
        {
            // Host should always have edit comment permissions
            userCommentsPermissions = CommentsPermissions.Edit;
            // Hides the hover objects for a remote host, whose permissions are always shown as
            // Edit.
            _hoverBehaviour.HideObjects();
        }
        // Only a local host gets the hover behaviour and dropdown arrow, so other users see
        // permissions without a way to change them.
        _hoverBehaviour.enabled = _isHost;
        _dropDownArrow.SetActive(_isHost);
        _commentsDropdown.ChangeCommentsPermissionDisplayState(userCommentsPermissions);

        // Removing before adding keeps a single subscription when SelectUser runs again for the
        // same user, as it does on host changes.
        remoteBehaviour.HostStatusChanged -= OnRemoteUserHostStatusChanged;
        remoteBehaviour.HostStatusChanged += OnRemoteUserHostStatusChanged;
    }

    public void OnBackButtonPressed()
    {
        ClearSelectedUser();
    }

    public void OnSwapHostButtonPressed()
    {
        _currentClient.RemoteUser.PromoteUserToHost();
    }

    public void OnTeleportToUserButtonPressed()
    {
        _currentClient.RemoteUser.TeleportToThisUser();
    }

    private void InitializeConnectionsListing(Dictionary<ulong, ClientNetworkBehaviour> initialConnectionListing)
    {
        foreach (var existingClient in initialConnectionListing)
        {
            OnUserConnected(existingClient.Value);
        }
        SetNoUsersBlockingPanelState();
    }

    private void OnUserConnected(ClientNetworkBehaviour user)
    {
        // The local player never gets an entry, so the list holds only remote users.
        if (user.IsLocalPlayer)
        {
            return;
        }

        RemoteUserManagementPanelEntry entry = null;

        // Pooled entries are taken from the front of the list before a new one is instantiated
        // under the content area.
        if (_unusedEntries.Count > 0)
        {
            entry = _unusedEntries[0];
            _unusedEntries.RemoveAt(0);
        }

        if (entry == null)
        {
            entry = Instantiate(_remoteUserEntry, _contentArea);
        }

        entry.SetEntryData(user, _isHost, this);

        // Dictionary.Add throws on a duplicate key, so each user must disconnect before connecting
        // again.
        _connectedUserEntries.Add(user, entry);

        SetNoUsersBlockingPanelState();
    }

    private void OnUserDisconnected(ClientNetworkBehaviour user)
    {
        if (!_connectedUserEntries.ContainsKey(user))
        {
            return;
        }

        // Leaving the individual page first stops it from showing a user who has gone.
        if (_currentClient == user)
        {
            ClearSelectedUser();
        }

        RemoteUserManagementPanelEntry entry = _connectedUserEntries[user];
        _connectedUserEntries.Remove(user);

        // On a missing entry, the error returns early, before the blocking panel is updated.
        if (entry == null)
        {
            Debug.LogError($"Unable to locate existing remote user management panel entry");
            return;
        }

        entry.ClearEntryData();
        _unusedEntries.Add(entry);
        SetNoUsersBlockingPanelState();
    }

    private void OnPresenterStateChanged(bool isHost)
    {
        _isHost = isHost;
        foreach (var entry in _connectedUserEntries)
        {
            entry.Value.HostStateChanged(_isHost);
        }

        if (_currentClient != null)
        {
            // Re-selecting the open user redraws the individual page with the new host controls.
            SelectUser(_currentClient);
        }

        _hostSettingsBar.SetActive(isHost);
    }

    private void OnRemoteUserHostStatusChanged(bool remoteUserIsHost)
    {
        SelectUser(_currentClient);
    }

    private void SetNoUsersBlockingPanelState()
    {
        // The no-users panel shows whenever no remote entries are listed, including right after
        // the last one leaves.
        _noUsersBlockingPanel.SetActive(_connectedUserEntries.Count == 0);
    }

    private void ClearSelectedUser()
    {
        if (_currentClient != null)
        {
            _currentClient.RemoteUser.HostStatusChanged -= OnRemoteUserHostStatusChanged;
            _currentClient = null;
        }
        _individualPage.SetActive(false);
        _listPage.SetActive(true);
    }
}
