using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.MultiUserClient;

/// <summary>
/// Primary top level class for each row in the Remote User Management panel.
/// <br>Also does the primary logic for the 'swap host', 'teleport' and 'select user' buttons in each row.</br>
/// </summary>
public class RemoteUserManagementPanelEntry : MonoBehaviour
{
    [SerializeField]
    private Image _devicePlatformImage = null;
    [SerializeField]
    private TextMeshProUGUI _userName = null;

    [Header("Status Indicators")]
    [SerializeField]
    private Image _backingImage = null;
    [SerializeField]
    private GameObject _hostStatusIndicator = null;
    [SerializeField]
    private Color _passiveUserColor = Color.gray;
    [SerializeField]
    private Color _hostUserColor = Color.cyan;

    [Header("All Remote User Management Row Selectables")]
    [SerializeField]
    private RemoteUserManagementSelectable[] _remoteUserManagementSelectables = null;

    [Header("Specific Controls")]
    [SerializeField]
    private RemoteUserManagementToggle _spectateToggle = null;

    private ClientNetworkBehaviour _clientNetworkBehaviour = null;
    private RemoteUserBehaviour _remoteUser = null;
    private MultiUserManagementPanel _userManagementPanel = null;

    /// <summary>
    /// Simple data initialization for this class based on the stored networking data for this user's behaviour.
    /// </summary>
    public void SetEntryData(ClientNetworkBehaviour clientNetworkBehaviour, bool isHost, MultiUserManagementPanel panel)
    {
        _clientNetworkBehaviour = clientNetworkBehaviour;
        _remoteUser = _clientNetworkBehaviour.RemoteUser;

        _userName.text = _remoteUser.UserName;
        _devicePlatformImage.sprite = _remoteUser.DevicePlatformSprite;

        HostStateChanged(isHost);

        if (_remoteUser != null)
        {
            _remoteUser.HostStatusChanged += RemoteUserHostStatusChanged;
            RemoteUserHostStatusChanged(_remoteUser.IsRemoteUserHost);
        }

        _userManagementPanel = panel;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Handles visibility of buttons based on whether the local user is host or not.
    /// </summary>
    /// <param name="isLocalUserHost">Whether the local user in the room is the room host or not.</param>
    public void HostStateChanged(bool isLocalUserHost)
    {
        //Pass the updated host status to each individual selectable
        if (_remoteUserManagementSelectables != null)
        {
            foreach (var selectable in _remoteUserManagementSelectables)
            {
                selectable.HostStateChanged(isLocalUserHost);
            }
        }
    }

    /// <summary>
    /// Causes the Spectate Mode toggle to set its state to match the remote user's (without triggering a new event message)
    /// </summary>
    /// <param name="spectateState">The current spectator state of the remote user.</param>
    public void SpectateStateChanged(bool spectateState)
    {
        _spectateToggle.SetToggleState(spectateState);
    }

    /// <summary>
    /// Resets the entry to inactive and clears any stored data
    /// </summary>
    public void ClearEntryData()
    {
        if (_remoteUser != null)
        {
            _remoteUser.HostStatusChanged -= RemoteUserHostStatusChanged;
        }

        _clientNetworkBehaviour = null;
        _remoteUser = null;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Button input function for swapping this user into host.
    /// </summary>
    public void OnSwapHostButtonPressed()
    {
        _clientNetworkBehaviour.RemoteUser.PromoteUserToHost();
    }

    /// <summary>
    /// Button input function for swapping to this remote user's position.
    /// </summary>
    public void OnTeleportToUserButtonPressed()
    {
        _clientNetworkBehaviour.RemoteUser.TeleportToThisUser();
    }

    /// <summary>
    /// Button input function for switching the view to be locked to this remote user's viewport.
    /// </summary>
    public void OnSelectUserButtonPressed()
    {
        _userManagementPanel.SelectUser(_clientNetworkBehaviour);
    }

    /// <summary>
    /// Changes the visual state of the element based on whether the remote user is host.
    /// </summary>
    private void RemoteUserHostStatusChanged(bool remoteUserIsHost)
    {
        _backingImage.color = remoteUserIsHost ? _hostUserColor : _passiveUserColor;
        _hostStatusIndicator.SetActive(remoteUserIsHost);
    }
}
