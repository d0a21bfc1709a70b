/*
 * Keeps each client's animation state in step with the others. Local animation requests go out as
 * server RPCs through the NetworkedBehaviourManager on the same object, and incoming actions or a
 * full state snapshot are applied to the registered IAnimationActionHandler. A snapshot arrives
 * either whole through SetState, or as a count through ReceiveStateAlert followed by that many
 * ReceiveChunk calls; WaitForSegments joins the chunks and LoadState replays them one record per
 * frame. A snapshot that arrives before any handler is set is held in _state and replayed when
 * SetActionHandler supplies one.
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
    public class NetworkedAnimationBehaviour : BaseNetworkedBehaviour, IAnimationActionListener
    {
        private IAnimationActionHandler _actionHandler;
        private NetworkedBehaviourManager _networkedBehaviourManager;
        /// <summary>
        /// Holds a snapshot that is waiting for a handler or is being replayed; LoadState sets it
        /// back to null when it finishes.
        /// </summary>
        private byte[] _state;
        /// <summary>
        /// Created fresh by WaitForSegments; ReceiveChunk only appends to it, so a transfer's
        /// chunks must arrive after its alert.
        /// </summary>
        private List<byte[]> _stateChunks;

        public override void SetActiveState(bool isActive)
        {
            _actionHandler?.SetActiveState(isActive);
        }

        public override void SetState(byte[] state)
        {
            if (_actionHandler != null)
            {
                StartCoroutine(LoadState(state));
            }
            else
            {
                // The snapshot is kept rather than applied because LoadState calls the handler
                // directly; SetActionHandler picks it up later.
                _state = state;
            }
        }

        public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
        {
            if (_actionHandler == null) return;
            _actionHandler.NetworkedCommand(modelRef, actionId, iValue, bValue);
        }

        public override void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2)
        {
            if (_actionHandler == null) return;
            // actionId is not read here; the handler gets the model ref and the two int values.
            _actionHandler.ChangeAnimation(modelRef, iValue1, iValue2);
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        public void SetActionHandler(IAnimationActionHandler handler)
        {
            _actionHandler = handler;
            if (_state != null) StartCoroutine(LoadState(_state));
        }

        public void PlayAnimation(int instanceId, int animationCommandType, int frameNumber, bool loop)
        {
            // The request goes to the server rather than straight to the handler; after the action
            // type come the instance id, command type, frame number and loop flag, in that order.
            _networkedBehaviourManager.IntBoolActionServerRpc((int)NetworkedActionType.Animation, instanceId, animationCommandType, frameNumber, loop);
        }

        public void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId)
        {
            // This is sent as an int-int action; on receipt, PerformIntIntAction passes its two
            // int values to the handler's ChangeAnimation.
            _networkedBehaviourManager.IntIntActionServerRpc((int)NetworkedActionType.Animation, instanceId, 0, animationDefinitionId, animationId);
        }

        public void RemoveAnimation(int instanceId)
        {
            // Only the instance id varies; the 0 and false are fixed.
            _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Animation, instanceId, 0, false);
        }

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log(string.Format("[Animation] Waiting for {0} state segments.", segmentsToReceive),
                LogType.Log);
            _stateChunks = new List<byte[]>();
            // The condition is polled once per frame. With 0 segments it passes at once, and an
            // empty state is replayed.
            yield return new WaitUntil((() => _stateChunks.Count == segmentsToReceive));
            var state = GetStateFromChunks();
            // StartCoroutine runs LoadState up to its first yield before returning, so _state is
            // assigned after the first record is applied and is cleared again when the replay
            // completes.
            StartCoroutine(LoadState(state));
            _state = state;
            _stateChunks.Clear();
        }

        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log(
                string.Format("Assembling state from chunks. Number of chunks: {0}", _stateChunks.Count),
                LogType.Log);
            // Chunks are joined in arrival order: lengths 4, 4 and 2 give a 10-byte array, with
            // the chunks copied at offsets 0, 4 and 8.
            var totalLength = 0;
            for (var i = 0; i < _stateChunks.Count; i++)
                totalLength += _stateChunks[i].Length;
            VerboseDebug.Log(string.Format("Total length of sum of chunks: {0}", totalLength), LogType.Log);
            var instance = new byte[totalLength];
            var offset = 0;
            for (var i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, instance, offset, _stateChunks[i].Length);
                offset += _stateChunks[i].Length;
            }
            VerboseDebug.Log(string.Format("Total length of assembled state: {0}", instance.Length),
                LogType.Log);
            return instance;
        }

        /// <summary>
        /// Applies one record per frame. Layout: a type byte, then three Int16 values for Selection
        /// (model, definition, animation) or three Int16 values plus a bool for Playback. An unknown
        /// type byte reads no payload, so every later record is misaligned.
        /// </summary>
        private IEnumerator LoadState(byte[] state)
        {
            using (var dataStream = new MemoryStream(state))
            {
                using (var reader = new BinaryReader(dataStream))
                {
                    while (dataStream.Position < dataStream.Length)
                    {
                        // A Selection record takes 7 bytes (the type plus three little-endian
                        // Int16 values) and a Playback record takes 8. A 15-byte state holding one
                        // of each replays over two frames.
                        var type = (AnimationCommandType) reader.ReadByte();
                        switch (type)
                        {
                            case AnimationCommandType.Selection:
                            {
                                var modelRef = reader.ReadInt16();
                                var animationDefinitionId = reader.ReadInt16();
                                var animationId = reader.ReadInt16();
                                _actionHandler.ChangeAnimation(modelRef, animationDefinitionId, animationId);
                                break;
                            }
                            case AnimationCommandType.Playback:
                            {
                                var instanceId = reader.ReadInt16();
                                var animationCommandType = reader.ReadInt16();
                                var frameNumber = reader.ReadInt16();
                                var loop = reader.ReadBoolean();
                                _actionHandler.NetworkedCommand(instanceId, animationCommandType, frameNumber, loop);
                                break;
                            }
                        }
                        yield return null;
                    }
                }
            }
            // _state is cleared only after every record is applied, so a SetActionHandler call
            // during the replay starts a second replay of the same bytes.
            _state = null;
        }

        private void Awake()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            // Registers as the application's animation listener; a later instance replaces an
            // earlier one.
            ApplicationManager.Instance.AnimationActionListener = this;
        }

        private void OnDestroy()
        {
            // The registration is cleared only if it still points here, so a newer instance's
            // registration survives this one's destruction.
            if (ApplicationManager.Instance.AnimationActionListener == this)
                ApplicationManager.Instance.AnimationActionListener = null;
            // Deactivates whatever handler is attached when this behaviour goes away.
            _actionHandler?.SetActiveState(false);
        }

        #region Nested Types

        /// <summary>
        /// The values are implicit: None 0, Selection 1, Playback 2. They must match the type byte
        /// that LoadState reads, so reordering the members changes how stored bytes decode.
        /// </summary>
        private enum AnimationCommandType
        {
            None,
            Selection,
            Playback
        }

        #endregion
    }
}
