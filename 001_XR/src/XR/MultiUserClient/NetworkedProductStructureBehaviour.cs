/*
 * Mirrors product-structure outline changes between users. SetOutlineState and SetOutlineColour go
 * out as server RPCs tagged with the product-structure action type, and incoming actions with the
 * same ids are passed to the registered handler. A late joiner first gets ReceiveStateAlert and
 * then the announced number of chunks. These are joined into one byte buffer and replayed record
 * by record over several frames. While that replay runs, live outline actions are queued and
 * applied only after the saved state, so the newer changes win.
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
    [DefaultExecutionOrder(80)]
    public class NetworkedProductStructureBehaviour : XRServer.BaseNetworkedBehaviour, IProductStructureActionListener
    {
        /// <summary>
        /// SetState and the Perform methods do nothing while this is null, and SetActiveState keeps
        /// its flag in _isActive instead.
        /// </summary>
        private IProductStructureActionHandler _actionHandler;
        private XRServer.NetworkedBehaviourManager _networkedBehaviourManager;

        /// <summary>
        /// Action type tag passed with every outgoing RPC from this class.
        /// </summary>
        private readonly int _networkedActionType = (int)NetworkedActionType.ProductStructure;

        /// <summary>
        /// Active state that arrived before any handler existed; SetActionHandler forwards it, but
        /// only when Awake found a networked manager.
        /// </summary>
        private bool _isActive = true;

        /// <summary>
        /// Created fresh by WaitForSegments; ReceiveChunk assumes it already exists, so chunks must
        /// come after the state alert.
        /// </summary>
        private List<byte[]> _stateChunks;

        /// <summary>
        /// True from the state alert until LoadState finishes; while set, outline actions are
        /// queued in _additionalDelayedCommands instead of being applied.
        /// </summary>
        private bool _processingDelayedCommands;
        private readonly List<Action> _additionalDelayedCommands = new List<Action>();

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
        }

        public override void PerformAnyAction(int modelRef, int actionId, bool[] booleans, int[] integers, string[] strings,
            Vector3[] vector3s)
        {
            if (_actionHandler == null) return;
            switch (actionId)
            {
                // Action id 2 is the one SetOutlineColour sends: strings[0] is the path and
                // strings[1] the colour text from ToRGBString.
                case 2:
                    // During a late-join replay, the call is captured in a closure and run after
                    // the saved state, keeping arrival order.
                    if (!_processingDelayedCommands)
                        _actionHandler.SetOutlineColour(modelRef, strings[0], strings[1]);

                    else
                        _additionalDelayedCommands.Add(() => { _actionHandler.SetOutlineColour(modelRef, strings[0], strings[1]); });
                    break;
            }
        }

        public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
        {
            if (_actionHandler == null) return;
            switch (actionId)
            {
                // Action id 1 matches SetOutlineState: bValue is the visibility and sValue the
                // path.
                case 1:
                    if (!_processingDelayedCommands)
                        _actionHandler.SetOutlineState(modelRef, sValue, bValue);
                    else
                        _additionalDelayedCommands.Add(() => { _actionHandler.SetOutlineState(modelRef, sValue, bValue); });
                    break;
            }
        }

        /// <summary>
        /// The count given here must equal the number of ReceiveChunk calls, because
        /// WaitForSegments waits for an exact match.
        /// </summary>
        public override void ReceiveStateAlert(int numberSegments) => StartCoroutine(WaitForSegments(numberSegments));

        public override void ReceiveChunk(byte[] chunk) => _stateChunks.Add(chunk);

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log($"[ProductStructure] Waiting for {segmentsToReceive} state segments.", LogType.Log);
            _stateChunks = new List<byte[]>();
            _processingDelayedCommands = true;

            // Unity polls this once per frame until all announced chunks are present.
            yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);

            var state = GetStateFromChunks();

            StartCoroutine(LoadState(state));

            // The assembled buffer is a separate array, so emptying the chunk list does not
            // disturb the load already started.
            _stateChunks.Clear();
        }

        /// <summary>
        /// Concatenates the chunks in arrival order. It first sums their lengths to size the
        /// buffer, then copies each chunk at a running offset. For example, chunks of 3 and 5 bytes
        /// give an 8-byte buffer with the second chunk starting at index 3.
        /// </summary>
        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}", LogType.Log);
            var sum = 0;

            for (var i = 0; i < _stateChunks.Count; i++)
            {
                sum += _stateChunks[i].Length;
            }

            VerboseDebug.Log($"Total length of sum of chunks: {sum}", LogType.Log);

            var state = new byte[sum];
            var startingIndex = 0;

            for (var i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, state, startingIndex, _stateChunks[i].Length);
                startingIndex += _stateChunks[i].Length;
            }

            VerboseDebug.Log($"Total length of assembled state: {state.Length}", LogType.Log);

            return state;
        }

        /// <summary>
        /// Reads records until the stream ends, and each record starts with a type byte. Type 1 is
        /// a visible outline (Int16 id, path). Type 2 is an outline colour (Int16 id, path,
        /// colour). Strings are in BinaryReader's length-prefixed form.
        /// </summary>
        private IEnumerator LoadState(byte[] state)
        {
            using (var dataStream = new MemoryStream(state))
            using (var reader = new BinaryReader(dataStream))
            {
                while (dataStream.Position < dataStream.Length)
                {
                    var actionType = reader.ReadByte();
                    
                    switch (actionType)
                    {
                        case 1:
                            var instanceId = reader.ReadInt16();
                            var path = reader.ReadString();
                            _actionHandler.SetOutlineState(instanceId, path, true);
                            break;
                            
                        case 2:
                            var id = reader.ReadInt16();
                            var p = reader.ReadString();
                            var colour = reader.ReadString();
                            _actionHandler.SetOutlineColour(id, p, colour);
                            break;
                    }
                    
                    // Handling one record per frame spreads a large state over several frames.
                    yield return null;
                }
            }

            // Live actions queued during the replay run now, in the order they arrived, so they
            // override the saved state.
            if (_additionalDelayedCommands.Count > 0)
            {
                foreach (var command in _additionalDelayedCommands)
                {
                    command();
                }
                _additionalDelayedCommands.Clear();
            }

            _processingDelayedCommands = false;
            // Tells the handler the late-join state is done; this runs on both the SetState path
            // and the chunked path.
            _actionHandler.ProcessedLateJoinState();
        }

        /// <summary>
        /// Stores the handler and pushes any earlier active state to it; the push is skipped when
        /// Awake found no networked manager.
        /// </summary>
        public void SetActionHandler(IProductStructureActionHandler handler)
        {
            _actionHandler = handler;

            if (_networkedBehaviourManager != null)
                _actionHandler.SetActiveState(_isActive);
        }

        /// <summary>
        /// Each outgoing call is skipped when no NetworkedBehaviourManager was found; action id 1
        /// here is the one PerformBoolStringAction checks.
        /// </summary>
        public void SetOutlineState(int instanceId, string path, bool visibility)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.BoolStringActionServerRpc(_networkedActionType, instanceId, 1, visibility, path);
        }
        
        public void SetOutlineColour(int instanceId, string path, Color colour)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.AnyActionServerRpc(_networkedActionType, instanceId, 2, null, null, new []{path, colour.ToRGBString()}.ToNGOArray(), null);
        }

        public void RemoveOutlineChanges(int instanceId)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.BoolActionServerRpc(_networkedActionType, instanceId, 3, true);
        }

        /// <summary>
        /// GetComponent looks only on this GameObject, so the manager must sit beside this script
        /// for any RPC to be sent; the object is also registered as ApplicationManager's
        /// product-structure listener.
        /// </summary>
        private void Awake()
        {
            _networkedBehaviourManager = GetComponent<XRServer.NetworkedBehaviourManager>();
            ApplicationManager.Instance.ProductStructureActionListener = this;
        }

        private void OnDestroy()
        {
            // Clears the registration only if it still points here, so a listener registered later
            // is kept.
            if (ApplicationManager.Instance.ProductStructureActionListener == this) 
                ApplicationManager.Instance.ProductStructureActionListener = null;
            
            // Deactivates the handler, if one was set, when this object goes away.
            _actionHandler?.SetActiveState(false);
        }
    }
}
