/*
 * Synchronises component swaps between users. Local requests to load an alternative model, reset
 * or remove a model, or send configuration XML become server RPCs tagged as swap-component
 * actions, and incoming actions go to the registered handler. Late-join state arrives either whole
 * through SetState or as chunks announced by ReceiveStateAlert. It is then replayed one record per
 * frame, or kept in _state until SetActionHandler supplies a handler. Processing reports whether a
 * chunked late join is still under way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    public class NetworkedSwapComponentBehaviour : XRServer.BaseNetworkedBehaviour, ISwapComponentActionListener
    {
        /// <summary>
        /// Ordinals are the action ids sent and checked: LoadAlternativeModel 0, ResetModel 1,
        /// RemoveModel 2, NewConfigurationString 3.
        /// </summary>
        private enum SwapComponentAction
        {
            LoadAlternativeModel,
            ResetModel,
            RemoveModel,
            NewConfigurationString
        }
        
        private ISwapComponentActionHandler _actionHandler;
        private XRServer.NetworkedBehaviourManager _networkedBehaviourManager;
        
        private bool _isActive = true;

        /// <summary>
        /// Late-join state that arrived with no handler; SetActionHandler loads it and then clears
        /// it.
        /// </summary>
        private byte[] _state;
        /// <summary>
        /// Created by WaitForSegments, so chunks must come after the state alert.
        /// </summary>
        private List<byte[]> _stateChunks;

        /// <summary>
        /// Set when a chunked state is announced and cleared at the end of LoadState.
        /// </summary>
        private bool _processingDelayedCommands;
        private readonly List<Action> _additionalDelayedCommands = new List<Action>();

        /// <summary>
        /// Returns if any late join processing is still occurring
        /// </summary>
        public bool Processing => _processingDelayedCommands;

        public override void SetActiveState(bool isActive)
        {
            if (_actionHandler != null)
                _actionHandler.SetActiveState(isActive);

            else
                _isActive = isActive;
        }

        public override void SetState(byte[] state)
        {
            if (_actionHandler != null)
                StartCoroutine(LoadState(state));
            else
                _state = state;
        }

        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            if (_actionHandler == null) return;
            // Only ResetModel is handled here, and the bool value is not used.
            if (actionId == 1) //ResetModel
                _actionHandler.ResetToOriginal(modelRef);
        }

        public override void PerformIntStringAction(int modelRef, int actionId, int value, string sValue)
        {
            if (_actionHandler == null) return;
            // sValue must be a GUID string, since the Guid constructor throws FormatException
            // otherwise; live loads always pass true as the last argument.
            if(actionId == 0) //LoadAlternativeModel
                _actionHandler.LoadAlternativeModel(modelRef, value, new Guid(sValue), true);
        }

        public override void ReceiveStateAlert(int numberSegments) => StartCoroutine(WaitForSegments(numberSegments));

        public override void ReceiveChunk(byte[] chunk) => _stateChunks.Add(chunk);

        public override void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string sValue)
        {
            if (_actionHandler == null) return;
            // iValue1 and iValue2 carry the total segment count and the segment index, in the
            // order SetConfigurationXMLString sends them.
            if (actionId == (int)SwapComponentAction.NewConfigurationString)
                _actionHandler.ReceiveConfigurationXMLStringSegment(iValue1, iValue2, sValue);
        }

        public void SetActionHandler(ISwapComponentActionHandler handler)
        {
            _actionHandler = handler;

            _actionHandler?.SetActiveState(_isActive);

            // Replays stored state once a handler exists, then drops it so a later handler does
            // not load it again.
            if(_state != null && _actionHandler != null)
            {
                StartCoroutine(LoadState(_state));
                _state = null;
            }
        }

        /// <summary>
        /// Outgoing calls are skipped when Awake found no manager on this GameObject.
        /// </summary>
        public void LoadAlternativeModel(int instanceID, int alternativeIndex, string alternativeGUID)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.SwapComponent, instanceID, (int)SwapComponentAction.LoadAlternativeModel, alternativeIndex, alternativeGUID);
        }

        public void ResetToOriginal(int instanceID)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.SwapComponent, instanceID, (int)SwapComponentAction.ResetModel, true);
        }

        public void RemoveModel(int instanceID)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.SwapComponent, instanceID, (int)SwapComponentAction.RemoveModel, true);
        }

        /// <summary>
        /// Configuration XML travels in segments; the caller gives the total count and this
        /// segment's index, and model reference 0 is used.
        /// </summary>
        public void SetConfigurationXMLString(int totalSegments, int segmentIndex, string configurationXMLString)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntIntTextActionServerRpc((int)NetworkedActionType.SwapComponent, 0, (int)SwapComponentAction.NewConfigurationString, totalSegments, segmentIndex, configurationXMLString);
        }

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            _stateChunks = new List<byte[]>();
            _processingDelayedCommands = true;

            // Waits frame by frame until exactly the announced number of chunks is present.
            yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);

            var state = GetStateFromChunks();

            // Without a handler, the state is kept in _state until SetActionHandler replays it.
            if (_actionHandler != null)
                StartCoroutine(LoadState(state));
            else
                _state = state;
            _stateChunks.Clear();
        }

        /// <summary>
        /// Joins the chunks in arrival order at a running offset; chunks of 4 and 17 bytes make a
        /// 21-byte state, with the second chunk copied from index 4.
        /// </summary>
        private byte[] GetStateFromChunks()
        {
            var sum = 0;

            for (var i = 0; i < _stateChunks.Count; i++)
            {
                sum += _stateChunks[i].Length;
            }

            var state = new byte[sum];
            var startingIndex = 0;

            for (var i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, state, startingIndex, _stateChunks[i].Length);
                startingIndex += _stateChunks[i].Length;
            }

            return state;
        }

        /// <summary>
        /// Each record is 21 bytes: Int16 instance id, Int16 alternative index, a 16-byte GUID and
        /// a bool prefab flag. A 42-byte state therefore gives two LoadAlternativeModel calls over
        /// two frames.
        /// </summary>
        private IEnumerator LoadState(byte[] state)
        {
            using (var dataStream = new MemoryStream(state))
            using (var reader = new BinaryReader(dataStream))
            {
                while (dataStream.Position < dataStream.Length)
                {
                    var instanceId = reader.ReadInt16();
                    var alternateIndex = reader.ReadInt16();
                    var guid = new Guid(reader.ReadBytes(16));
                    var isPrefab = reader.ReadBoolean();
                    
                    _actionHandler.LoadAlternativeModel(instanceId, alternateIndex, guid, isPrefab);
                    
                    // Yielding after each record spreads the model loads across frames.
                    yield return null;
                }
            }
            
            if (_additionalDelayedCommands.Count > 0)
            {
                foreach (var command in _additionalDelayedCommands)
                {
                    command();
                }
                _additionalDelayedCommands.Clear();
            }

            // Processing turns false only after the state and any queued commands are done; then
            // the handler is told the late-join state is complete.
            _processingDelayedCommands = false;
            
            _actionHandler.ProcessedLateJoinState();
        }
        
        private void Awake() => _networkedBehaviourManager = GetComponent<XRServer.NetworkedBehaviourManager>();

        /// <summary>
        /// Deactivates the handler, if one was set, when this object is destroyed.
        /// </summary>
        private void OnDestroy() => _actionHandler?.SetActiveState(false);
    }
}
