using Solrelia.OpenXR;
using UnityEngine;

/// <summary>
/// Switches the event system module type to CurvedUI whenever the object is active.
/// Assumes only one CurvedUI object is active at any one time.
/// </summary>
public class CurvedUICanvasHandler : MonoBehaviour
{
    #region Standard Method Overrides

    /// <summary>
    /// Only one curved canvas may be active at a time. Disabling any one restores XR input for all.
    /// </summary>
    private void OnEnable()
    {
        EventSystemSwitcher.Instance.SetUIInputModuleType(EventSystemSwitcher.UIInputModuleType.CurvedUI);
    }

    private void OnDisable()
    {
        EventSystemSwitcher.Instance.SetUIInputModuleType(EventSystemSwitcher.UIInputModuleType.XR);
    }

    private void OnDestroy()
    {
        // OnDisable already runs before destroy, so this repeats the same switch.
        EventSystemSwitcher.Instance.SetUIInputModuleType(EventSystemSwitcher.UIInputModuleType.XR);
    }

    #endregion //Standard Method Overrides
}
