/*
 * Synchronises material-swap edits between a local handler and the network. Outgoing edits are
 * sent as server RPCs through the sibling NetworkedBehaviourManager, tagged with the SwapMaterial
 * behaviour type and an action ID. Incoming actions arrive through the Perform*Action overrides
 * and are applied to the ISwapMaterialActionHandler. Until a handler is attached, or while a
 * segmented late-join state is loading, incoming actions are queued and the active flag or a whole
 * state buffer is held. ReceiveStateAlert announces a segment count and ReceiveChunk collects the
 * segments; once all have arrived they are joined and replayed by LoadState, which then runs the
 * queued actions and calls ProcessedLateJoinState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.SwapMaterial;
using XR.Utility;
using XRServer;
using XR.General;

namespace XR.MultiUserClient
{
    public class BaseNetworkedSwapMaterialBehaviour : BaseNetworkedBehaviour, ISwapMaterialActionListener
    {
        private ISwapMaterialActionHandler _actionHandler;
        
        private NetworkedBehaviourManager _networkedBehaviourManager;

        /// <summary>
        /// Holds the active flag until a handler exists; SetActionHandler then applies it.
        /// </summary>
        private bool _isActive = true;

        /// <summary>
        /// A whole state buffer received before any handler existed, replayed by SetActionHandler;
        /// LoadState sets it to null when it finishes.
        /// </summary>
        private byte[] _state;
        /// <summary>
        /// Created by WaitForSegments, so ReceiveChunk depends on ReceiveStateAlert having run
        /// first.
        /// </summary>
        private List<byte[]> _stateChunks;

        /// <summary>
        /// Actions received before a handler exists or during a segmented load; they run in arrival
        /// order after the replay, so they apply on top of the loaded state.
        /// </summary>
        private readonly List<Action> _additionalDelayedCommands = new List<Action>();
        /// <summary>
        /// True from a state alert until LoadState finishes; while it is set, incoming actions are
        /// queued instead of applied.
        /// </summary>
        private bool _processingDelayedCommands;

        public override void SetActiveState(bool isActive)
        {
            if (_actionHandler != null)
                _actionHandler.SetActiveState(isActive);
            else
                _isActive = isActive;
        }

        public override void SetState(byte[] state)
        {
            // Replays at once when a handler exists and is otherwise stored for SetActionHandler;
            // a later buffer replaces an earlier stored one.
            if (_actionHandler != null)
                StartCoroutine(LoadState(state));
            else
                _state = state;
        }

        public override void PerformIntAction(int modelRef, int actionId, int value)
        {
            switch ((SwapMaterialType)actionId)
            {
                case SwapMaterialType.ResetMaterials:
                    // Each queued lambda captures the value and reads _actionHandler only when it
                    // runs, so it uses whichever handler is attached by then.
                    if(!_processingDelayedCommands && _actionHandler != null)
                        _actionHandler.ResetMaterials();
                    else
                        _additionalDelayedCommands.Add(() => {
                            _actionHandler.ResetMaterials();
                        });
                    break;
                case SwapMaterialType.ChangeConfiguration:
                    if(!_processingDelayedCommands && _actionHandler != null)
                        _actionHandler.ChangeConfiguration(value);
                    else
                        _additionalDelayedCommands.Add(() => {
                            _actionHandler.ChangeConfiguration(value);
                        });
                    break;
            }
        }

        public override void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
        {
            switch ((SwapMaterialType)actionId)
            {
                case SwapMaterialType.ChangeMaterial:
                    // iValue1 carries the MaterialSelectionMode as an int, sValue1 is the path and
                    // sValue2 the material data, which is the order the outgoing ChangeMaterial
                    // sends them in.
                    if(!_processingDelayedCommands && _actionHandler != null)
                        _actionHandler.ChangeMaterial(sValue1, (MaterialSelectionMode)iValue1, sValue2);
                    else
                        _additionalDelayedCommands.Add(() => {
                            _actionHandler.ChangeMaterial(sValue1, (MaterialSelectionMode)iValue1, sValue2);
                        });
                    break;
            }
        }

        public override void PerformIntStringAction(int modelRef, int actionId, int intValue, string text)
        {
            switch ((SwapMaterialType)actionId)
            {
                case SwapMaterialType.ResetMaterial:
                    // Here intValue is the selection mode and text is the path, matching the
                    // argument order used by ResetMaterial.
                    if(!_processingDelayedCommands && _actionHandler != null)
                        _actionHandler.ResetMaterial(text, (MaterialSelectionMode)intValue);
                    else
                        _additionalDelayedCommands.Add(() => {
                            _actionHandler.ResetMaterial(text, (MaterialSelectionMode)intValue);
                        });
                    break;
            }
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        public void SetActionHandler(ISwapMaterialActionHandler handler)
        {
            _actionHandler = handler;
            // With a stored state, the replay runs first and LoadState drains the queue at its
            // end. With no state and no segment wait in progress, the queue is drained right away.
            // During a segment wait, the queue is left for LoadState.
            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(_isActive);
                if (_state != null)
                    StartCoroutine(LoadState(_state));
                else if (!_processingDelayedCommands)
                {
                    foreach (var command in _additionalDelayedCommands)
                        command();
                    _additionalDelayedCommands.Clear();
                }
            }
        }

        public void ResetMaterials()
        {
            // Unlike the other outgoing requests, resetting all materials is sent only by the
            // owning client.
            if(_networkedBehaviourManager != null && _networkedBehaviourManager.IsOwner)
                _networkedBehaviourManager.IntActionServerRpc((int)NetworkedBehaviourType.SwapMaterial, 0, (int)SwapMaterialType.ResetMaterials, 0);
        }
        
        public void ResetMaterial(string path, int selectionMode)
        {
            if(_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedBehaviourType.SwapMaterial, 0, (int)SwapMaterialType.ResetMaterial, selectionMode, path);
        }

        public void SelectModel(string path, int selectionMode)
        {
        }

        public void ChangeMaterial(int instanceId, string path, int selectionMode, string materialData)
        {
            // instanceId is sent as the model reference, whereas ResetMaterials, ResetMaterial and
            // ChangeConfiguration send 0.
            if(_networkedBehaviourManager != null)
                _networkedBehaviourManager.StringIntStringActionServerRpc((int)NetworkedBehaviourType.SwapMaterial, instanceId, (int)SwapMaterialType.ChangeMaterial, 
                    path, selectionMode, materialData);
        }

        public void ChangeConfiguration(int index)
        {
            if(_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntActionServerRpc((int)NetworkedBehaviourType.SwapMaterial, 0, (int)SwapMaterialType.ChangeConfiguration, 
                    index);
        }

        public void RemoveMaterialChanges(int instanceId)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntActionServerRpc((int)NetworkedBehaviourType.SwapMaterial, instanceId, (int)SwapMaterialType.RemoveChanges, 0);
        }

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log($"[SwapMaterial] Waiting for {segmentsToReceive} state segments.", LogType.Log);
            // A fresh list for each alert drops any chunks left from an earlier transfer.
            _stateChunks = new List<byte[]>();

            // Pause processing of commands until all segments are received
            _processingDelayedCommands = true;

            // Waits frame by frame until exactly segmentsToReceive chunks have arrived, with no
            // timeout. With zero segments the wait ends at once and an empty state is replayed,
            // which only drains the queue and reports completion.
            yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);

            byte[] combinedState = GetStateFromChunks();
            StartCoroutine(LoadState(combinedState));

            _state = combinedState;
            _stateChunks.Clear();
        }

        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log($"[SwapMaterial] Assembling state from chunks. Number of chunks: {_stateChunks.Count}", LogType.Log);
            
            // Chunks are concatenated in arrival order: chunks of 3 and 2 bytes give a 5-byte
            // array, with the second chunk copied at offset 3.
            int totalLength = 0;
            for(int i=0; i<_stateChunks.Count; i++)
            {
                totalLength += _stateChunks[i].Length;
            }
            VerboseDebug.Log($"Total length of sum of chunks: {totalLength}", LogType.Log);

            byte[] totalBytes = new byte[totalLength];
            int offset = 0;
            for (int j=0; j<_stateChunks.Count; j++) 
            {
                Array.Copy(_stateChunks[j], 0, totalBytes, offset, _stateChunks[j].Length);
                offset += _stateChunks[j].Length;
            }
            VerboseDebug.Log($"Total length of assembled state: {totalBytes.Length}", LogType.Log);

            return totalBytes;
        }

        private IEnumerator LoadState(byte[] state)
        {
            // The state is a sequence of records, each a command byte followed by its fields.
            // ResetMaterial has a length-prefixed path string and an Int16 mode. ChangeMaterial
            // has an Int16 that is read and not used, then the path, an Int16 mode and the
            // material-data string. ChangeConfiguration has an Int16 index.
            using (var dataStream = new MemoryStream(state))
            {
                using (var reader = new BinaryReader(dataStream))
                {
                    while (dataStream.Position < dataStream.Length)
                    {
                        var cmdType = reader.ReadByte();
                        switch (cmdType)
                        {
                            case (int)SwapMaterialType.ResetMaterial:
                                string resetMatPath = reader.ReadString();
                                MaterialSelectionMode resetMatSelMode = (MaterialSelectionMode)reader.ReadInt16();
                                _actionHandler.ResetMaterial(resetMatPath, resetMatSelMode);
                                VerboseDebug.Log($"Change Material LoadState - Reset Material Command", LogType.Log);
                            break;
                            
                            case (int)SwapMaterialType.ChangeMaterial:
                                reader.ReadInt16();
                                string changeMatpath = reader.ReadString();
                                MaterialSelectionMode changeMatSelMode = (MaterialSelectionMode)reader.ReadInt16();
                                string materialData = reader.ReadString();
                                _actionHandler.ChangeMaterial(changeMatpath, changeMatSelMode, materialData);
                                VerboseDebug.Log($"Change Material LoadState - Change Material Command", LogType.Log);
                            break;
                            
                            case (int)SwapMaterialType.ChangeConfiguration:
                                int configIndex = reader.ReadInt16();
                                _actionHandler.ChangeConfiguration(configIndex);
                                VerboseDebug.Log($"Change Material LoadState - Change Configuration Command", LogType.Log);
                            break;
                        }
                        // One record is applied per frame. During a segmented load the delay flag
                        // stays set throughout, so incoming actions keep queuing.
                        yield return null;
                    }
                }
            }

            _state = null;

            // Queued actions run only after the whole state has been applied. The flag is then
            // cleared so that later actions apply directly, and the handler is told that the
            // late-join replay is done.
            if (_additionalDelayedCommands.Count > 0)
            {
                foreach (var command in _additionalDelayedCommands)
                    command();
                _additionalDelayedCommands.Clear();
            }

            _processingDelayedCommands = false;

            _actionHandler.ProcessedLateJoinState();
        }
        
        private void Awake()
        {
            // Expects a NetworkedBehaviourManager on the same GameObject; without one, the
            // outgoing requests are skipped by their null checks.
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            // Registers as the app-wide listener, so the most recently awakened instance is the
            // one registered; OnDestroy unregisters only if this instance is still the registered
            // one.
            ApplicationManager.Instance.SwapMaterialActionListener = this;
        }

        private void OnDestroy()
        {
            if (ApplicationManager.Instance.SwapMaterialActionListener == this)
                ApplicationManager.Instance.SwapMaterialActionListener = null;
            // Deactivates the handler when this component goes away.
            _actionHandler?.SetActiveState(false);
        }
    }
}
