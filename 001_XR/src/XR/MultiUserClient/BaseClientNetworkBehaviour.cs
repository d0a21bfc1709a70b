/*
 * Represents one session user on this client. For a remote user it instantiates an avatar from a
 * prefab and forwards incoming head, controller, pointer and pin updates to it. For the local
 * player it discards that avatar, sends the avatar data and registers as the local user. It then
 * polls the main camera on a fixed interval and sends pose and pointer updates only when they
 * change. Host state is routed to the client main for the local player and to the avatar
 * otherwise. Several interface members are deliberately empty.
 */
namespace XR.MultiUserClient
{
    using System.Collections;
    using External;
    using UnityEngine;
    using XRServer;

    public abstract class BaseClientNetworkBehaviour : MonoBehaviour, IUserBehaviour
    {
        /// <summary>
        /// Cached in Start, and read by UpdateLocalUserPosition.
        /// </summary>
        private Transform _cameraTrans;
        private Vector3 _lastPositionSent = Vector3.zero;
        private Vector3 _lastRotationSent = Vector3.zero;
        private Vector3 _lastPointerPositionSent = Vector3.zero;
        private Vector3 _lastPointerRotationSent = Vector3.zero;

        protected UserNetworkBehaviour _userNetworkBehaviour;
        private GameObject _clientUser;
        protected bool _isLocalPlayer;
        /// <summary>
        /// Ensures that only the first transform the server sends for the local player is applied
        /// to it.
        /// </summary>
        private bool _hasSetStartTransform;
        private float _lastPointerDistanceSent;
        protected IRemoteUser _remoteUser;
        private PointerPlacementBehaviour _pointerPlacementBehaviour;

        public RemoteUserBehaviour RemoteUser => (RemoteUserBehaviour)_remoteUser;
        public bool IsLocalPlayer => _isLocalPlayer;
        public CommentsPermissions UserCommentsPermissions => _userNetworkBehaviour.UserCommentsPermissions;

        public void StartServer()
        {
        }

        public virtual void StartClient()
        {
            // The avatar is parented under this user and keeps the prefab's local pose, because
            // worldPositionStays is false.
            _clientUser = Instantiate(BaseNetworkClientMain.Instance.RemoteUserPrefab, transform, false);
            _remoteUser = _clientUser.GetComponent<IRemoteUser>();

            StartCoroutine(WaitForUserData());
        }

        public virtual void StartLocalPlayer()
        {
            _isLocalPlayer = true;

            if (_clientUser != null)
            {
                // Destroy is deferred until the end of the frame, but the avatar reference is
                // dropped immediately so nothing forwards to it.
                Destroy(_clientUser);
            }
            _remoteUser = null;

            _userNetworkBehaviour.SetUserDataServerRpc(MultiUserGlobalData.AvatarData);
            BaseNetworkClientMain.Instance.SetLocalUser(_userNetworkBehaviour);
            // Polls with no initial delay, every UpdateTime seconds.
            InvokeRepeating(nameof(UpdateLocalUserPosition), 0, BaseNetworkClientMain.Instance.UpdateTime);

            _pointerPlacementBehaviour = gameObject.AddComponent<PointerPlacementBehaviour>();
            _pointerPlacementBehaviour.Initialize(_userNetworkBehaviour);
        }

        public void RemoveFromSession()
        {
            MultiUserConnectionsManager.Instance.ClientDisconnected(this as ClientNetworkBehaviour);
            // The object is deactivated immediately, since Destroy only takes effect at the end of
            // the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        public void SetTransform(Vector3 position, Vector3 rotation)
        {
            if (!_isLocalPlayer)
            {
                _remoteUser.SetTargetTransform(position, rotation);
            }
            else
            {
                if (!_hasSetStartTransform)
                {
                    SetLocalPlayerTransform(position, rotation);
                }
            }
        }

        public void Load(string itemId, ExperienceType expType, string expId, bool useLayoutHeightOffset, string[] additiveExperiences)
        {
            // Do nothing. Only existed to satisfy the IUserBehaviour interface.
        }

        /// <summary>
        /// For the local player, host state changes the client main's presenter state. For a remote
        /// user, it changes the avatar. Either way, a user becoming host notifies the connections
        /// manager.
        /// </summary>
        public void SetHostState(bool isHost)
        {
            if (_isLocalPlayer)
            {
                BaseNetworkClientMain.Instance.SetPresenterState(isHost);
            }
            else
            {
                _remoteUser.SetHostState(isHost);
            }

            if (isHost)
            {
                MultiUserConnectionsManager.Instance.HostChanged();
            }
        }

        public void SetAnchorCreator(float floorHeight, Vector3 position, Vector3 rotation)
        {
            // Do nothing, to satisfy interface
        }

        public void RequestState()
        {
            // Don't care
        }

        public void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation)
        {
            if (!_isLocalPlayer)
            {
                _remoteUser.SetControllerTransform(pPosition, pRotation, sPosition, sRotation);
            }
        }

        public void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length)
        {
            if (!_isLocalPlayer)
            {
                _remoteUser.SetPointerTransform(transmit, position, rotation, length);
            }
        }

        public void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
        {
            if (!_isLocalPlayer)
            {
                _remoteUser.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
            }
        }

        public void DeletePointerPin(int index)
        {
            if (!_isLocalPlayer)
            {
                _remoteUser.DeletePointerPin(index);
            }
        }

