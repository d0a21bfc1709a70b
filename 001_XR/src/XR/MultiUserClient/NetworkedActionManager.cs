/*
 * Routes incoming networked actions, by their integer action type, to a controller component on
 * the same game object and keeps each type's session state. Initialise asks ClientServerManager
 * for the behaviour type of each enum value, then reuses or adds that component. Until it runs,
 * every delivery is dropped. A state arrives whole through SetState or in pieces: SendStateAlert
 * announces a count, and SendChunk collects chunks and joins them once that count is reached.
 * Every piece is also forwarded to the controller, and anything for a type without a controller is
 * logged and dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Hands the networked actions that reach this user to the controller of their action type
    /// (the behaviour ClientServerManager names for it, added beside this manager), passes the
    /// session state and its chunks on to the same controller, and keeps the last complete state of
    /// each action type it has been given.
    /// </summary>
    public class NetworkedActionManager : MonoBehaviour, INetworkedActionManager
    {
        /// <summary>
        /// Filled by Initialise; an entry whose component has been destroyed stays in the
        /// dictionary, and GetController treats it as missing.
        /// </summary>
        private readonly Dictionary<NetworkedActionType, BaseNetworkedBehaviour> _controllers = new Dictionary<NetworkedActionType, BaseNetworkedBehaviour>();
        /// <summary>
        /// The last complete state of each type, keyed by the int form of the type as it is
        /// delivered. GetStatesOfSession hands out a new dictionary, but the byte arrays in it are
        /// the same ones.
        /// </summary>
        private readonly Dictionary<int, byte[]> _states = new Dictionary<int, byte[]>();
        /// <summary>
        /// Chunks of a state still arriving, with the number announced, by action type.
        /// </summary>
        private readonly Dictionary<int, (int expected, List<byte[]> chunks)> _incomingStates = new Dictionary<int, (int expected, List<byte[]> chunks)>();
        /// <summary>
        /// Remembered so that controllers created by a later Initialise start in the mode last
        /// passed to SetActiveState.
        /// </summary>
        private bool _isActive = true;

        /// <summary>
        /// Creates the controller of every action type that has one.
        /// </summary>
        public void Initialise()
        {
            foreach (NetworkedActionType actionType in Enum.GetValues(typeof(NetworkedActionType)))
            {
                // Types already present are skipped, so calling Initialise again only tries the
                // types that had no controller before.
                if (_controllers.ContainsKey(actionType)) continue;

                Type behaviourType = ClientServerManager.Instance.GetBehaviourType(actionType);
                // This check guards the cast below; a type that is not a BaseNetworkedBehaviour is
                // skipped with the same warning as a missing one.
                if (behaviourType == null || !typeof(BaseNetworkedBehaviour).IsAssignableFrom(behaviourType))
                {
                    Debug.LogWarning($"[NetworkedActionManager] No controller for {actionType}");
                    continue;
                }

                // A component of that type already on this object is reused instead of a second
                // one being added.
                var controller = (BaseNetworkedBehaviour)GetComponent(behaviourType);
                if (controller == null)
                {
                    controller = (BaseNetworkedBehaviour)gameObject.AddComponent(behaviourType);
                }
                controller.SetActiveState(_isActive);
                _controllers.Add(actionType, controller);
            }
        }

        /// <summary>
        /// The controller of this action type, or null when it has none.
        /// </summary>
        public BaseNetworkedBehaviour GetController(NetworkedActionType actionType)
        {
            // The null check uses Unity's equality, so a destroyed controller still in the
            // dictionary also gives null.
            return _controllers.TryGetValue(actionType, out var controller) && controller != null ? controller : null;
        }

        /// <summary>
        /// Lets every controller act (the presenter) or only follow.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            foreach (var controller in _controllers.Values)
            {
                if (controller != null)
                    controller.SetActiveState(isActive);
            }
        }

        /// <summary>
        /// Both complete and partly received states are dropped; the controllers are not told.
        /// </summary>
        public void ClearStates()
        {
            _states.Clear();
            _incomingStates.Clear();
        }

        public Dictionary<int, byte[]> GetStatesOfSession()
        {
            return new Dictionary<int, byte[]>(_states);
        }

        public void SetState(int actionType, byte[] state)
        {
            // A whole state supersedes any chunked transfer still under way for the type, so its
            // later chunks are no longer collected and take the warning path.
            _incomingStates.Remove(actionType);
            _states[actionType] = state;
            Controller(actionType)?.SetState(state);
        }

        public void SendStateAlert(int actionType, int numberOfSegments)
        {
            // A new alert restarts collection and discards the chunks of an earlier unfinished
            // transfer; a negative count makes the List constructor throw.
            _incomingStates[actionType] = (numberOfSegments, new List<byte[]>(numberOfSegments));
            Controller(actionType)?.ReceiveStateAlert(numberOfSegments);
        }

        public void SendChunk(int actionType, byte[] chunk)
        {
            if (_incomingStates.TryGetValue(actionType, out var incoming))
            {
                // Chunks are joined in arrival order. With an alert of 3, the third chunk
                // completes the state; for example, chunks of 4, 4 and 2 bytes give a 10-byte
                // state.
                incoming.chunks.Add(chunk);
                if (incoming.chunks.Count == incoming.expected)
                {
                    _incomingStates.Remove(actionType);
                    _states[actionType] = Join(incoming.chunks);
                }
            }
            else
            {
                Debug.LogWarning($"[NetworkedActionManager] State segment for {(NetworkedActionType)actionType} arrived before its alert");
            }
            // Each chunk is forwarded whether or not it was collected, including one that arrived
            // with no alert.
            Controller(actionType)?.ReceiveChunk(chunk);
        }

        /// <summary>
        /// Each Perform method passes its arguments unchanged to the controller method of the same
        /// shape; the Text-named ones map onto the controller's String-named methods.
        /// </summary>
        public void PerformAnyAction(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
            => Controller(actionType)?.PerformAnyAction(modelRef, actionId, bools, ints, strings, vector3s);

        public void PerformIntAction(int actionType, int modelRef, int actionId, int value)
            => Controller(actionType)?.PerformIntAction(modelRef, actionId, value);

        public void PerformBoolAction(int actionType, int modelRef, int actionId, bool value)
            => Controller(actionType)?.PerformBoolAction(modelRef, actionId, value);

        public void PerformByteArrayAction(int actionType, int modelRef, int actionId, byte[] value)
            => Controller(actionType)?.PerformByteArrayAction(modelRef, actionId, value);

        public void PerformIntBoolAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue)
            => Controller(actionType)?.PerformIntBoolAction(modelRef, actionId, intValue, boolValue);

        public void PerformIntBoolTextAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text)
            => Controller(actionType)?.PerformIntBoolStringAction(modelRef, actionId, intValue, boolValue, text);

        public void PerformIntBoolTextTextArrayAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts)
            => Controller(actionType)?.PerformIntBoolStringStringArrayAction(modelRef, actionId, intValue, boolValue, text, texts);

        public void PerformIntIntTextAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text)
            => Controller(actionType)?.PerformIntIntStringAction(modelRef, actionId, intValue1, intValue2, text);

        public void PerformIntVectorArrayAction(int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
            => Controller(actionType)?.PerformIntVectorArrayAction(modelRef, actionId, value, vectors);

        public void PerformIntVectorAction(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue)
            => Controller(actionType)?.PerformIntVectorAction(modelRef, actionId, intValue, vectorValue);

        public void PerformIntStringAction(int actionType, int modelRef, int actionId, int intValue, string text)
            => Controller(actionType)?.PerformIntStringAction(modelRef, actionId, intValue, text);

        public void PerformIntIntAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2)
            => Controller(actionType)?.PerformIntIntAction(modelRef, actionId, intValue1, intValue2);

        public void PerformIntIntVectorAction(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue)
            => Controller(actionType)?.PerformIntIntVectorAction(modelRef, actionId, intValueA, intValueB, vectorValue);

        public void PerformBoolStringAction(int actionType, int modelRef, int actionId, bool bValue, string sValue)
            => Controller(actionType)?.PerformBoolStringAction(modelRef, actionId, bValue, sValue);

        public void PerformIntStringVector3StructArrayAction(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs)
            => Controller(actionType)?.PerformIntStringVector3StructArrayAction(modelRef, actionId, value, structs);

        public void PerformStringStringBoolAction(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue)
            => Controller(actionType)?.PerformStringStringBoolAction(modelRef, actionId, sValue1, sValue2, bValue);

        public void PerformStringIntStringAction(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
            => Controller(actionType)?.PerformStringIntStringAction(modelRef, actionId, sValue1, iValue1, sValue2);

        private BaseNetworkedBehaviour Controller(int actionType)
        {
            // Any int is cast to the enum without a range check, so a value outside the enum
            // simply finds no controller, is logged, and the caller's ?. drops the call.
            var controller = GetController((NetworkedActionType)actionType);
            if (controller == null)
            {
                VerboseDebug.Log($"[NetworkedActionManager] No controller for action type {actionType}: action dropped", LogType.Warning);
            }
            return controller;
        }

        private static byte[] Join(List<byte[]> chunks)
        {
            // Null chunks add no length and are skipped in the copy, so they leave no gap in the
            // joined state.
            var length = 0;
            foreach (var chunk in chunks)
                length += chunk?.Length ?? 0;

            var state = new byte[length];
            var offset = 0;
            foreach (var chunk in chunks)
            {
                if (chunk == null) continue;
                // Each chunk is copied at the running offset, the total length of the chunks
                // before it, so the pieces sit end to end in arrival order.
                Array.Copy(chunk, 0, state, offset, chunk.Length);
                offset += chunk.Length;
            }
            return state;
        }
    }
}
