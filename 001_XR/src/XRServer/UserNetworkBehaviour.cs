#if UNITY_EDITOR
using UnityEditor;
#endif

using System;
using UnityEngine;
using Unity.Netcode;

namespace XRServer
{
    /// <summary>
    /// A proxy for the IUserBehaviour interface.
    /// </summary>
    public class UserNetworkBehaviour : NetworkBehaviour
    {
        /// <summary>
        /// Network variables.
        /// </summary>
        private readonly NetworkVariable<Vector3> _position = new NetworkVariable<Vector3>(Vector3.zero);
        private readonly NetworkVariable<Vector3> _rotation = new NetworkVariable<Vector3>(Vector3.zero);
        private readonly NetworkVariable<AvatarData> _avatarData = new NetworkVariable<AvatarData>();
        private readonly NetworkVariable<bool> _isActiveHost = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<NGOString> _anchorId = new NetworkVariable<NGOString>();

        /// <summary>
        /// True to log verbose messages.
        /// </summary>
        private bool _isVerbose;

        public ulong ClientID => OwnerClientId;

        public AvatarData AvatarData => _avatarData.Value;
        public bool HasAvatarData => !string.IsNullOrEmpty(_avatarData.Value.userName);
        public bool IsActiveHost => _isActiveHost.Value;
        public string AnchorId => _anchorId.Value.ToString();
        public bool HasSharedAnchor => _anchorId.Value.hasText;
        public bool CanWriteComments => CanEditComments || _commentsPermissions.Value == CommentsPermissions.Write;
        public bool CanEditComments => _isActiveHost.Value || _commentsPermissions.Value == CommentsPermissions.Edit;
        public CommentsPermissions UserCommentsPermissions => _commentsPermissions.Value;
        public CommentsPermissions DefaultCommentsPermissions => _defaultPermissions.Value;

        /// <summary>
        /// The user behaviours.
        /// </summary>
        private IUserBehaviour _userBehaviour;
        private readonly NetworkVariable<CommentsPermissions> _commentsPermissions = new NetworkVariable<CommentsPermissions>(CommentsPermissions.None);
        private readonly NetworkVariable<CommentsPermissions> _defaultPermissions = new NetworkVariable<CommentsPermissions>(CommentsPermissions.None);

        public void SetActiveHost()
        {
            if (!IsServer) return;
            if (_isVerbose) Log($"UserNetworkBehaviour.SetActiveHost() [ID={OwnerClientId}]");
            _isActiveHost.Value = true;
        }
        public void Initialise(Vector3 position, Vector3 rotation)
        {
            if (!IsServer) return;
            if (_isVerbose) Log($"UserNetworkBehaviour.Initialise({position}, {rotation}) [ID={OwnerClientId}]");
            _position.Value = position;
            _rotation.Value = rotation;
            ClientTransformClientRpc(_position.Value, _rotation.Value);
        }
        public void SetInitialCommentsPermissions(CommentsPermissions permissions)
        {
            if (!IsServer) return;
            _commentsPermissions.Value = permissions;
        }
        public void SetDefaultCommentsPermissions(CommentsPermissions permissions)
        {
            if (!IsServer) return;
            _defaultPermissions.Value = permissions;
        }

        /// <summary>
        /// Network spawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Initialise();
            if (_isVerbose) Log($"UserNetworkBehaviour.OnNetworkSpawn() position={_position.Value} [ID={OwnerClientId}]");
            _isActiveHost.OnValueChanged += UpdateHostHandler;
            _commentsPermissions.OnValueChanged += CommentsPermissionsValueChanged;

            // Start the user behaviour.
            if (IsClient)
            {
                // Start the client.
                if (_isVerbose) Log($"UserNetworkBehaviour.OnStartClient() IsOwner={IsOwner} [ID={OwnerClientId}]");
                _userBehaviour.StartClient();
                _userBehaviour.SetTransform(_position.Value, _rotation.Value);

                // Start the local player if the owner.
                if (IsOwner)
                {
                    if (_isVerbose) Log($"UserNetworkBehaviour.OnStartLocalPlayer() position={_position.Value} [ID={OwnerClientId}]");
                    _userBehaviour.StartLocalPlayer();
                }
                // Else this is a remote player so refresh transform on network variable updates.
                else
                {
                    _position.OnValueChanged += RefreshTransform;
                    _rotation.OnValueChanged += RefreshTransform;
                }

            }
            else
            {
                // Start the server.
                if (_isVerbose) Log($"UserNetworkBehaviour.OnStartServer() [ID={OwnerClientId}]");
                _anchorId.Value = new NGOString();
                _userBehaviour.StartServer();
            }
        }

