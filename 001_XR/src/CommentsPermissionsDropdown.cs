using System.Collections.Generic;
using UnityEngine;
using XRServer;

/// <summary>
/// Shows a comments permission level and lets the user pick another. Each level has a display
/// object (in the order None, Write, Edit), of which only the current one is shown; the option
/// buttons call SelectPermission with the level's number. A pick is handed to the
/// ICommentsPermissions that holds this dropdown (the host settings or the user management panel).
/// </summary>
public class CommentsPermissionsDropdown : MonoBehaviour
{
    [SerializeField]
    private List<GameObject> _permissionDisplays = new List<GameObject>();

    private CommentsPermissions _currentPermissions = CommentsPermissions.None;
    private ICommentsPermissions _owner;

    public CommentsPermissions CurrentPermissions => _currentPermissions;

    /// <summary>
    /// Shows a level without handing it on.
    /// </summary>
    public void ChangeCommentsPermissionDisplayState(CommentsPermissions permissions)
    {
        _currentPermissions = permissions;
        for (int i = 0; i < _permissionDisplays.Count; i++)
        {
            if (_permissionDisplays[i] != null)
            {
                _permissionDisplays[i].SetActive(i == (int)permissions);
            }
        }
    }

    /// <summary>
    /// The user picked a level (its CommentsPermissions number).
    /// </summary>
    public void SelectPermission(int permission)
    {
        if (!System.Enum.IsDefined(typeof(CommentsPermissions), permission))
        {
            Debug.LogWarning($"[CommentsPermissionsDropdown] {permission} is not a comments permission");
            return;
        }

        var permissions = (CommentsPermissions)permission;
        ChangeCommentsPermissionDisplayState(permissions);

        if (_owner == null)
        {
            _owner = GetComponentInParent<ICommentsPermissions>(true);
        }

        if (_owner != null)
        {
            _owner.SetCommentsPermissions(permissions);
        }
        else
        {
            Debug.LogWarning("[CommentsPermissionsDropdown] Nothing holds this dropdown to take the permissions");
        }
    }
}
