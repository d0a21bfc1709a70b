/*
 * In the VR panel, a change in edit permission also switches which title-bar collider is active:
 * the host collider while editing is allowed, the passive-user collider otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Waypoints
{
    public class WaypointsPanel : WaypointsPanelBase
    {
        [Header("VR Specific")]
        [SerializeField] BoxCollider _hostTitleBarCollider;
        [SerializeField] BoxCollider _passiveUserTitleBarCollider;
        protected override void OnCanEditStatusChanged(bool canEdit)
        {
            base.OnCanEditStatusChanged(canEdit);

            _hostTitleBarCollider.enabled = canEdit;
            _passiveUserTitleBarCollider.enabled = !canEdit;
        }
    }
}
