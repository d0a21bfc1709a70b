using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Handler class for the toggle present in each row of the Remote User Management panel.
/// </summary>
[RequireComponent(typeof(Toggle))]
public class RemoteUserManagementToggle : RemoteUserManagementSelectable
{
    [Header("Toggle")]
    [SerializeField]
    private Toggle _toggle = null;

    public void OnTogglePressed(bool toggleState)
    {
    }

    /// <summary>
    /// Supports the visual update of this element without triggering the associated event messages.
    /// </summary>
    /// <param name="toggleState">Whether the toggle should be on or off.</param>
    public void SetToggleState(bool toggleState)
    {
        _toggle.SetIsOnWithoutNotify(toggleState);
    }
}
