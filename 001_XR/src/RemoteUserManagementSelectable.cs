using XR.General;
using UnityEngine;

/// <summary>
/// Base class for anything contained within the Remote User Management panel.
/// </summary>
[RequireComponent(typeof(ButtonBehaviour))]
[RequireComponent(typeof(UITooltipBehaviour))]
public class RemoteUserManagementSelectable : MonoBehaviour
{
    [SerializeField]
    protected ButtonBehaviour _buttonBehaviour = null;
    [SerializeField]
    protected UITooltipBehaviour _tooltipBehaviour = null;
    [SerializeField]
    private bool _fullyHideButton = true;

    [Header("Availability Checks")]
    [SerializeField]
    private bool _isHostOnly;
    [SerializeField]
    private bool _requiresHostControl;

    [Header("Selectable Platform Availability")]
    [SerializeField]
    private PlatformType _availablePlatformTypes;

    /// <summary>
    /// Sets the object active or inactive based on whether the button is available to this remote user. 
    /// </summary>
    /// <param name="isHost">Whether the local user is the room host.</param>
    public void HostStateChanged(bool isHost)
    {
        //Perform host state checks
        if (_isHostOnly && !isHost)
        {
            SetSelectableVisibility(false);
            return;
        }

        //Perform device type checks
        var platform = BaseDeviceManager.Instance.GetDevicePlatformType();
        if (platform != null && (_availablePlatformTypes & platform.Value) != platform)
        {
            SetSelectableVisibility(false);
            return;
        }

        SetSelectableVisibility(true);
    }

    private void SetSelectableVisibility(bool visible)
    {
        if (_fullyHideButton)
        {
            gameObject.SetActive(visible);
        }
        else
        {
            _buttonBehaviour.interactable = visible;
        }
    }
}
