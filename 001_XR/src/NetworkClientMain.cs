using System.Collections;
using UnityEngine;
using XR.MultiUserClient;
using XR.ProductionLayout;

/// <summary>
/// Overridden network client that leaves two-handed grab mode before passing host, and exposes the spectating user prefab.
/// </summary>
public class NetworkClientMain : BaseNetworkClientMain
{
    [SerializeField] private GameObject _spectatingUserPrefab;
    public GameObject SpectatingUserPrefab => _spectatingUserPrefab;

    /// <summary>
    /// Two-handed grab mode is switched off before the base host hand-over runs, so the grab does
    /// not stay active while host changes.
    /// </summary>
    protected override void PassHost(ulong Id)
    {
        if (ApplicationManager.Instance.CurrentlyInTwoHandedGrabMode && LayoutBehaviour.Instance != null)
        {
            LayoutBehaviour.Instance.GrabTwoHandedSelectionMode(isOn: false);
        }
        base.PassHost(Id);
        StartCoroutine(PassHostAfterDelay(Id));
    }

    /// <summary>
    /// Sends the host RPC 0.05 seconds after the base hand-over, so it goes out a few frames after
    /// PassHost returns rather than in the same call.
    /// </summary>
    private IEnumerator PassHostAfterDelay(ulong Id)
    {
        yield return new WaitForSeconds(0.05f);
        _localUserBehaviour.SetHostServerRpc(Id);
    }
}
