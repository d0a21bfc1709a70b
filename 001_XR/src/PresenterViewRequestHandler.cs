/*
 * Holds one pending presenter-view request in the host's list: it shows the requester's name and
 * runs the reject or accept callback that `CreateViewRequestEntry` supplies.
 */
using System;
using TMPro;
using UnityEngine;

public class PresenterViewRequestHandler : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _requesterName;

    public Action RejectAction;
    public Action AcceptAction;

    public void SetPresenterViewRequestHandler(string requesterName, Action rejectAction, Action acceptAction)
    {
        _requesterName.text = requesterName;
        RejectAction = rejectAction;
        AcceptAction = acceptAction;
    }

    /// <summary>
    /// Invokes the callback and then removes this entry from the list. A missing callback is
    /// skipped, but the entry is still destroyed.
    /// </summary>
    public void RejectRequest()
    {
        RejectAction?.Invoke();
        Destroy(gameObject);
    }

    public void AcceptRequest()
    {
        AcceptAction?.Invoke();
        Destroy(gameObject);
    }
}
