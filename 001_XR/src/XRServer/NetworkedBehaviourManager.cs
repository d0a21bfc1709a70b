/*
 * Relays typed networked actions between clients through the server, and sends the session's
 * stored state to a single client. Each ServerRpc applies its action to the server's own action
 * manager and then rebroadcasts it as the matching ClientRpc, which applies it on every client
 * except the one that owns this object. SetStatesForUser sends each stored action state to one
 * client. Small states go in one targeted RPC. Larger ones go as a prepare message naming the
 * segment count, then as 1300-byte chunks sent from a coroutine, one per frame, after a one-second
 * wait. OnNetworkSpawn must run before any handler, because it creates or clears the action
 * manager and, on clients, caches the NetworkObject that the owner check reads.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Varjo.XR;

namespace XRServer
{
    /// <summary>
    /// Network-spawned behaviour that owns one action manager and exposes a ServerRpc/ClientRpc
    /// pair per action signature. Every pair follows the same route: owner sends, server applies
    /// and rebroadcasts, and non-owner clients apply.
    /// </summary>
    public class NetworkedBehaviourManager : NetworkBehaviour
    {
        /// <summary>
        /// Assigned in OnNetworkSpawn only when IsClient is true. Every ClientRpc handler reads its
        /// IsOwner to decide whether to apply the action, so those handlers rely on that assignment
        /// having happened.
        /// </summary>
        private NetworkObject _networkIdentity;
        /// <summary>
        /// Copied from ClientServerManager.Instance.IsVerbose in Initialise and false until then.
        /// It gates every Log call in this class, including the server-side ones.
        /// </summary>
        private bool _isVerbose = false;
        /// <summary>
        /// Reads the global NetworkManager singleton rather than this object's inherited IsClient,
        /// so it reports the local process's role even before this behaviour has spawned.
        /// </summary>
        public bool isClient { get { return NetworkManager.Singleton.IsClient; } }
        /// <summary>
        /// Created once through ClientServerManager.Instance.CreateBehaviour with this instance. On
        /// a later spawn it is kept and its states are cleared rather than recreated. All Perform,
        /// SetState and chunk calls go through it.
        /// </summary>
        private INetworkedActionManager _networkedActionManager;
        /// <summary>
        /// Forwards to the manager's ClearStates and does nothing when Initialise has not yet
        /// created a manager.
        /// </summary>
        public void ClearStates()
        {
            _networkedActionManager?.ClearStates();
        }

        /// <summary>
        /// Server only: reads the manager's per-action state map and pushes each entry to the one
        /// client given by clientId. Each entry goes through TargetStateClientRpc, or through the
        /// prepare-then-chunks path when it exceeds 1340 bytes. Called on a client, it returns at
        /// once.
        /// </summary>
        public void SetStatesForUser(ulong clientId)
        {
            if (!IsServer) return;
            if (_isVerbose) Log($"[NetworkManager] SetStatesForUser({clientId}) [ID={OwnerClientId}]");
            // Get the current state information
            Dictionary<int, byte[]> statesOfSession = _networkedActionManager.GetStatesOfSession();
            // A null or empty map sends nothing at all, so the client gets neither a SetState nor
            // a segment alert for any action.
            if (statesOfSession == null || statesOfSession.Count == 0)
            {
                if (_isVerbose) Log($"[NetworkManager] No state data available");
                return;
            }
            foreach(KeyValuePair<int, byte[]> stateOfAction in statesOfSession)
            {
                // A null state is still sent, as an empty byte array, so the client's SetState is
                // called for that action key with zero bytes rather than being skipped.
                if(stateOfAction.Value == null)
                {
                    if (_isVerbose) Log($"[NetworkManager] Sending state (action={stateOfAction.Key}, bytes=null)");
                    TargetStateClientRpc(stateOfAction.Key, Array.Empty<byte>(), RpcTarget.Single(clientId, RpcTargetUse.Temp));
                }
                else
                {
                    if (_isVerbose) Log($"[NetworkManager] Sending state (action={stateOfAction.Key}, bytes={stateOfAction.Value.Length})");
                    // Threshold check on the raw length. A 1340-byte state goes in one RPC, while
                    // a 1341-byte state is split by GetSplitArrays into two chunks of 1300 and 41
                    // bytes.
                    if (stateOfAction.Value.Length <= 1340)
                    {
                        TargetStateClientRpc(stateOfAction.Key, stateOfAction.Value, RpcTarget.Single(clientId, RpcTargetUse.Temp));
                    }
                    else
                    {
                        // Split into segments and send data
                        List<byte[]> splitStates = GetSplitArrays(stateOfAction.Value);
                        // The alert carrying the chunk count is sent immediately, while the chunks
                        // follow from the coroutine at least one second later, so the client
                        // learns how many segments to expect before any arrive. Each oversized
                        // action starts its own coroutine, and every chunk carries its actionType.
                        TargetPrepareForStateSegmentsClientRpc(stateOfAction.Key, splitStates.Count, RpcTarget.Single(clientId, RpcTargetUse.Temp));
                        StartCoroutine(SendStates(stateOfAction.Key, splitStates, clientId));
                    }
                }
            }
        }
        /// <summary>
        /// Coroutine that sends one action's chunks, in list order, to one client. It does nothing
        /// unless this instance is the server.
        /// </summary>
        private IEnumerator SendStates(int actionType, List<byte[]> chunks, ulong clientId)
        {
            // Introduce a short delay to provide setup time for state databases
            if (IsServer)
            {
                // Coroutines started in the same SetStatesForUser loop each wait this same second,
                // so their first chunks go out in about the same frame and chunks of different
                // actions may interleave on later frames.
                yield return new WaitForSeconds(1.0f);
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Each chunk is a separate targeted RPC. Yielding null after it spreads the
                    // chunks one per frame, so a state split into 3 chunks takes three frames
                    // after the wait.
                    TargetSendChunkClientRpc(actionType, chunks[i], RpcTarget.Single(clientId, RpcTargetUse.Temp));
                    yield return null;
                }
                yield return null;
            }            
        }

        /// <summary>
        /// Generic action carrying arrays of bools, ints, strings and vectors. With plain
        /// [ServerRpc], Netcode by default accepts the call only from the client that owns this
        /// object.
        /// </summary>
        [ServerRpc]
        public void AnyActionServerRpc(int actionType, int modelRef, int actionId,
            bool[] bools, int[] ints, NGOString[] strings, Vector3[] vector3s)
        {
            // actionType travels as an int and is cast to NetworkedActionType only to print its
            // name in the log.
            if (_isVerbose) Log("[NetworkManager Server] AnyAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", ...) [ID=" + OwnerClientId + "]");
            // The server applies the action to its own manager first. strings goes through a
            // null-conditional ToArray, so a null array reaches the manager as null.
            _networkedActionManager.PerformAnyAction(actionType, modelRef, actionId, bools, ints, strings?.ToArray(), vector3s);
            // Rebroadcast with the original arguments after the server has applied them, so the
            // server's state already includes the action when clients receive it.
            AnyActionClientRpc(actionType, modelRef, actionId, bools, ints, strings, vector3s);
        }

        /// <summary>
        /// Same apply-then-rebroadcast route for a single int value. Its log prints the raw
        /// actionType number rather than the enum name.
        /// </summary>
        [ServerRpc]
        public void IntActionServerRpc(int actionType, int modelRef, int actionId, int value)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntAction(" + actionType + ", " + modelRef + ", " + actionId + ", " + value + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntAction(actionType, modelRef, actionId, value);
            IntActionClientRpc(actionType, modelRef, actionId, value);
        }

        /// <summary>
        /// Same route for a single bool value.
        /// </summary>
        [ServerRpc]
        public void BoolActionServerRpc(int actionType, int modelRef, int actionId, bool value)
        {
            if (_isVerbose) Log("[NetworkManager Server] BoolAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformBoolAction(actionType, modelRef, actionId, value);
            BoolActionClientRpc(actionType, modelRef, actionId, value);
        }

        /// <summary>
        /// Same route for a byte array. The log prints only the array length, which is empty when
        /// the value is null.
        /// </summary>
        [ServerRpc]
        public void ByteArrayActionServerRpc(int actionType, int modelRef, int actionId, byte[] value)
        {
            // value?.Length yields null for a null array, and string concatenation turns that into
            // an empty segment in the message.
            if (_isVerbose) Log("[NetworkManager Server] ByteArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value?.Length + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformByteArrayAction(actionType, modelRef, actionId, value);
            ByteArrayActionClientRpc(actionType, modelRef, actionId, value);
        }

        /// <summary>
        /// Same route for an int plus a bool.
        /// </summary>
        [ServerRpc]
        public void IntBoolActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntBoolAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + (boolValue) + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntBoolAction(actionType, modelRef, actionId, intValue, boolValue);
            IntBoolActionClientRpc(actionType, modelRef, actionId, intValue, boolValue);
        }

        /// <summary>
        /// Same route for an int, a bool and a string.
        /// </summary>
        [ServerRpc]
        public void IntBoolTextActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntBoolTextAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + (boolValue) + ", " + text + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntBoolTextAction(actionType, modelRef, actionId, intValue, boolValue, text);
            IntBoolTextActionClientRpc(actionType, modelRef, actionId, intValue, boolValue, text);
        }

        /// <summary>
        /// Same route with an added NGOString array. Like the strings in AnyActionServerRpc, the
        /// manager receives texts through a null-conditional ToArray.
        /// </summary>
        [ServerRpc]
        public void IntBoolTextTextArrayActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, NGOString[] texts)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntBoolTextTextArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + (boolValue) + ", " + text + ", " + String.Join(",", texts.ToArray()) + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntBoolTextTextArrayAction(actionType, modelRef, actionId, intValue, boolValue, text, texts?.ToArray());
            IntBoolTextTextArrayActionClientRpc(actionType, modelRef, actionId, intValue, boolValue, text, texts);
        }

        /// <summary>
        /// Same route for two ints and a string.
        /// </summary>
        [ServerRpc]
        public void IntIntTextActionServerRpc(
            int actionType, int modelRef, int actionId,
            int intValue1, int intValue2, string text)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntIntTextAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue1 + ", " + (intValue2) + ", " + text + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntIntTextAction(actionType, modelRef, actionId, intValue1, intValue2, text);
            IntIntTextActionClientRpc(actionType, modelRef, actionId, intValue1, intValue2, text);
        }

        /// <summary>
        /// Same route for an int and an array of Vector3.
        /// </summary>
        [ServerRpc]
        public void IntVectorArrayActionServerRpc(
            int actionType, int modelRef, int actionId,
            int value, Vector3[] vectors)
        {
            // string.Join with a char separator writes each vector's ToString form separated by
            // commas.
            if (_isVerbose) Log("[NetworkManager Server] IntVectorArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ", " + string.Join(',', vectors) + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntVectorArrayAction(actionType, modelRef, actionId, value, vectors);
            IntVectorArrayActionClientRpc(actionType, modelRef, actionId, value, vectors);
        }

        /// <summary>
        /// Same route for an int and one Vector3.
        /// </summary>
        [ServerRpc]
        public void IntVectorActionServerRpc(
            int actionType, int modelRef, int actionId,
            int intValue, Vector3 vectorValue)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntVectorAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + vectorValue + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntVectorAction(actionType, modelRef, actionId, intValue, vectorValue);
            IntVectorActionClientRpc(actionType, modelRef, actionId, intValue, vectorValue);
        }

        /// <summary>
        /// Same route for an int and a string.
        /// </summary>
        [ServerRpc]
        public void IntStringActionServerRpc(
            int actionType, int modelRef, int actionId,
            int intValue, string text)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntStringAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + text + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntStringAction(actionType, modelRef, actionId, intValue, text);
            IntStringActionClientRpc(actionType, modelRef, actionId, intValue, text);
        }

        /// <summary>
        /// Same route for two ints. Like IntActionServerRpc, it logs the raw actionType number.
        /// </summary>
        [ServerRpc]
        public void IntIntActionServerRpc(
            int actionType, int modelRef, int actionId,
            int intValue1, int intValue2)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntIntAction(" + actionType + ", " + modelRef + ", " + actionId + ", " + intValue1 + ", " + (intValue2) + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntIntAction(actionType, modelRef, actionId, intValue1, intValue2);
            IntIntActionClientRpc(actionType, modelRef, actionId, intValue1, intValue2);
        }

        /// <summary>
        /// Same route for two ints and one Vector3.
        /// </summary>
        [ServerRpc]
        public void IntIntVectorActionServerRpc(
            int actionType, int modelRef, int actionId,
            int intValueA, int intValueB, Vector3 vectorValue)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntIntVectorAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValueA + ", " + (intValueB) + ", " + vectorValue + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntIntVectorAction(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);
            IntIntVectorActionClientRpc(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);
        }

        /// <summary>
        /// Same route for a bool and a string.
        /// </summary>
        [ServerRpc]
        public void BoolStringActionServerRpc(
            int actionType, int modelRef, int actionId,
            bool bValue, string sValue)
        {
            if (_isVerbose) Log("[NetworkManager Server] BoolStringAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + bValue + ", " + sValue + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformBoolStringAction(actionType, modelRef, actionId, bValue, sValue);
            BoolStringActionClientRpc(actionType, modelRef, actionId, bValue, sValue);
        }

        /// <summary>
        /// Same route for an int and an array of StringVector3Struct. The log prints the array
        /// length.
        /// </summary>
        [ServerRpc]
        public void IntStringVector3StructArrayActionServerRpc(int actionType, int modelRef, int actionId,
            int value, StringVector3Struct[] structs)
        {
            if (_isVerbose) Log("[NetworkManager Server] IntStringVector3StructArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ", " + structs.Length + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformIntStringVector3StructArrayAction(actionType, modelRef, actionId, value, structs);
            IntStringVector3StructArrayActionClientRpc(actionType, modelRef, actionId, value, structs);
        }

        /// <summary>
        /// Same route for two strings and a bool.
        /// </summary>
        [ServerRpc]
        public void StringStringBoolActionServerRpc(
            int actionType, int modelRef, int actionId,
            string sValue1, string sValue2, bool bValue)
        {
            if (_isVerbose) Log("[NetworkManager Server] StringStringBoolAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + sValue1 + ", " + (sValue2) + ", " + bValue + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformStringStringBoolAction(actionType, modelRef, actionId, sValue1, sValue2, bValue);
            StringStringBoolActionClientRpc(actionType, modelRef, actionId, sValue1, sValue2, bValue);
        }

        /// <summary>
        /// Same route for a string, an int and a string.
        /// </summary>
        [ServerRpc]
        public void StringIntStringActionServerRpc(
            int actionType, int modelRef, int actionId,
            string sValue1, int iValue1, string sValue2)
        {
            if (_isVerbose) Log("[NetworkManager Server] StringIntStringAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + sValue1 + ", " + iValue1 + ", " + sValue2 + ") [ID=" + OwnerClientId + "]");
            _networkedActionManager.PerformStringIntStringAction(actionType, modelRef, actionId, sValue1, iValue1, sValue2);
            StringIntStringActionClientRpc(actionType, modelRef, actionId, sValue1, iValue1, sValue2);
        }

        /// <summary>
        /// Runs on every client when the server rebroadcasts. It applies the action only where the
        /// cached NetworkObject is not locally owned, so the client that sent the ServerRpc does
        /// not apply it a second time through this path.
        /// </summary>
        [ClientRpc]
        public void AnyActionClientRpc(int actionType, int modelRef, int actionId,
            bool[] bools, int[] ints, NGOString[] strings, Vector3[] vector3s)
        {
            if (_isVerbose) Log("[NetworkManager Client] AnyAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", ...)" + " [ID=" + OwnerClientId + "]");
            // IsOwner is read from the NetworkObject cached at spawn. This check is the only thing
            // separating the sending client from the others in every ClientRpc below.
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformAnyAction(actionType, modelRef, actionId, bools, ints, strings?.ToArray(), vector3s);
        }

        /// <summary>
        /// Client side of IntActionServerRpc, using the same non-owner filter.
        /// </summary>
        [ClientRpc]
        public void IntActionClientRpc(int actionType, int modelRef, int actionId, int value)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntAction(actionType, modelRef, actionId, value);
        }

        /// <summary>
        /// Client side of BoolActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void BoolActionClientRpc(int actionType, int modelRef, int actionId, bool value)
        {
            if (_isVerbose) Log("[NetworkManager Client] BoolAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformBoolAction(actionType, modelRef, actionId, value);
        }

        /// <summary>
        /// Client side of ByteArrayActionServerRpc. The array is forwarded to the manager as
        /// received.
        /// </summary>
        [ClientRpc]
        public void ByteArrayActionClientRpc(int actionType, int modelRef, int actionId, byte[] value)
        {
            if (_isVerbose) Log("[NetworkManager Client] ByteArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value?.Length + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformByteArrayAction(actionType, modelRef, actionId, value);
        }

        /// <summary>
        /// Client side of IntBoolActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void IntBoolActionClientRpc(int actionType, int modelRef, int actionId, int iValue, bool bValue)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntBoolAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + iValue + ", " + (bValue) + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntBoolAction(actionType, modelRef, actionId, iValue, bValue);
        }

        /// <summary>
        /// Client side of IntBoolTextActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void IntBoolTextActionClientRpc(int actionType, int modelRef, int actionId, int iValue, bool bValue, string text)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntBoolTextAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + iValue + ", " + (bValue) + ", " + text + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntBoolTextAction(actionType, modelRef, actionId, iValue, bValue, text);
        }

        /// <summary>
        /// Client side of IntBoolTextTextArrayActionServerRpc. This log also prints the owner flag,
        /// and the texts reach the manager through the same null-conditional ToArray as on the
        /// server.
        /// </summary>
        [ClientRpc]
        public void IntBoolTextTextArrayActionClientRpc(int actionType, int modelRef, int actionId, int iValue, bool bValue, string text, NGOString[] texts)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntBoolTextTextArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + iValue + ", " + (bValue) + ", " + text + ", ...)" + " owner=" + _networkIdentity.IsOwner + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntBoolTextTextArrayAction(actionType, modelRef, actionId, iValue, bValue, text, texts?.ToArray());
        }

        /// <summary>
        /// Client side of IntIntTextActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void IntIntTextActionClientRpc(
            int actionType, int modelRef, int actionId,
            int iValue1, int iValue2, string text)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntIntTextAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + iValue1 + ", " + (iValue2) + ", " + text + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntIntTextAction(actionType, modelRef, actionId, iValue1, iValue2, text);
        }

        /// <summary>
        /// Client side of IntVectorArrayActionServerRpc. The vector list is elided from the log.
        /// </summary>
        [ClientRpc]
        public void IntVectorArrayActionClientRpc(
            int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntVectorArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ", ...)" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntVectorArrayAction(actionType, modelRef, actionId, value, vectors);
        }

        /// <summary>
        /// Client side of IntVectorActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void IntVectorActionClientRpc(
            int actionType, int modelRef, int actionId,
            int intValue, Vector3 vectorValue)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntVectorAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + vectorValue + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntVectorAction(actionType, modelRef, actionId, intValue, vectorValue);
        }

        /// <summary>
        /// Client side of IntStringActionServerRpc. The log prints the text length, not the text.
        /// </summary>
        [ClientRpc]
        public void IntStringActionClientRpc(
            int actionType, int modelRef, int actionId,
            int intValue, string text)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntIntAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue + ", " + (text?.Length) + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntStringAction(actionType, modelRef, actionId, intValue, text);
        }

        /// <summary>
        /// Client side of IntIntActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void IntIntActionClientRpc(
            int actionType, int modelRef, int actionId,
            int intValue1, int intValue2)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntIntAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValue1 + ", " + (intValue2) + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntIntAction(actionType, modelRef, actionId, intValue1, intValue2);
        }

        /// <summary>
        /// Client side of BoolStringActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void BoolStringActionClientRpc(
            int actionType, int modelRef, int actionId, bool bValue, string sValue)
        {
            if (_isVerbose) Log("[NetworkManager Client] BoolStringAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + bValue + ", " + (sValue) + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformBoolStringAction(actionType, modelRef, actionId, bValue, sValue);
        }

        /// <summary>
        /// Client side of IntIntVectorActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void IntIntVectorActionClientRpc(
            int actionType, int modelRef, int actionId,
            int intValueA, int intValueB, Vector3 vectorValue)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntIntVectorAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + intValueA + ", " + intValueB + ", " + vectorValue + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntIntVectorAction(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);
        }

        /// <summary>
        /// Client side of IntStringVector3StructArrayActionServerRpc. The struct array is passed
        /// through unchanged.
        /// </summary>
        [ClientRpc]
        public void IntStringVector3StructArrayActionClientRpc(int actionType, int modelRef, int actionId,
            int value, StringVector3Struct[] structs)
        {
            if (_isVerbose) Log("[NetworkManager Client] IntStringVector3StructArrayAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + value + ", ...)" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformIntStringVector3StructArrayAction(actionType, modelRef, actionId, value, structs);
        }

        /// <summary>
        /// Client side of StringStringBoolActionServerRpc.
        /// </summary>
        [ClientRpc]
        public void StringStringBoolActionClientRpc(
            int actionType, int modelRef, int actionId,
            string sValue1, string sValue2, bool bValue)
        {
            if (_isVerbose) Log("[NetworkManager Client] StringStringBoolAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + sValue1 + ", " + (sValue2) + ", " + bValue + ")" + " [ID=" + OwnerClientId + "]");
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformStringStringBoolAction(actionType, modelRef, actionId, sValue1, sValue2, bValue);
        }

        /// <summary>
        /// Client side of StringIntStringActionServerRpc. The log ends with the inherited IsOwner
        /// flag.
        /// </summary>
        [ClientRpc]
        public void StringIntStringActionClientRpc(
            int actionType, int modelRef, int actionId,
            string sValue1, int iValue1, string sValue2)
        {
            if (_isVerbose) Log("[NetworkManager Client] StringIntStringAction(" + (NetworkedActionType)actionType + ", " + modelRef + ", " + actionId + ", " + sValue1 + ", " + iValue1 + ", " + sValue2 + ") [ID=" + OwnerClientId + "] " + IsOwner);
            if (!_networkIdentity.IsOwner)
                _networkedActionManager.PerformStringIntStringAction(actionType, modelRef, actionId, sValue1, iValue1, sValue2);
        }

        /// <summary>
        /// Netcode spawn hook and the point where this behaviour becomes usable. Initialise runs
        /// first, so the manager exists and the verbosity flag is set before the spawn message is
        /// logged.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Initialise();
            if (_isVerbose) Log($"[NetworkManager] OnStartClient() [ID={OwnerClientId}]");
            // On a dedicated server IsClient is false, so _networkIdentity stays unassigned there.
            // The server never runs the ClientRpc bodies unless it is also a client, as a host is.
            if (IsClient)
                _networkIdentity = GetComponent<NetworkObject>();
        }

        /// <summary>
        /// SendTo.SpecifiedInParams means the receiver is chosen by the RpcParams argument.
        /// SetStatesForUser passes RpcTarget.Single(clientId, RpcTargetUse.Temp), so only the
        /// joining client runs this body, which hands a whole state to the manager's SetState.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams)]
        void TargetStateClientRpc(int actionType, byte[] state, RpcParams rpcParams)
        {
            _networkedActionManager.SetState(actionType, state);
        }

        /// <summary>
        /// Runs on the target client once per chunk, in the frame order the coroutine sent them,
        /// and passes each chunk with its actionType to the manager's SendChunk.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams)]
        void TargetSendChunkClientRpc(int actionType, byte[] chunk, RpcParams rpcParams)
        {
            _networkedActionManager.SendChunk(actionType, chunk);
        }

        /// <summary>
        /// Runs on the target client before any chunk of that action arrives and passes the
        /// expected segment count to the manager's SendStateAlert.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams)]
        void TargetPrepareForStateSegmentsClientRpc(int actionType, int numberOfSegments, RpcParams rpcParams)
        {
            _networkedActionManager.SendStateAlert(actionType, numberOfSegments);
        }

        /// <summary>
        /// Splits a state into 1300-byte pieces, with the final piece taking whatever remains. For
        /// 2700 bytes, Ceil(2700 / 1300f) gives 3 chunks: two of 1300 bytes and a last one of 2700
        /// - 2 * 1300 = 100 bytes.
        /// </summary>
        private List<byte[]> GetSplitArrays(byte[] state)
        {
            List<byte[]> returnList = new List<byte[]>();
            int defaultSize = 1300;
            // The float division and Ceil round up, so an exact multiple such as 2600 gives 2
            // chunks, and the last branch then computes a full 1300-byte remainder.
            int numberOfChunks = (int)Mathf.Ceil((state.Length / (float)defaultSize));
            int start = 0;
            for (int i = 0; i < numberOfChunks; i++)
            {
                // Every chunk except the last is a full 1300 bytes copied from the running start
                // offset.
                if (i < numberOfChunks - 1)
                {
                    var b = new byte[defaultSize];
                    Array.Copy(state, start, b, 0, defaultSize);
                    returnList.Add(b);
                    start += defaultSize;
                }
                else
                {
                    int end = state.Length;
                    // The last chunk's size comes from the total length rather than from start,
                    // which gives the same value because the earlier chunks advanced start by 1300
                    // each.
                    int remainder = end - (numberOfChunks - 1) * defaultSize;
                    var b = new byte[remainder];
                    Array.Copy(state, start, b, 0, remainder);
                    returnList.Add(b);
                    start += remainder; // Not needed
                }
            }
            return returnList;
        }

        #region Private methods

        /// <summary>
        /// Routes messages to Debug.Log when running as a client, and to standard output otherwise,
        /// as on a dedicated server.
        /// </summary>
        private void Log(string message)
        {
            if (IsClient)
                Debug.Log(message);
            else
                Console.WriteLine(message);
        }

        /**
         * Initialise this instance of NetworkedBehaviourManager if not done so already
         * */
        void Initialise()
        {
            // Verbosity is read from the shared ClientServerManager on every spawn, so a change
            // there takes effect at the next spawn.
            _isVerbose = ClientServerManager.Instance.IsVerbose;
            if (_isVerbose) Log($"[NetworkManager] Initialise(...) [ID={OwnerClientId}]");

            // On a respawn the existing manager is kept and only its states are cleared. On the
            // first spawn a new one is created and its own Initialise is called before any RPC can
            // reach it.
            if (_networkedActionManager != null)
            {
                _networkedActionManager.ClearStates();
            }
            else
            {
                _networkedActionManager = ClientServerManager.Instance.CreateBehaviour<INetworkedActionManager>(this);
                _networkedActionManager.Initialise();
            }
        }
        #endregion
    }
}
