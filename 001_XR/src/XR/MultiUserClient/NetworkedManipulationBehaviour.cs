/*
 * Keeps the manipulation box, model encapsulation and sectioning planes in step across clients.
 * Local calls send server RPCs through the NetworkedBehaviourManager, incoming actions are
 * forwarded to the IManipulationActionHandler, and a snapshot, sent whole or in counted chunks, is
 * decoded by LoadState. The active state is the only thing remembered while no handler exists, and
 * SetActionHandler applies it; snapshots that arrive with no handler are dropped. Setup happens in
 * Start, so the manager reference and the listener registration are set only once Start runs.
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
    public class NetworkedManipulationBehaviour : BaseNetworkedBehaviour, IManipulationActionListener
    {
        private IManipulationActionHandler _actionHandler;

        // We cache the active state of models received prior to handler initialization.
        private bool _isActive = true;
        private NetworkedBehaviourManager _networkedBehaviourManager;
        private List<byte[]> _stateChunks;

        public override void SetActiveState(bool isActive)
        {
            // The cached value is written only while no handler exists; once one is set, changes
            // go straight to it.
            if (_actionHandler != null)
                _actionHandler.SetActiveState(isActive);
            else
                _isActive = isActive;
        }

        public override void SetState(byte[] state)
        {
            if (_actionHandler != null)
            {
                StartCoroutine(LoadState(state));
            }
        }

        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            // Every bool action clears the box; modelRef, actionId and value are not read.
            _actionHandler?.NetworkedClearManipulationBox();
        }

        public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
        {
            // iValue is passed as the index and bValue as the grouped flag.
            _actionHandler?.NetworkedEncapsulateModels(iValue, bValue);
        }

        public override void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
        {
            // value is not read; the whole vector array goes to the handler.
            _actionHandler?.NetworkedManipulationBoxTransform(vectors);
        }

        public override void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
        {
            // value is used as the sectioning plane index.
            _actionHandler?.NetworkedPositionSectioningPlane(value, vectorValue);
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        public void SetActionHandler(IManipulationActionHandler handler)
        {
            _actionHandler = handler;
            // Applies the cached active state, which is true unless SetActiveState ran before the
            // handler arrived.
            _actionHandler?.SetActiveState(_isActive);
        }

        public void ClearManipulationBox()
        {
            _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, false);
        }

        public void EncapsulateModels(int index, bool grouped)
        {
            _networkedBehaviourManager.IntBoolActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, index, grouped);
        }

        public void PositionSectioningPlane(int planeIndex, Vector3 position)
        {
            _networkedBehaviourManager.IntVectorActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, planeIndex, position);
        }

        public void UpdateManipulationBoxTransform(Vector3[] vectors)
        {
            // The vector array carries the whole box transform; every int argument is a fixed 0.
            _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, 0, vectors);
        }

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log(
                string.Format("[Manipulation] Waiting for {0} state segments.", segmentsToReceive),
                LogType.Log);
            _stateChunks = new List<byte[]>();
            yield return new WaitUntil((() => _stateChunks.Count == segmentsToReceive));
            var state = GetStateFromChunks();
            StartCoroutine(LoadState(state));
            _stateChunks.Clear();
        }

        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log(
                string.Format("Assembling state from chunks. Number of chunks: {0}", _stateChunks.Count),
                LogType.Log);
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
        /// Waits one frame, then applies the whole snapshot within the next frame. Layout: a flag
        /// bool, and nothing more is read when it is false. When it is true: a grouped bool, an
        /// Int16 encapsulation index, an Int16 vector count followed by that many Vector3 values,
        /// and an Int16 plane count followed by that many Int16 index and Vector3 pairs.
        /// </summary>
        private IEnumerator LoadState(byte[] state)
        {
            yield return null;
            using (var dataStream = new MemoryStream(state))
            {
                using (var reader = new BinaryReader(dataStream))
                {
                    // For example, flag true, grouped false, index 2, vector count 0, and plane
                    // count 1 with index 0 calls NetworkedEncapsulateModels(2, false), skips the
                    // box transform and positions plane 0.
                    if (reader.ReadBoolean())
                    {
                        var grouped = reader.ReadBoolean();
                        var encapsulateIndex = reader.ReadInt16();
                        _actionHandler.NetworkedEncapsulateModels(encapsulateIndex,
                            grouped);
                        
                        var vectorArrayCount = reader.ReadInt16();
                        // A zero count leaves the box transform untouched rather than sending an
                        // empty array.
                        if (vectorArrayCount != 0)
                        {
                            var vectorArray = new Vector3[vectorArrayCount];
                            for (var i = 0; i < vectorArrayCount; i++)
                                vectorArray[i] = reader.ReadVector3();
                            _actionHandler.NetworkedManipulationBoxTransform(vectorArray);
                        }
                        
                        var sectioningPlanes = reader.ReadInt16();
                        var planeDictionary = new Dictionary<int, Vector3>();
                        if (sectioningPlanes != 0)
                        {
                            for (var i = 0; i < sectioningPlanes; i++)
                            {
                                var index = reader.ReadInt16();
                                var planePosition = reader.ReadVector3();
                                // A repeated plane index makes Dictionary.Add throw, which ends
                                // the coroutine before that plane is applied.
                                planeDictionary.Add(index, planePosition);
                                _actionHandler.NetworkedPositionSectioningPlane(index, planePosition);
                            }
                        }
                    }
                    yield return null;
                }
            }
        }

        private void Start()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            // Registers as the application's manipulation listener; a later instance replaces an
            // earlier one.
            ApplicationManager.Instance.ManipulationActionListener = this;
        }

        private void OnDestroy()
        {
            // The registration is cleared only if it still points here, so a newer instance's
            // registration survives.
            if (ApplicationManager.Instance.ManipulationActionListener == this)
                ApplicationManager.Instance.ManipulationActionListener = null;
            // Deactivates whatever handler is attached when this behaviour goes away.
            _actionHandler?.SetActiveState(false);
        }
    }
}
