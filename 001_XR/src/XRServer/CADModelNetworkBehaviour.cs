/*
 * Keeps one CAD model instance's experience settings, model id and transform in step between the
 * server and its clients, and drives a local ICADModel created through ClientServerManager.
 * Experience data given before spawn is held in config fields and written into the network
 * variables when Initialise runs on the server during OnNetworkSpawn. On spawn, clients load the
 * model if a model id with text has already been replicated and apply the current transform, while
 * the server resets the model id and transform to defaults. Later the server loads a model through
 * SetModelData and a client RPC, takes transform changes through SetTransformServerRpc, and passes
 * component selection from a server RPC on to clients.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using XRRemoteNetworking;

namespace XRServer
{
    /// <summary>
    ///     NetworkBehaviour for the CAD Model.
    ///     This is the network coordinator for all clients and the server for the
    ///     model (xyz location, rotation and selected component). An instance of this is
    ///     created per CAD Model Instance in the scene.
    /// </summary>
    public partial class CADModelNetworkBehaviour : NetworkBehaviour
    {
        #region NetworkVariable Properties
        
        /// <summary>
        /// Each of these network variables can be read by everyone but written only by the server,
        /// so clients change them only by calling the server RPCs.
        /// </summary>
        private readonly NetworkVariable<bool> _useLayoutHeightOffset = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<ExperienceType> _expType = new NetworkVariable<ExperienceType>(ExperienceType.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NGOString> _expId = new NetworkVariable<NGOString>(null, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NGOString> _modelId = new NetworkVariable<NGOString>(null, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<Vector3> _position = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Vector3> _rotation = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Starts at 0; the server sets it to 1 in OnNetworkSpawn.
        /// </summary>
        private readonly NetworkVariable<float> _scale = new NetworkVariable<float>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        
        #endregion

        /// <summary>
        /// Created in Awake so that it exists before OnNetworkSpawn and ConfigureNetworkData read
        /// or fill it.
        /// </summary>
        private NetworkList<FixedString64Bytes> _additionalExperienceIds;
        private ICADModel _cadModel;
        private bool _isVerbose;
        private bool _hasInitialised;
        /// <summary>
        /// These config fields hold the last SetModelExperienceData values given before Initialise;
        /// the server writes them into the network variables when Initialise runs.
        /// </summary>
        private string _configId = string.Empty;
        /// <summary>
        /// Not a network variable: the server sets it in ComponentSelectServerRpc, and a client
        /// gets it only through TargetStateClientRpc.
        /// </summary>
        private string _selectedComponent;
        private ExperienceType _configExpType;
        private bool _configUseLayoutHeightOffset = false;
        private List<string> _configAdditionalExperienceIds = null;
        public string SelectedComponent => _selectedComponent;

        public void RefreshTransform()
        {
            // Needs _cadModel, so it must not be called before Initialise has run.
            _cadModel.SetTransform(_position.Value, _rotation.Value, _scale.Value);
        }
        
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            
            // Must run first because it creates _cadModel, and on the server it writes any
            // buffered experience data into the network variables.
            Initialise();
            
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.OnNetworkSpawn() IsServer={IsServer}, IsClient={IsClient}, IsHost={IsHost} [ID={OwnerClientId}]");
            }
            
            _modelId.OnValueChanged += LoadModel;            
            
            if (IsClient)
            {
                if (_isVerbose)
                {
                    if (_modelId.Value == null)
                    {
                        Log("[CADModelNetworkBehaviour] _modelID Value is null");
                    }
                    else
                    {
                        Log($"[CADModelNetworkBehaviour] _modelID hasText={_modelId.Value.hasText}");
                    }
                }
                // A default NGOString has empty text, so the model loads here only when the server
                // has already set a real id through SetModelData.
                if (_modelId.Value != null && _modelId.Value.hasText)
                {
                    _cadModel.LoadModel(_expType.Value, _additionalExperienceIds.ToArray(), _modelId.Value.ToString(), _expId.Value.ToString(), _useLayoutHeightOffset.Value);
                }
                _cadModel.SetTransform(_position.Value, _rotation.Value, _scale.Value);
            }
            if (IsServer)
            {
                Log("[CADModelNetworkBehaviour] initialising for server");
                if (_expId.Value == null) _expId.Value = new NGOString();
                // Every server spawn resets the model id to empty, so SetModelData must be called
                // after spawn to load a model.
                _modelId.Value = new NGOString();
                
                _position.Value = Vector3.zero;
                _rotation.Value = Vector3.zero;
                _scale.Value = 1f;
                // On a host the client branch above has already applied the earlier values, so the
                // new defaults are applied to the local model again here.
                if (IsClient) RefreshTransform();
            }
        }
        
        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();

            // Removes the handler added in OnNetworkSpawn, so a later respawn does not subscribe
            // it twice.
            _modelId.OnValueChanged -= LoadModel;
        }
        
        public void SetModelData(string modelID)
        {
            if (!IsServer) return;
            
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.SetModelData({modelID}) [ID={OwnerClientId}]");
            }

            // Loads when no id is set yet, when the id differs, or when the new id is null or
            // empty. For example, with "A" stored, passing "A" again only logs, but passing ""
            // sends the load again.
            if (_modelId.Value == null || modelID != _modelId.Value.ToString() || string.IsNullOrEmpty(modelID))
            {
                _modelId.Value = new NGOString(modelID);
                // Sends the current experience type, ids and height-offset flag with the model id,
                // so experience data should be configured before this call.
                LoadModelClientRpc(_expType.Value, _additionalExperienceIds.ToNGOArray(), modelID, _expId.Value.ToString(), _useLayoutHeightOffset.Value);
            }
            else if (_isVerbose)
            {
                Log("CADModelNetworkBehaviour.SetModelData - modelID matches previous value");
            }
        }

        public void SetModelExperienceData(ExperienceType expType, string id, bool useLayoutHeightOffset = false, List<string> additionalExperienceIds = null)
        {
            if (!IsServer) return;
            // ConfigureNetworkData writes the network variables if Initialise has run, and
            // otherwise keeps the values until it does.
            ConfigureNetworkData(expType, id, useLayoutHeightOffset, additionalExperienceIds);
        }

        private void ConfigureNetworkData(ExperienceType expType, string id, bool useLayoutHeightOffset = false, List<string> additionalExperienceIds = null)
        {
            if (_hasInitialised)
            {
                _useLayoutHeightOffset.Value = useLayoutHeightOffset;
                _expType.Value = expType;
                _expId.Value = new NGOString(id);
                
                // Clearing first replaces the whole list, and a null argument leaves it empty.
                _additionalExperienceIds.Clear();
                if(additionalExperienceIds != null)
                {
                    foreach (string additional in additionalExperienceIds)
                    {
                        _additionalExperienceIds.Add(additional);
                    }
                }
                Log($"CADModelNetworkBehaviour.ConfigureNetworkData ({_expType.Value}, {_expId.Value}, {_useLayoutHeightOffset.Value}, {_additionalExperienceIds.Count})");
            }
            else
            {
                // Each call made before Initialise overwrites the previous one, and the list
                // reference is stored as it is, not copied.
                _configExpType = expType;
                _configId = id;
                _configUseLayoutHeightOffset = useLayoutHeightOffset;
                _configAdditionalExperienceIds = additionalExperienceIds;
            }
        }

        public void SetStateForUser(ulong connectionID)
        {
            if (!IsServer) return;
            
            // Builds a temporary single-client target, so only that connection receives the
            // server's current selection.
            TargetStateClientRpc(_selectedComponent, RpcTarget.Single(connectionID, RpcTargetUse.Temp));
        }

        [ClientRpc]
        public void ModelTransformClientRpc(Vector3 position, Vector3 rotation, float scale)
        {
            // Changes only the local model and not the network variables, so a later
            // RefreshTransform brings back the replicated values.
            _cadModel.SetTransform(position, rotation, scale);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void TargetStateClientRpc(string selected, RpcParams rpcParams)
        {
            // Only stores the name; unlike ComponentSelectClientRpc, it does not call
            // ComponentSelected on the model.
            _selectedComponent = selected;
        }
        
        [ClientRpc]
        private void ComponentSelectClientRpc(string instanceName)
        {
            _cadModel.ComponentSelected(instanceName);
        }

        /// <summary>
        /// Netcode's default for a ServerRpc is that only the owning client may invoke it.
        /// </summary>
        [ServerRpc]
        public void SetTransformServerRpc(Vector3 position, Vector3 rotation, float scale)
        {
            // These writes reach clients through the network variables; the line below updates the
            // server's own model directly.
            _position.Value = position;
            _rotation.Value = rotation;
            _scale.Value = scale;

            _cadModel.SetTransform(position, rotation, scale);
        }

        [ServerRpc]
        public void ComponentSelectServerRpc(string instanceName)
        {
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.CmdComponentSelect({instanceName}) [ID={OwnerClientId}]");
            }
            // A repeated selection of the same name is ignored, so clients are not told again.
            if (_selectedComponent != instanceName)
            {
                _selectedComponent = instanceName;
                ComponentSelectClientRpc(instanceName);
            }
        }

        /// <summary>
        /// Handles _modelId changes but only logs them; the model is loaded through the client RPC
        /// and the spawn path.
        /// </summary>
        private void LoadModel(NGOString oldID, NGOString modelID)
        {
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.LoadModel value changed from [{oldID}] to [{modelID}],  (_modelId={_modelId.Value} owner={OwnerClientId})");
            }
        }

        private void Initialise()
        {
            if (!_hasInitialised)
            {
                // ClientServerManager.CreateInstance must have been called before any spawn,
                // because Instance stays null until then.
                _isVerbose = ClientServerManager.Instance.IsVerbose;
                if (_isVerbose) {Log($"CADModelNetworkBehaviour.Initialise(...) [ID={NetworkBehaviourId}/{NetworkObjectId}/{OwnerClientId}]");}
        
                _cadModel = ClientServerManager.Instance.CreateBehaviour<ICADModel>(this);
                // Set before the call below so that ConfigureNetworkData writes the network
                // variables instead of storing the values again.
                _hasInitialised = true;

                if (IsServer)
                {
                    ConfigureNetworkData(_configExpType, _configId, _configUseLayoutHeightOffset, _configAdditionalExperienceIds);
                }
            }
        }
        
        private void Log(string message)
        {
            // Clients log to the Unity console, and a server without a client writes to standard
            // output.
            if (IsClient)
            {
                Debug.Log(message);
            }
            else
            {
                System.Console.WriteLine(message);
            }
        }

        private void Awake()
        {
            _additionalExperienceIds = new NetworkList<FixedString64Bytes>();
        }
    }
}
