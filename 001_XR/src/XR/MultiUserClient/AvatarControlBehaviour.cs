/*
 * Keeps remote users' avatar visibility in step with a shared setting held by ApplicationManager.
 * ShowAvatars stores the new value and then applies it to current connections. OnEnable re-reads
 * the stored value, syncs the menu toggle and reapplies it.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
    public class AvatarControlBehaviour : MonoBehaviour
    {
        [SerializeField] private Solrelia.InteractionMenu.InteractionMenuToggle _avatarToggle;

        public void ShowAvatars(bool showAvatars)
        {
            ApplicationManager.Instance.SetIsShowingAvatars(showAvatars);
            SetAvatarState(showAvatars);
        }

        private void SetAvatarState(bool isShowing)
        {
            var connectionsManager = MultiUserConnectionsManager.Instance;

            // With no connections manager, nothing is applied, but ShowAvatars has already stored
            // the value.
            if (connectionsManager != null)
            {
                var connections = connectionsManager.GetCurrentConnections();
                
                foreach (var connection in connections.Values)
                {
                    // Null entries and the local player are skipped, so only remote avatars
                    // change.
                    if (connection != null && !connection.IsLocalPlayer)
                    {
                        connection.RemoteUser.SetAvatarState(isShowing);
                    }
                }
            }
        }

        private void OnEnable()
        {
            var isShowingAvatars = ApplicationManager.Instance.IsShowingAvatars;

            if (_avatarToggle.LinkedToggle.isOn != isShowingAvatars)
            {
                // Unity's SetIsOnWithoutNotify updates the toggle without raising its
                // value-changed event.
                _avatarToggle.LinkedToggle.SetIsOnWithoutNotify(isShowingAvatars);
            }

            SetAvatarState(isShowingAvatars);
        }

        private void Start()
        {
            _avatarToggle.SetCanIgnoreResetRequests(true);
        }
    }
}
