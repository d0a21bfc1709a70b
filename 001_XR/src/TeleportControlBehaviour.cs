using Solrelia.OpenXR;
using UnityEngine;

/// <summary>
/// Handles the visual display of ray-cast teleport. Intended to function in either Hand or Controller mode, in a behaviour-agnostic way.
/// </summary>
public class TeleportControlBehaviour : MonoBehaviour
{
    [SerializeField]
    private GameObject _steamVRTeleporting = null;

    /// <summary>
    /// Simple check that manages whether the beam graphic should be displayed or not.
    /// <br>Shows or hides all child elements, and the SteamVR teleport object if one is assigned.</br>
    /// </summary>
    /// <param name="isActive">The teleport state.</param>
    private void TeleportModeChangedHandler(bool isActive)
    {
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(isActive);
        }

        if (_steamVRTeleporting != null)
        {
            _steamVRTeleporting.SetActive(isActive);
        }
    }

    #region Lifecycle

    void Start()
    {
        NavigationBehaviour.Instance.TeleportModeChange += TeleportModeChangedHandler;

        //Do a one-time check that inits this component as already active if it's started after teleport mode has been activated.
        if (NavigationBehaviour.Instance.IsTeleportActive)
        {
            TeleportModeChangedHandler(true);
        }
    }

    void OnDestroy()
    {
        NavigationBehaviour.Instance.TeleportModeChange -= TeleportModeChangedHandler;
        TeleportModeChangedHandler(false);
    }
    #endregion
}
