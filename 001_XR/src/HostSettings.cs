/*
 * Host settings panel that shows the session's default comments permissions in a dropdown each
 * time it opens. A changed choice is sent to the server as the new default through the local
 * user's server RPC.
 */
using UnityEngine;
using XRServer;

public class HostSettings : MonoBehaviour, ICommentsPermissions
{
    [SerializeField] private CommentsPermissionsDropdown _commentsDropdown;

    public void SetCommentsPermissions(CommentsPermissions permissions)
    {
        XR.MultiUserClient.BaseNetworkClientMain.Instance.LocalUserBehaviour.SetDefaultCommentsPermissionsServerRpc(permissions);
    }

    public void OpenHostSettingsButtonPressed()
    {
        gameObject.SetActive(true);
    }

    public void CloseButtonPressed()
    {
        gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        var commentsPermissions = XR.MultiUserClient.BaseNetworkClientMain.Instance.LocalUserBehaviour.DefaultCommentsPermissions;
        _commentsDropdown.ChangeCommentsPermissionDisplayState(commentsPermissions);
    }
}