        public virtual void HostViewRequest(ulong clientId)
        {
            // Do nothing - to satisfy interface
        }

        public virtual void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height)
        {
            // Do nothing - to satisfy interface
        }

        public void LoadDocument(string documentId, long fileSize, string documentName)
        {
            // Do nothing
        }

        public void SetDefaultCommentsPermissions(CommentsPermissions defaultPermissions)
        {
            // Do nothing
        }

        /// <summary>
        /// Permission changes for remote users are ignored here.
        /// </summary>
        public void SetUserCommentsPermissions(CommentsPermissions permissions)
        {
            if(_isLocalPlayer)
            {
                BaseNetworkClientMain.Instance.CommentsPermissionsChanged(permissions);
            }
        }

        public void NotifyCommentsChanged()
        {
            BaseNetworkClientMain.Instance.NotifyCommentsChanged();
        }

        public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
        {
            BaseNetworkClientMain.Instance.NotifyCommentsChanged(clientID, commentsListingChanged);
        }

        private void SetLocalPlayerTransform(Vector3 position, Vector3 rotation)
        {
            _hasSetStartTransform = true;
            ApplicationManager.Instance.SetPlayerTransform(position, rotation);
        }

        private void UpdateLocalUserPosition()
        {
            if (!BaseNetworkClientMain.Instance.IsConnected)
            {
                // CancelInvoke stops every pending invoke on this component, which ends the
                // polling once the connection is lost.
                CancelInvoke();
                return;
            }

            // The camera's world pose is copied onto this transform first, and the change test
            // uses the resulting local values. For example, a 5 mm head movement (0.005 < 0.01)
            // sends nothing until the drift grows past 0.01.
            transform.SetPositionAndRotation(_cameraTrans.position, _cameraTrans.rotation);
            if (Vector3.Distance(transform.localPosition, _lastPositionSent) > 0.01f ||
                Vector3.Distance(transform.localEulerAngles, _lastRotationSent) > 0.01f)
            {
                _lastPositionSent = transform.localPosition;
                _lastRotationSent = transform.localEulerAngles;
                _userNetworkBehaviour.SetClientTransformServerRpc(_lastPositionSent, _lastRotationSent);
            }

            // Gives subclasses a slot after the pose send and before the pointer send, on every
            // poll.
            PerformAdditionalProcessing();

            Vector3 pointerOrigin;
            Vector3 pointerOrientation;
            float pointerLength;
            // While a pointer is being transmitted and data is available, only changes are sent.
            // Otherwise a single "off" message is sent.
            if (MultiUserManager.Instance.IsTransmittingPointer && GetPointerData(out pointerOrigin, out pointerOrientation, out pointerLength))
            {
                // Length is compared exactly, while origin and orientation use a 0.01 distance
                // threshold.
                if (pointerLength != _lastPointerDistanceSent || (Vector3.Distance(pointerOrigin, _lastPointerPositionSent) > 0.01f) ||
                    (Vector3.Distance(pointerOrientation, _lastPointerRotationSent) > 0.01f))
                {
                    _lastPointerPositionSent = pointerOrigin;
                    _lastPointerRotationSent = pointerOrientation;
                    _lastPointerDistanceSent = pointerLength;
                    _userNetworkBehaviour.SetClientPointerServerRpc(true, _lastPointerPositionSent, _lastPointerRotationSent, _lastPointerDistanceSent);
                }
            }
            else if (_lastPointerDistanceSent != 0f ||
                _lastPointerPositionSent != Vector3.zero ||
                _lastPointerRotationSent != Vector3.zero)
            {
                // Zeroing the last-sent values makes the else-if false on the next poll, so the
                // off message goes out only once until the pointer is sent again.
                _lastPointerPositionSent = Vector3.zero;
                _lastPointerRotationSent = Vector3.zero;
                _lastPointerDistanceSent = 0f;
                _userNetworkBehaviour.SetClientPointerServerRpc(false, Vector3.zero, Vector3.zero, 0f);
            }
        }

        protected virtual void PerformAdditionalProcessing()
        {
        }

        /// <summary>
        /// Returning false means there is no pointer this poll, which triggers the off message.
        /// </summary>
        protected abstract bool GetPointerData(out Vector3 origin, out Vector3 orientation, out float length);

        /// <summary>
        /// Waits for the avatar data to arrive. Only a user with an avatar applies the data and
        /// reports as connected, but host state is applied in both cases.
        /// </summary>
        protected virtual IEnumerator WaitForUserData()
        {
            yield return new WaitUntil(delegate { return _userNetworkBehaviour.HasAvatarData; });

            if (_remoteUser != null)
            {
                _remoteUser.SetUserData(_userNetworkBehaviour.AvatarData);
                MultiUserConnectionsManager.Instance.ClientConnected(this as ClientNetworkBehaviour);
            }

            SetHostState(_userNetworkBehaviour.IsActiveHost);
        }

        private void Start()
        {
            // Camera.main requires a camera tagged MainCamera to exist when Start runs.
            _cameraTrans = Camera.main.transform;
        }

        private void OnDestroy()
        {
            // Stops position polling before the avatar is destroyed with this user.
            CancelInvoke();

            if (_clientUser != null)
            {
                Destroy(_clientUser);
                _clientUser = null;
            }
        }
    }
}