        /// <summary>
        /// Network despawn.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.OnNetworkDespawn() [ID={OwnerClientId}]");
            base.OnNetworkDespawn();
            _isActiveHost.OnValueChanged -= UpdateHostHandler;
            _commentsPermissions.OnValueChanged -= CommentsPermissionsValueChanged;
            if (IsClient && (!IsOwner))
            {
                _position.OnValueChanged -= RefreshTransform;
                _rotation.OnValueChanged -= RefreshTransform;
            }
            _userBehaviour.RemoveFromSession();
        }

        /// <summary>
        /// Sets the client transform on the server.
        /// </summary>
        [ServerRpc]
        public void SetClientTransformServerRpc(Vector3 position, Vector3 rotation)
        {
            _position.Value = position;
            _rotation.Value = rotation;
            _userBehaviour.SetTransform(position, rotation);
        }
        
        /// <summary>
        /// Sets the client anchor id.
        /// </summary>
        [ServerRpc]
        public void SetAnchorIdServerRpc(string id)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.CmdSetAnchorId({id}) [ID={OwnerClientId}]");
            _anchorId.Value = new NGOString(id);
        }
        
        /// <summary>
        /// Sets the host.
        /// </summary>
        [ServerRpc]
        public void SetHostServerRpc(ulong clientId)
        {
            var networkManager = Unity.Netcode.NetworkManager.Singleton;

            if (_isVerbose) Log($"UserNetworkBehaviour.CmdSetHost({clientId}) [ID={OwnerClientId}]");
            if (_isActiveHost.Value)
            {
                var newClient = networkManager.FindClient(clientId);
                if (newClient != null)
                {
                    // Clear the old host.
                    UpdateHost(false);
                    // Set the new host.
                    var newHostUser = newClient.PlayerObject.GetComponent<UserNetworkBehaviour>();
                    newHostUser.UpdateHost(true);
                }
                else
                {
                    Log("UserNetworkBehaviour.CmdSetHost - Warning: user not found!");
                }

            }
            else Log("UserNetworkBehaviour.CmdSetHost - Warning: not the active host!");
        }

        [ServerRpc]
        public void SetAnchorCreatorServerRpc(float floorHeight, Vector3 position, Vector3 rotation)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetAnchorCreator({floorHeight}, {position}, {rotation}) [ID={OwnerClientId}]");
            _userBehaviour.SetAnchorCreator(floorHeight, position, rotation);
        }
        
        /// <summary>
        /// State updates.
        /// </summary>
        [ServerRpc]
        public void RequestStateServerRpc()
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.CmdRequestState() [ID={OwnerClientId}]");
            _userBehaviour.RequestState();
        }

        /// <summary>
        /// Updates the clients controller transforms.
        /// </summary>
        [ServerRpc]
        public void SetClientControllerTransformServerRpc(
            Vector3 pPosition,
            Vector3 pRotation,
            Vector3 sPosition,
            Vector3 sRotation)
        {
            _userBehaviour.SetControllerTransform(pPosition, pRotation, sPosition, sRotation);
        }
        
        /// <summary>
        /// Updates the client pointer.
        /// </summary>
        [ServerRpc]
        public void SetClientPointerServerRpc(
            bool transmit, Vector3 position,
            Vector3 rotation, float length)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetClientPointer({transmit}, {position}, {rotation}, {length}) [ID={OwnerClientId}]");
            _userBehaviour.SetPointerTransform(transmit, position, rotation, length);
        }
        
        /// <summary>
        /// Shares a pointer pin.
        /// </summary>
        [ServerRpc]
        public void CreateClientPointerPinServerRpc(string meshName, int index,
            Vector3 position, Vector3 rotation, int componentInstanceID)
        {
            _userBehaviour.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
        }
        
        /// <summary>
        /// Removes a pointer pin.
        /// </summary>
        [ServerRpc]
        public void DeleteClientPointerPinServerRpc(int index)
        {
            _userBehaviour.DeletePointerPin(index);
        }
        
        /// <summary>
        /// Loads a pdf on the clients.
        /// </summary>
        [ServerRpc]
        public void LoadDocumentServerRpc(string documentId, long fileSize, string documentName)
        {
            _userBehaviour.LoadDocument(documentId, fileSize, documentName);
        }
        
        /// <summary>
        /// Requests to start mirroring.
        /// </summary>
        [ServerRpc]
        public void HostViewRequestServerRpc(ulong clientId)
        {
            _userBehaviour.HostViewRequest(clientId);
        }

        /// <summary>
        /// Responds to requesting to mirror.
        /// </summary>
        [ServerRpc]
        public void HostViewResponseServerRpc(ulong clientId, bool connectionReady, string connectionString, int width, int height)
        {
            _userBehaviour.HostViewResponse(clientId, connectionReady, connectionString, width, height);
        }

        /// <summary>
        /// Notifies the comments behaviour that comments changed.
        /// </summary>
        [ServerRpc]
        public void NotifyCommentsChangedServerRpc()
        {
            _userBehaviour.NotifyCommentsChanged();
        }

        /// <summary>
        /// Notifies the comments behaviour that comments changed.
        /// </summary>
        [ServerRpc]
        public void NotifyCommentsChangedServerRpc(ulong clientID, bool commentsListingChanged)
        {
            _userBehaviour.NotifyCommentsChanged(clientID, commentsListingChanged);
        }

        /// <summary>
        /// Sets the avatar the other users see for this user.
        /// </summary>
        [ServerRpc]
        public void SetUserDataServerRpc(AvatarData avatarData)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetUserData({avatarData}) [ID={OwnerClientId}]");
            _avatarData.Value = avatarData;
        }

        /// <summary>
        /// Loads a model and its experience for the whole session; only the active host may.
        /// </summary>
        [ServerRpc]
        public void LoadServerRpc(string itemId, ExperienceType expType, string expId, bool useLayoutHeightOffset, NGOString[] additiveExperiences)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.Load({itemId}, {expType}, {expId}, {useLayoutHeightOffset}) [ID={OwnerClientId}]");
            if (_isActiveHost.Value)
            {
                var additiveExperienceIds = additiveExperiences?.ToArray();
                // The session's model object takes the experience first, then the model, which
                // makes every client load them.
                foreach (var networkObject in Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjectsList)
                {
                    var cadModel = networkObject.GetComponent<CADModelNetworkBehaviour>();
                    if (cadModel == null) continue;
                    cadModel.SetModelExperienceData(expType, expId, useLayoutHeightOffset,
                        additiveExperienceIds == null ? null : new System.Collections.Generic.List<string>(additiveExperienceIds));
                    cadModel.SetModelData(itemId);
                }
                _userBehaviour.Load(itemId, expType, expId, useLayoutHeightOffset, additiveExperienceIds);
            }
            else Log("UserNetworkBehaviour.Load - Warning: not the active host!");
        }

        /// <summary>
        /// Sets the comments permissions of one user; only the active host may.
        /// </summary>
        [ServerRpc]
        public void SetUserCommentsPermissionsServerRpc(ulong clientId, CommentsPermissions permissions)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetUserCommentsPermissions({clientId}, {permissions}) [ID={OwnerClientId}]");
            if (_isActiveHost.Value)
            {
                var client = Unity.Netcode.NetworkManager.Singleton.FindClient(clientId);
                var user = client != null && client.PlayerObject != null ? client.PlayerObject.GetComponent<UserNetworkBehaviour>() : null;
                if (user != null)
                {
                    user.UpdateCommentsPermissions(permissions);
                }
                else
                {
                    Log("UserNetworkBehaviour.SetUserCommentsPermissions - Warning: user not found!");
                }
            }
            else Log("UserNetworkBehaviour.SetUserCommentsPermissions - Warning: not the active host!");
        }

        /// <summary>
        /// Sets the comments permissions of the session by default, kept by every user; only the
        /// active host may.
        /// </summary>
        [ServerRpc]
        public void SetDefaultCommentsPermissionsServerRpc(CommentsPermissions permissions)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetDefaultCommentsPermissions({permissions}) [ID={OwnerClientId}]");
            if (_isActiveHost.Value)
            {
                foreach (var client in Unity.Netcode.NetworkManager.Singleton.ConnectedClientsList)
                {
                    var user = client.PlayerObject != null ? client.PlayerObject.GetComponent<UserNetworkBehaviour>() : null;
                    if (user != null)
                    {
                        user.SetDefaultCommentsPermissions(permissions);
                    }
                }
                _userBehaviour.SetDefaultCommentsPermissions(permissions);
            }
            else Log("UserNetworkBehaviour.SetDefaultCommentsPermissions - Warning: not the active host!");
        }

        /// <summary>
        /// Sets the client transform on all clients.
        /// </summary>
        [ClientRpc]
        public void ClientTransformClientRpc(Vector3 position, Vector3 rotation)
        {
            _userBehaviour.SetTransform(position, rotation);
        }
        
        /// <summary>
        /// Updates the clients controller transforms.
        /// </summary>
        [ClientRpc]
        public void ClientControllerTransformClientRpc(
            Vector3 pPosition,
            Vector3 pRotation,
            Vector3 sPosition,
            Vector3 sRotation)
        {
            _userBehaviour.SetControllerTransform(pPosition, pRotation, sPosition, sRotation);
        }
        
        /// <summary>
        /// Updates the client pointer.
        /// </summary>
        [ClientRpc]
        public void ClientPointerClientRpc(
            bool transmit, Vector3 position,
            Vector3 rotation, float length)
        {
            _userBehaviour.SetPointerTransform(transmit, position, rotation, length);
        }
        
        /// <summary>
        /// Shares a pointer pin.
        /// </summary>
        [ClientRpc]
        public void CreateClientPointerPinClientRpc(string meshName, int index,
            Vector3 position, Vector3 rotation, int componentInstanceID)
        {
            _userBehaviour.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
        }
        
        /// <summary>
        /// Removes a pointer pin.
        /// </summary>
        [ClientRpc]
        public void DeleteClientPointerPinClientRpc(int index)
        {
            _userBehaviour.DeletePointerPin(index);
        }
        
        /// <summary>
        /// Loads a pdf on the clients.
        /// </summary>
        [ClientRpc]
        public void LoadDocumentClientRpc(string documentId, long fileSize, string documentName)
        {
            _userBehaviour.LoadDocument(documentId, fileSize, documentName);
        }

        /// <summary>
        /// Requests to start mirroring.
        /// </summary>
        [ClientRpc]
        public void HostViewRequestClientRpc(ulong clientId)
        {
            _userBehaviour.HostViewRequest(clientId);
        }

        /// <summary>
        /// Responds to requesting to mirror.
        /// </summary>
        [ClientRpc]
        public void HostViewResponseClientRpc(ulong clientId, bool connectionReady, string connectionString, int width, int height)
        {
            _userBehaviour.HostViewResponse(clientId, connectionReady, connectionString, width, height);
        }

        /// <summary>
        /// Notifies the comments behaviour that comments changed.
        /// </summary>
        [ClientRpc]
        public void NotifyCommentsChangedClientRpc()
        {
            _userBehaviour.NotifyCommentsChanged();
        }

        /// <summary>
        /// Notifies the comments behaviour that comments changed.
        /// </summary>
        [ClientRpc]
        public void NotifyCommentsChangedClientRpc(ulong clientID, bool commentsListingChanged)
        {
            _userBehaviour.NotifyCommentsChanged(clientID, commentsListingChanged);
        }

        private void UpdateHost(bool isHost)
        {
            Log($"[UserNetwork] Set host state to {isHost} for user {OwnerClientId}");
            if (_isActiveHost.Value != isHost)
            {
                try
                {
                    _isActiveHost.Value = isHost;
                }
                catch (Exception e)
                {
                    Debug.LogError("[UserNet] Failed to set host: " + e.Message);
                }
            }
            _userBehaviour.SetHostState(isHost);
        }
        
        private void UpdateHostHandler(bool previousValue, bool newValue)
        {
            Log($"[UserNetwork] Host changed from {previousValue} to {newValue} for user {OwnerClientId}");
            UpdateHost(newValue);
        }

        /// <summary>
        /// Initialises.
        /// </summary>
        private void Initialise()
        {
            if (ClientServerManager.Instance == null) Log("ClientServerManager is not available!");
            _isVerbose = ClientServerManager.Instance.IsVerbose;
            if (_isVerbose) Log($"UserNetworkBehaviour.Initialise() [ID={OwnerClientId}]");
            _userBehaviour = ClientServerManager.Instance.CreateBehaviour<IUserBehaviour>(this);
        }
        
        private void RefreshTransform(Vector3 _, Vector3 __)
        {
            _userBehaviour.SetTransform(_position.Value, _rotation.Value);
        }
        
        private void UpdateCommentsPermissions(CommentsPermissions permissions)
        {
            _commentsPermissions.Value = permissions;
        }
        
        private void CommentsPermissionsValueChanged(CommentsPermissions previousValue, CommentsPermissions newValue)
        {
            _userBehaviour.SetUserCommentsPermissions(newValue);
        }

        /// <summary>
        /// Logs messages.
        /// </summary>
        /// <param name="message">The message to log.</param>
        private void Log(string message)
        {
            if (IsClient) Debug.Log(message);
            else Console.WriteLine(message);
        }
    }
}
