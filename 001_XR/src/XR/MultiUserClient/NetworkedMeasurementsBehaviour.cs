/*
 * Keeps measurements in step across clients. Local measurement calls become int-string-vector
 * array RPCs through the NetworkedBehaviourManager. Incoming ones are checked for the right number
 * of points and passed to the IMeasurementActionHandler. A snapshot, sent whole or in counted
 * chunks, is replayed by LoadState one record per frame. Each measurement travels as an instance
 * id plus one or two pairs of mesh name and point; snapshots that arrive with no handler are
 * dropped, and the handler is marked active as soon as it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.Measurement;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    public class NetworkedMeasurementsBehaviour : BaseNetworkedBehaviour, IMeasurementActionListener
    {
        private IMeasurementActionHandler _actionHandler;
        private NetworkedBehaviourManager _networkedBehaviourManager;
        private List<byte[]> _stateChunks;
        /// <summary>
        /// This field is readonly and always true, so SetActionHandler always activates the
        /// handler; this class does not override SetActiveState.
        /// </summary>
        private readonly bool _isActive = true;

        public override void SetState(byte[] state)
        {
            if (_actionHandler != null)
            {
                StartCoroutine(LoadState(state));
            }
        }

        public override void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value,
            StringVector3Struct[] vectors)
        {
            if (_actionHandler == null) return;
            // The length checks drop actions with the wrong number of entries without any message:
            // point-to-point and offset need exactly two entries, floor and position exactly one.
            switch ((MeasurementType) actionId)
            {
                case MeasurementType.PointToPoint:
                    if (vectors.Length == 2)
                        _actionHandler.MeasurementPointToPoint(value, vectors);
                    break;
                case MeasurementType.Offset:
                    if (vectors.Length == 2)
                        _actionHandler.MeasurementOffset(value, vectors);
                    break;
                case MeasurementType.Floor:
                    if (vectors.Length == 1)
                        _actionHandler.MeasurementPointToFloor(value, vectors[0]);
                    break;
                case MeasurementType.Position:
                    if (vectors.Length == 1)
                        _actionHandler.MeasurementPosition(value, vectors[0]);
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

        public void SetActionHandler(IMeasurementActionHandler handler)
        {
            _actionHandler = handler;
            _actionHandler?.SetActiveState(_isActive);
        }

        public void MeasurementPointToPoint(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
        {
            // The call is skipped while the manager is null, as before Awake runs. The third
            // argument (1 here, then 2, 3 and 4 in the methods below) and the type byte in
            // LoadState follow the same order: point-to-point, offset, floor, position.
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc((int)NetworkedActionType.Measurement, 0, 1, instanceId,
                    new[]
                    {
                        new StringVector3Struct {StringValue = meshA, VectorValue = pointA},
                        new StringVector3Struct {StringValue = meshB, VectorValue = pointB}
                    });
        }

        public void MeasurementOffset(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc((int)NetworkedActionType.Measurement, 0, 2, instanceId,
                    new[]
                    {
                        new StringVector3Struct {StringValue = meshA, VectorValue = pointA},
                        new StringVector3Struct {StringValue = meshB, VectorValue = pointB}
                    });
        }

        public void MeasurementPointToFloor(int instanceId, string mesh, Vector3 point)
        {
            // A single entry is sent, matching the length check of exactly one that
            // PerformIntStringVector3StructArrayAction applies to floor measurements.
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc((int)NetworkedActionType.Measurement, 0, 3, instanceId,
                    new[]
                    {
                        new StringVector3Struct {StringValue = mesh, VectorValue = point}
                    });
        }

        public void MeasurementPosition(int instanceId, string mesh, Vector3 point)
        {
            if (_networkedBehaviourManager != null)
                _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc((int)NetworkedActionType.Measurement, 0, 4, instanceId,
                    new[]
                    {
                        new StringVector3Struct {StringValue = mesh, VectorValue = point}
                    });
        }

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log(
                string.Format("[Measurements] Waiting for {0} state segments.", segmentsToReceive),
                LogType.Log);
            // A new list is made per alert; ReceiveChunk appends to it, and the wait below
            // compares its count with the expected number each frame.
            _stateChunks = new List<byte[]>();
            yield return new WaitUntil((() => _stateChunks.Count == segmentsToReceive));
            var state = GetStateFromChunks();
            // LoadState runs up to its first yield before this returns, so the first record is
            // applied before the chunk list is cleared.
            StartCoroutine(LoadState(state));
            _stateChunks.Clear();
        }

        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log(
                string.Format("Assembling state from chunks. Number of chunks: {0}", _stateChunks.Count),
                LogType.Log);
            // Chunk lengths are summed to size the array, then the chunks are copied end to end in
            // arrival order: three 100-byte chunks give a 300-byte state.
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
        /// Each record holds a type byte and an Int16 instance id, then one string and Vector3 pair
        /// for types 3 and 4, or two pairs for types 1 and 2.
        /// </summary>
        private IEnumerator LoadState(byte[] state)
        {
            using (var dataStream = new MemoryStream(state))
            {
                using (var reader = new BinaryReader(dataStream))
                {
                    while (dataStream.Position < dataStream.Length)
                    {
                        // Any byte other than 1 to 4 reads nothing more, so the next byte is taken
                        // as the following record's type.
                        var measurementType = reader.ReadByte();
                        switch (measurementType)
                        {
                            case 1:
                                // C# evaluates arguments and object initializers left to right.
                                // The id is therefore read first, then the first string and
                                // vector, then the second pair; reordering these expressions would
                                // read the stream in a different order.
                                _actionHandler.MeasurementPointToPoint(reader.ReadInt16(),
                                    new[]
                                    {
                                        new StringVector3Struct {StringValue = reader.ReadString(), VectorValue = reader.ReadVector3()},
                                        new StringVector3Struct {StringValue = reader.ReadString(), VectorValue = reader.ReadVector3()}
                                    });
                                break;
                            case 2:
                                _actionHandler.MeasurementOffset(reader.ReadInt16(),
                                    new[]
                                    {
                                        new StringVector3Struct {StringValue = reader.ReadString(), VectorValue = reader.ReadVector3()},
                                        new StringVector3Struct {StringValue = reader.ReadString(), VectorValue = reader.ReadVector3()}
                                    });
                                break;
                            case 3:
                                _actionHandler.MeasurementPointToFloor(reader.ReadInt16(),
                                    new StringVector3Struct {StringValue = reader.ReadString(), VectorValue = reader.ReadVector3()});
                                break;
                            case 4:
                                _actionHandler.MeasurementPosition(reader.ReadInt16(),
                                    new StringVector3Struct {StringValue = reader.ReadString(), VectorValue = reader.ReadVector3()});
                                break;
                        }
                        // One record is applied per frame, so a snapshot of three records takes
                        // three frames to apply.
                        yield return null;
                    }
                }
            }
        }

        private void Awake()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            // Registers as the application's measurement listener; a later instance replaces an
            // earlier one.
            ApplicationManager.Instance.MeasurementActionListener = this;
        }

        private void OnDestroy()
        {
            // The registration is cleared only if it still points here, so a newer instance's
            // registration survives.
            if (ApplicationManager.Instance.MeasurementActionListener == this)
                ApplicationManager.Instance.MeasurementActionListener = null;
            // Deactivates whatever handler is attached when this behaviour goes away.
            _actionHandler?.SetActiveState(false);
        }
    }
}
