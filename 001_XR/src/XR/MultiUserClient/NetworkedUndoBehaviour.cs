/*
 * Keeps undo and redo history in step across a multi-user session. Each local undoable action is
 * packed into a binary payload and sent to the server, tagged with its UndoActionType. Payloads
 * arriving from the network are decoded back into IUndoAction objects and passed to an
 * IUndoActionHandler. A joining client can also receive the whole history, either in one piece
 * through SetState or as chunks announced by ReceiveStateAlert and collected by ReceiveChunk. The
 * chunks are joined, and LoadState replays the undo stack and then the redo stack once the
 * application has finished loading, while live commands are queued and applied afterwards. Every
 * sender writes its fields in exactly the order the matching arm of ProcessNetworkedMessage reads
 * them, so a change to one side must be made to the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.CADModel;
using XR_General;
using XR.Measurement;
using XR.ProductionLayout;
using XR.SwapMaterial;
using XR.UndoRedo;
using XR.Utility;
using XRServer;
using Debug = UnityEngine.Debug;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Serves both as the application's undo listener, registered in Awake, and as a networked
    /// behaviour that receives calls through its BaseNetworkedBehaviour overrides. Outgoing calls
    /// need the NetworkedBehaviourManager found on the same GameObject. Incoming ones need a
    /// handler set through SetActionHandler.
    /// </summary>
    public class NetworkedUndoBehaviour : BaseNetworkedBehaviour, IUndoActionListener
    {
        /// <summary>
        /// The flag is recorded only while no action handler has been set. Once SetActionHandler
        /// has supplied one, later calls leave _isActive unchanged.
        /// </summary>
        public override void SetActiveState(bool isActive)
        {
            if (_actionHandler == null)
            {
                _isActive = isActive;
            }
        }

        /// <summary>
        /// A complete state is replayed only when a handler exists to receive it; without one the
        /// bytes are dropped. Raising _processingState before the coroutine starts sends any live
        /// command that arrives before LoadState finishes into the delayed queue, so it is not
        /// applied ahead of the history.
        /// </summary>
        public override void SetState(byte[] state)
        {
            if (_actionHandler != null)
            {
                _processingState = true;
                StartCoroutine(LoadState(state));
            }
        }

        /// <summary>
        /// modelRef is not used here. The action id alone selects how the payload is decoded.
        /// </summary>
        public override void PerformByteArrayAction(int modelRef, int actionId, byte[] byteArray)
        {
            UndoActionType command = (UndoActionType) actionId;
            // While a state is being collected or replayed, the command id and its untouched byte
            // array are queued. Decoding waits until LoadState drains the queue, so the history is
            // applied before these commands.
            if (_processingState) _additionalDelayedCommands.Add(new Tuple<UndoActionType, byte[]>(command, byteArray));
            else
            {
                // Undo, Redo and UndoAll are sent with null data. They match no decoding arm and
                // never touch the reader, so a null reader is enough for them.
                if (byteArray == null || byteArray.Length == 0)
                {
                    ProcessNetworkedMessage(command, null);
                }
                else
                {
                    using MemoryStream stream = new MemoryStream(byteArray);
                    using BinaryReader input = new BinaryReader(stream);
                    // The stream and reader are declared with using, so they are disposed only
                    // when this else block ends, after the message has been fully decoded and
                    // delivered.
                    ProcessNetworkedMessage(command, input);
                }
            }
        }

        /// <summary>
        /// numberSegments is the exact number of chunks to wait for. Collection and the replay
        /// after it run as coroutines, so this method returns at once.
        /// </summary>
        public override void ReceiveStateAlert(int numberSegments)
        {
            StartCoroutine(WaitForSegments(numberSegments));
        }

        /// <summary>
        /// Chunks are kept and later joined in arrival order, so they must arrive in sequence. The
        /// list is created by WaitForSegments, which the alert starts, so the alert has to precede
        /// the first chunk.
        /// </summary>
        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        /// <summary>
        /// The handler receives every decoded action and the undo, redo and undo-all commands.
        /// While it is null, incoming messages are still decoded but then dropped, SetState ignores
        /// states, and SetActiveState still records its flag.
        /// </summary>
        public void SetActionHandler(IUndoActionHandler handler)
        {
            _actionHandler = handler;
        }

        /// <summary>
        /// Payload layout: the instance id as a short, the model Guid as 16 raw bytes, position,
        /// rotation, the component flag, a short count of additive experiences, then 16 bytes per
        /// experience Guid. additiveExperiences must not be null, because its Count is read
        /// directly.
        /// </summary>
        public void Add(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent,
            List<Guid> additiveExperiences)
        {
            // If Awake found no NetworkedBehaviourManager, this guard makes every sender in this
            // class do nothing.
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        // The id is narrowed to 16 bits, so only values from -32768 to 32767
                        // survive unchanged. 70000, for example, is sent as 4464.
                        output.Write((short) instanceID);
                        // Write(byte[]) adds no length prefix. The receiver relies on a Guid
                        // always being 16 bytes to know where the next field starts.
                        output.Write(modelGuid.ToByteArray());
                        output.WriteVector3(position);
                        output.WriteQuaternion(rotation);
                        output.Write(isComponent);
                        // The count is also a short, and it tells the receiver how many 16-byte
                        // Guids follow.
                        output.Write((short) additiveExperiences.Count);
                        for (int i = 0; i < additiveExperiences.Count; i++)
                        {
                            output.Write(additiveExperiences[i].ToByteArray());
                        }

                        // Flushing before ToArray ensures everything the BinaryWriter buffered is
                        // in the MemoryStream. ToArray returns only the written bytes, not the
                        // stream's spare capacity.
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                // Every message is sent with the same action type and 0 as its first two arguments, and
                // only the action id differs. The receiving side relies on the UndoActionType
                // value alone.
                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Add, data);
            }
        }

        /// <summary>
        /// Same layout as Add up to the component flag. The model is named by a length-prefixed
        /// string instead of a Guid, and no experience list follows.
        /// </summary>
        public void AddPosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation,
            bool isComponent)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        // BinaryWriter writes a string as a 7-bit-encoded length followed by UTF-8
                        // bytes, and it throws on null, so poseableName must be set.
                        output.Write(poseableName);
                        output.WriteVector3(position);
                        output.WriteQuaternion(rotation);
                        output.Write(isComponent);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.AddPosed, data);
            }
        }

        /// <summary>
        /// Three fields: short instance id, the Guid as 16 raw bytes, and the read interval as a
        /// short. The DeletePointCloud arm of the decoder reads the same layout.
        /// </summary>
        public void AddPointCloud(int instanceId, Guid id, uint readOneInEvery)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(id.ToByteArray());
                        // The interval is narrowed to a short and decoded as (uint)
                        // reader.ReadInt16(), so values from 0 to 32767 round-trip exactly while
                        // larger ones come back changed.
                        output.Write((short) readOneInEvery);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.AddPointCloud, data);
            }
        }

        /// <summary>
        /// Matches Add's layout byte for byte, so Add and Delete share one decoder shape. Unlike
        /// Add, this method accepts a null experience list.
        /// </summary>
        public void Delete(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent,
            List<Guid> additiveExperiences)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Write(modelGuid.ToByteArray());
                        output.WriteVector3(position);
                        output.WriteQuaternion(rotation);
                        output.Write(isComponent);
                        if (additiveExperiences != null)
                        {
                            output.Write((short) additiveExperiences.Count);
                            for (int i = 0; i < additiveExperiences.Count; i++)
                            {
                                output.Write(additiveExperiences[i].ToByteArray());
                            }
                        }
                        else
                        {
                            // A null list is sent as a count of zero, so the receiver still finds
                            // the count field it expects and reads no Guids after it.
                            output.Write((short) 0);
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Delete, data);
            }
        }

        /// <summary>
        /// Mirror of AddPosed: short id, length-prefixed pose name, position, rotation and
        /// component flag. Only the action id differs.
        /// </summary>
        public void DeletePosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation,
            bool isComponent)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Write(poseableName);
                        output.WriteVector3(position);
                        output.WriteQuaternion(rotation);
                        output.Write(isComponent);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.DeletePosed, data);
            }
        }

        /// <summary>
        /// Only the 16-bit instance id is sent. Unlock sends the identical payload and differs only
        /// in action id.
        /// </summary>
        public void Lock(int instanceID)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Lock, data);
            }
        }

        /// <summary>
        /// Identical payload to Lock. The action id alone makes the receiver build an UnlockAction
        /// instead.
        /// </summary>
        public void Unlock(int instanceID)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Unlock, data);
            }
        }

        /// <summary>
        /// Sends three shorts: instance id, previous group index and new group index. On receipt
        /// the first short is resolved to a component through BaseComponentManagerBase before the
        /// two indices are read. This works because C# evaluates constructor arguments left to
        /// right.
        /// </summary>
        public void Group(int instanceID, int previousGroupIndex, int newGroupIndex)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Write((short) previousGroupIndex);
                        output.Write((short) newGroupIndex);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Group, data);
            }
        }

        /// <summary>
        /// Short instance id followed by the node name as a length-prefixed string. nodeName must
        /// not be null.
        /// </summary>
        public void Ungroup(int instanceID, string nodeName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Write(nodeName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Ungroup, data);
            }
        }

        /// <summary>
        /// Both end states are sent, the undo pose before the redo pose, each as position then
        /// rotation. MoveAction's constructor receives them in that order.
        /// </summary>
        public void Move(int instanceID, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition,
            Quaternion redoRotation)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.WriteVector3(undoPosition);
                        output.WriteQuaternion(undoRotation);
                        output.WriteVector3(redoPosition);
                        output.WriteQuaternion(redoRotation);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Move, data);
            }
        }

        /// <summary>
        /// count, not the array lengths, decides how many entries are written, so each of the four
        /// arrays needs at least count elements. Entries are interleaved per index as undo
        /// position, undo rotation, redo position and redo rotation, rather than written array by
        /// array. The decoder reads them back with ReadVQVQs after the instance id.
        /// </summary>
        public void MoveMulti(int instanceID, int count, Vector3[] undoPositions, Quaternion[] undoRotations,
            Vector3[] redoPositions, Quaternion[] redoRotations)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceID);
                        output.Write((short) count);
                        for (int i = 0; i < count; i++)
                        {
                            output.WriteVector3(undoPositions[i]);
                            output.WriteQuaternion(undoRotations[i]);
                            output.WriteVector3(redoPositions[i]);
                            output.WriteQuaternion(redoRotations[i]);
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.MoveMulti, data);
            }
        }

        /// <summary>
        /// The scenery object is named by a length-prefixed path string instead of an instance id.
        /// The poses follow in the same undo-then-redo order as Move.
        /// </summary>
        public void MoveScenery(string sceneryPath, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition,
            Quaternion redoRotation)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(sceneryPath);
                        output.WriteVector3(undoPosition);
                        output.WriteQuaternion(undoRotation);
                        output.WriteVector3(redoPosition);
                        output.WriteQuaternion(redoRotation);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.MoveScenery, data);
            }
        }

        /// <summary>
        /// A short count, then for each object its short instance id followed by undo position,
        /// undo rotation, redo position and redo rotation. Both this and Align are decoded with
        /// ReadUndoStruct, with true passed as the second constructor argument.
        /// </summary>
        public void MultiModelMove(int count, int[] instanceIDs, Vector3[] undoPositions, Quaternion[] undoRotations,
            Vector3[] redoPositions, Quaternion[] redoRotations)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) count);
                        for (int i = 0; i < count; i++)
                        {
                            // Each id is narrowed to a short, like the single-object senders, so
                            // the same -32768 to 32767 range applies to every entry.
                            output.Write((short) instanceIDs[i]);
                            output.WriteVector3(undoPositions[i]);
                            output.WriteQuaternion(undoRotations[i]);
                            output.WriteVector3(redoPositions[i]);
                            output.WriteQuaternion(redoRotations[i]);
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.MultiModelMove, data);
            }
        }

        /// <summary>
        /// Same payload as MultiModelMove. Only the UndoActionType differs, which makes the
        /// receiver build an AlignmentAction.
        /// </summary>
        public void Align(int count, int[] instanceIDs, Vector3[] undoPositions, Quaternion[] undoRotations,
            Vector3[] redoPositions, Quaternion[] redoRotations)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) count);
                        for (int i = 0; i < count; i++)
                        {
                            output.Write((short) instanceIDs[i]);
                            output.WriteVector3(undoPositions[i]);
                            output.WriteQuaternion(undoRotations[i]);
                            output.WriteVector3(redoPositions[i]);
                            output.WriteQuaternion(redoRotations[i]);
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Align, data);
            }
        }


        /// <summary>
        /// Two vectors, the undo position then the redo position, with no object id.
        /// VisualisationDropAction receives them in that order.
        /// </summary>
        public void VisualisationDrop(Vector3 undoPosition, Vector3 redoPosition)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteVector3(redoPosition);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationDrop,
                    data);
            }
        }

        /// <summary>
        /// Two floats of four bytes each, the undo scale then the redo scale.
        /// VisualisationResetScale and VisualisationScale send the same layout under their own ids.
        /// </summary>
        public void VisualisationFullScale(float undoScale, float redoScale)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(undoScale);
                        output.Write(redoScale);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationFullScale,
                    data);
            }
        }

        /// <summary>
        /// The full undo transform (position, rotation, scale) followed by the full redo transform
        /// in the same field order. VisualisationReset sends the identical layout.
        /// </summary>
        public void VisualisationManipulate(Vector3 undoPosition, Quaternion undoRotation, float undoScale,
            Vector3 redoPosition, Quaternion redoRotation, float redoScale)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteQuaternion(undoRotation);
                        output.Write(undoScale);
                        output.WriteVector3(redoPosition);
                        output.WriteQuaternion(redoRotation);
                        output.Write(redoScale);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationManipulate,
                    data);
            }
        }

        /// <summary>
        /// Same two-vector layout as VisualisationDrop and VisualisationResetPosition; only the
        /// action id tells them apart.
        /// </summary>
        public void VisualisationMove(Vector3 undoPosition, Vector3 redoPosition)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteVector3(redoPosition);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationMove,
                    data);
            }
        }

        /// <summary>
        /// Field order is identical to VisualisationManipulate, and the decoder arm for this id
        /// reads it the same way.
        /// </summary>
        public void VisualisationReset(Vector3 undoPosition, Quaternion undoRotation, float undoScale,
            Vector3 redoPosition, Quaternion redoRotation, float redoScale)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteQuaternion(undoRotation);
                        output.Write(undoScale);
                        output.WriteVector3(redoPosition);
                        output.WriteQuaternion(redoRotation);
                        output.Write(redoScale);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationReset,
                    data);
            }
        }

        /// <summary>
        /// Undo position then redo position. Nothing else is sent, so the receiver needs no object
        /// reference.
        /// </summary>
        public void VisualisationResetPosition(Vector3 undoPosition, Vector3 redoPosition)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteVector3(redoPosition);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0,
                    (int) UndoActionType.VisualisationResetPosition,
                    data);
            }
        }

        /// <summary>
        /// The rotations are passed and sent as Vector3 values, not quaternions, and the decoder
        /// reads them back with ReadVector3.
        /// </summary>
        public void VisualisationResetRotation(Vector3 undoRotation, Vector3 redoRotation)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoRotation);
                        output.WriteVector3(redoRotation);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0,
                    (int) UndoActionType.VisualisationResetRotation,
                    data);
            }
        }

        /// <summary>
        /// Undo scale then redo scale, as two floats.
        /// </summary>
        public void VisualisationResetScale(float undoScale, float redoScale)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(undoScale);
                        output.Write(redoScale);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationResetScale,
                    data);
            }
        }

        /// <summary>
        /// The axis goes last as a short and is cast back to EAxis on receipt, so the enum's
        /// numeric values must match on both sides and fit in 16 bits.
        /// </summary>
        public void VisualisationRevolve(Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition,
            Quaternion redoRotation, int axis)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteQuaternion(undoRotation);
                        output.WriteVector3(redoPosition);
                        output.WriteQuaternion(redoRotation);
                        output.Write((short) axis);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationRevolve,
                    data);
            }
        }

        /// <summary>
        /// Same as VisualisationRevolve without the trailing axis field.
        /// </summary>
        public void VisualisationRotate(Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition,
            Quaternion redoRotation)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteQuaternion(undoRotation);
                        output.WriteVector3(redoPosition);
                        output.WriteQuaternion(redoRotation);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationRotate,
                    data);
            }
        }

        /// <summary>
        /// Two floats, undo scale first. The layout is shared with VisualisationFullScale and
        /// VisualisationResetScale.
        /// </summary>
        public void VisualisationScale(float undoScale, float redoScale)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(undoScale);
                        output.Write(redoScale);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationScale,
                    data);
            }
        }

        /// <summary>
        /// Undo and redo positions, followed by the axis as a short that the decoder casts to
        /// EAxis.
        /// </summary>
        public void VisualisationTranslate(Vector3 undoPosition, Vector3 redoPosition, int axis)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteVector3(undoPosition);
                        output.WriteVector3(redoPosition);
                        output.Write((short) axis);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationTranslate,
                    data);
            }
        }

        /// <summary>
        /// Only the two rotations, undo first, then the view index as a short that the receiver
        /// casts to ViewDirection.
        /// </summary>
        public void VisualisationView(Quaternion undoRotation, Quaternion redoRotation, int view)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.WriteQuaternion(undoRotation);
                        output.WriteQuaternion(redoRotation);
                        output.Write((short) view);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.VisualisationView,
                    data);
            }
        }

        /// <summary>
        /// isAdd only chooses the action id; the payload is identical for adding and deleting. It
        /// holds the short instance id, the first mesh name, the first point, the second mesh name
        /// and the second point. Both mesh names must be non-null.
        /// </summary>
        public void MeasurePointToPoint(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB,
            bool isAdd)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(meshA);
                        output.WriteVector3(pointA);
                        output.Write(meshB);
                        output.WriteVector3(pointB);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0,
                    (int) (isAdd ? UndoActionType.MeasureAddPointToPoint : UndoActionType.MeasureDeletePointToPoint),
                    data);
            }
        }

        /// <summary>
        /// Same five-field layout and add-or-delete choice as MeasurePointToPoint, sent under the
        /// offset action ids.
        /// </summary>
        public void MeasureOffset(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB,
            bool isAdd)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(meshA);
                        output.WriteVector3(pointA);
                        output.Write(meshB);
                        output.WriteVector3(pointB);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0,
                    (int) (isAdd ? UndoActionType.MeasureAddOffset : UndoActionType.MeasureDeleteOffset), data);
            }
        }

        /// <summary>
        /// A single mesh name and point follow the instance id. isAdd picks between the add and
        /// delete point-to-floor ids.
        /// </summary>
        public void MeasurePointToFloor(int instanceId, string mesh, Vector3 point, bool isAdd)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(mesh);
                        output.WriteVector3(point);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0,
                    (int) (isAdd
                        ? UndoActionType.MeasureAddPointToFloor
                        : UndoActionType.MeasureDeletePointToFloor),
                    data);
            }
        }

        /// <summary>
        /// Same three-field layout as MeasurePointToFloor, sent under the position action ids.
        /// </summary>
        public void MeasurePosition(int instanceId, string mesh, Vector3 point, bool isAdd)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(mesh);
                        output.WriteVector3(point);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0,
                    (int) (isAdd ? UndoActionType.MeasureAddPosition : UndoActionType.MeasureDeletePosition), data);
            }
        }

        /// <summary>
        /// A short ruler count, then for each ruler a type byte, the client-ruler flag, a short
        /// instance id and its point entries as name-then-vector pairs. No per-ruler point count is
        /// written, so each ruler's last point is followed directly by the next ruler's type byte.
        /// The decoder reads the whole block with ReadRulerData.
        /// </summary>
        public void MeasureDeleteAll(RulerDataStruct[] rulerData)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) rulerData.Length);
                        for (int i = 0; i < rulerData.Length; i++)
                        {
                            // Casting the type to a byte keeps only its low 8 bits, so ruler type
                            // values must stay below 256 to survive the trip.
                            output.Write((byte) rulerData[i].type);
                            output.Write(rulerData[i].isClientRuler);
                            output.Write((short) rulerData[i].instanceId);
                            for (int j = 0; j < rulerData[i].pointData.Length; j++)
                            {
                                output.Write(rulerData[i].pointData[j].StringValue);
                                output.WriteVector3(rulerData[i].pointData[j].VectorValue);
                            }
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.MeasureDeleteAll,
                    data);
            }
        }

        /// <summary>
        /// Path, material data string, then the selection mode as a short. The receiver casts the
        /// short back to MaterialSelectionMode.
        /// </summary>
        public void MaterialChange(string pathName, string materialData, int mode)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(pathName);
                        output.Write(materialData);
                        output.Write((short) mode);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.MaterialChange, data);
            }
        }

        /// <summary>
        /// A short count, then each pair as two length-prefixed strings with the first item written
        /// before the second. ReadStringPairs reads them back. Neither string in any pair may be
        /// null.
        /// </summary>
        public void MaterialResetAll((string, string)[] resetMaterialData)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) resetMaterialData.Length);
                        foreach ((string, string) tuple in resetMaterialData)
                        {
                            (string, string) materialData = (tuple.Item1, tuple.Item2);
                            output.Write(materialData.Item1);
                            output.Write(materialData.Item2);
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.MaterialResetAll, data);
            }
        }

        /// <summary>
        /// Field order is instance id, path, toggle flag and node name, which is the order the
        /// OutlineToggle arm reads.
        /// </summary>
        public void OutlineToggle(int instanceId, string pathName, bool isOn, string nodeName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(pathName);
                        output.Write(isOn);
                        output.Write(nodeName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.OutlineToggle, data);
            }
        }

        /// <summary>
        /// The redo colour string is written before the undo one, and OutlineColourAction receives
        /// them in that order. Swapping either side alone would exchange undo and redo.
        /// </summary>
        public void OutlineColour(int instanceId, string pathName, string redoColourProperties,
            string undoColourProperties, string nodeName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write(pathName);
                        output.Write(redoColourProperties);
                        output.Write(undoColourProperties);
                        output.Write(nodeName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.OutlineColour, data);
            }
        }

        /// <summary>
        /// The model is identified by its Guid as 16 raw bytes rather than by an instance id,
        /// followed by the flag and the node name.
        /// </summary>
        public void OutlineGroupToggle(Guid modelId, bool isOn, string nodeName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(modelId.ToByteArray());
                        output.Write(isOn);
                        output.Write(nodeName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.OutlineGroupToggle,
                    data);
            }
        }

        /// <summary>
        /// Guid, redo colour, undo colour and node name, in the same redo-before-undo order as
        /// OutlineColour.
        /// </summary>
        public void OutlineGroupColour(Guid modelId, string redoColourProperties, string undoColourProperties,
            string nodeName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(modelId.ToByteArray());
                        output.Write(redoColourProperties);
                        output.Write(undoColourProperties);
                        output.Write(nodeName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.OutlineGroupColour,
                    data);
            }
        }

        /// <summary>
        /// Two length-prefixed strings, instance name then display name. Show sends the same pair
        /// under ShowAction.
        /// </summary>
        public void Hide(string instanceName, string displayName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(instanceName);
                        output.Write(displayName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.HideAction, data);
            }
        }

        /// <summary>
        /// Same two-string payload as Hide; only the action id differs.
        /// </summary>
        public void Show(string instanceName, string displayName)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write(instanceName);
                        output.Write(displayName);
                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.ShowAction, data);
            }
        }

        /// <summary>
        /// A short count followed by each name as a length-prefixed string. Every name must be
        /// non-null, because BinaryWriter rejects null strings.
        /// </summary>
        public void ShowAll(string[] hiddenComponentNames)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) hiddenComponentNames.Length);
                        foreach (string value in hiddenComponentNames)
                        {
                            output.Write(value);
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.ShowAllAction, data);
            }
        }

        /// <summary>
        /// Uses two levels of short counts: the number of segments, then each segment's point count
        /// just before its points. For example, segments of 3 and 1 points are sent as id, 2, 3,
        /// three vectors, 1, one vector. ReadVector3Array2D reads this back.
        /// </summary>
        public void ToolLineAdd(int instanceId, Vector3[][] encodedSegments)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write((short) encodedSegments.Length);
                        foreach (Vector3[] x in encodedSegments)
                        {
                            output.Write((short) x.Length);

                            foreach (Vector3 y in x)
                            {
                                output.WriteVector3(y);
                            }
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.ToolLineAdd, data);
            }
        }

        /// <summary>
        /// Same nested layout as ToolLineAdd, decoded by the ToolLineErase arm.
        /// </summary>
        public void ToolLineErase(int instanceId, Vector3[][] encodedSegments)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) instanceId);
                        output.Write((short) encodedSegments.Length);
                        foreach (Vector3[] x in encodedSegments)
                        {
                            output.Write((short) x.Length);

                            foreach (Vector3 y in x)
                            {
                                output.WriteVector3(y);
                            }
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.ToolLineErase, data);
            }
        }

        /// <summary>
        /// A short line count, then each line as its short instance id followed by the same nested
        /// segment layout as ToolLineAdd. ReadIntVector3Array2D decodes it.
        /// </summary>
        public void ToolLineEraseAll((int, Vector3[][])[] encodedLines)
        {
            if (_networkedBehaviourManager != null)
            {
                byte[] data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter output = new BinaryWriter(stream))
                    {
                        output.Write((short) encodedLines.Length);
                        foreach ((int, Vector3[][]) x in encodedLines)
                        {
                            (int, Vector3[][]) tuple = (x.Item1, x.Item2);
                            output.Write((short) tuple.Item1);
                            output.Write((short) tuple.Item2.Length);
                            foreach (Vector3[] y in tuple.Item2)
                            {
                                output.Write((short) y.Length);

                                foreach (Vector3 z in y)
                                {
                                    output.WriteVector3(z);
                                }
                            }
                        }

                        output.Flush();
                        data = stream.ToArray();
                    }
                }

                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.ToolLineEraseAll, data);
            }
        }

        /// <summary>
        /// Undo, Redo and UndoAll send null data. PerformByteArrayAction handles that by decoding
        /// with a null reader, which sends them to the handler's dedicated methods.
        /// </summary>
        public void Undo()
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Undo, null);
            }
        }

        /// <summary>
        /// No payload; on receipt this becomes a call to NetworkedRedo.
        /// </summary>
        public void Redo()
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.Redo, null);
            }
        }

        /// <summary>
        /// No payload; on receipt this becomes a call to NetworkedUndoAll.
        /// </summary>
        public void UndoAll()
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.ByteArrayActionServerRpc((int)NetworkedActionType.Undo, 0, (int) UndoActionType.UndoAll, null);
            }
        }

        /// <summary>
        /// Builds the action with a switch expression whose arms call the reader inside constructor
        /// arguments. C# evaluates those arguments left to right, so each arm consumes its fields
        /// in the order the matching sender wrote them. Ids with no arm, including Undo, Redo and
        /// UndoAll, yield null and read nothing. isRedoAction is true only when LoadState replays
        /// redo-stack records.
        /// </summary>
        private void ProcessNetworkedMessage(UndoActionType undoActionType, BinaryReader reader,
            bool isRedoAction = false)
        {
            // This logs once for every message, including each record replayed from a state.
            Debug.Log($"[Undo] ProcessNetworkedMessage({undoActionType})");
            // Every arm other than the null default dereferences the reader, so only the three
            // payload-free commands may arrive with a null reader.
            IUndoAction action = undoActionType switch
            {
                UndoActionType.Add => new AddAction(reader.ReadInt16(),
                    reader.ReadGuid(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadBoolean(),
                    new List<Guid>(reader.ReadGuids())),
                UndoActionType.Delete => new DeleteAction(reader.ReadInt16(),
                    reader.ReadGuid(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadBoolean(),
                    new List<Guid>(reader.ReadGuids())),
                UndoActionType.AddPosed => new AddPosedAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadBoolean()),
                UndoActionType.DeletePosed => new DeletePosedAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadBoolean()),
                UndoActionType.AddPointCloud => new AddPointCloudAction(reader.ReadInt16(),
                    reader.ReadGuid(),
                    (uint) reader.ReadInt16()),
                UndoActionType.DeletePointCloud => new DeletePointCloudAction(reader.ReadInt16(),
                    reader.ReadGuid(),
                    (uint) reader.ReadInt16()),
                UndoActionType.Lock => new LockAction(reader.ReadInt16()),
                UndoActionType.Unlock => new UnlockAction(reader.ReadInt16()),
                UndoActionType.Group => new GroupingAction(
                    BaseComponentManagerBase.Instance.GetComponentForInstance(reader.ReadInt16()), reader.ReadInt16(),
                    reader.ReadInt16()),
                UndoActionType.Ungroup => new UngroupAction(reader.ReadInt16(),
                    reader.ReadString()),
                UndoActionType.Move => new MoveAction(reader.ReadInt16(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion()),
                UndoActionType.MoveMulti => new MoveMultiAction(reader.ReadInt16(),
                    reader.ReadVQVQs()),
                UndoActionType.MoveScenery => new MoveSceneryAction(reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion()),
                UndoActionType.MultiModelMove => new MultiModelMoveAction(reader.ReadUndoStruct(), true),
                UndoActionType.Align => new AlignmentAction(reader.ReadUndoStruct(), true),
                UndoActionType.VisualisationDrop => new VisualisationDropAction(reader.ReadVector3(),
                    reader.ReadVector3()),
                UndoActionType.VisualisationFullScale => new VisualisationFullScaleAction(reader.ReadSingle(),
                    reader.ReadSingle()),
                UndoActionType.VisualisationManipulate => new VisualisationManipulateAction(reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadSingle(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadSingle()),
                UndoActionType.VisualisationMove => new VisualisationMoveAction(reader.ReadVector3(),
                    reader.ReadVector3()),
                UndoActionType.VisualisationReset => new VisualisationResetAction(reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadSingle(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadSingle()),
                UndoActionType.VisualisationResetPosition => new VisualisationResetPositionAction(
                    reader.ReadVector3(),
                    reader.ReadVector3()),
                UndoActionType.VisualisationResetRotation => new VisualisationResetRotationAction(
                    reader.ReadVector3(),
                    reader.ReadVector3()),
                UndoActionType.VisualisationResetScale => new VisualisationResetScaleAction(reader.ReadSingle(),
                    reader.ReadSingle()),
                UndoActionType.VisualisationRevolve => new VisualisationRevolveAction(reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    (EAxis) reader.ReadInt16()),
                UndoActionType.VisualisationRotate => new VisualisationRotateAction(reader.ReadVector3(),
                    reader.ReadQuaternion(),
                    reader.ReadVector3(),
                    reader.ReadQuaternion()),
                UndoActionType.VisualisationScale => new VisualisationScaleAction(reader.ReadSingle(),
                    reader.ReadSingle()),
                UndoActionType.VisualisationTranslate => new VisualisationTranslateAction(reader.ReadVector3(),
                    reader.ReadVector3(),
                    (EAxis) reader.ReadInt16()),
                UndoActionType.VisualisationView => new VisualisationViewAction(reader.ReadQuaternion(),
                    reader.ReadQuaternion(),
                    (ViewDirection) reader.ReadInt16()),
                UndoActionType.MeasureAddOffset => new MeasureAddOffsetAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureAddPointToPoint => new MeasureAddPointToPointAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureAddPointToFloor => new MeasureAddPointToFloorAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureAddPosition => new MeasureAddPositionAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureDeleteOffset => new MeasureDeleteOffsetAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureDeletePointToPoint => new MeasureDeletePointToPointAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureDeletePointToFloor => new MeasureDeletePointToFloorAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureDeletePosition => new MeasureDeletePositionAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadVector3()),
                UndoActionType.MeasureDeleteAll => new MeasureDeleteAllAction(reader.ReadRulerData()),
                UndoActionType.MaterialChange => new MaterialChangeAction(reader.ReadString(),
                    reader.ReadString(),
                    (MaterialSelectionMode) reader.ReadInt16()),
                UndoActionType.MaterialResetAll => new MaterialResetAllAction(reader.ReadStringPairs()),
                UndoActionType.OutlineToggle => new OutlineToggleAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadBoolean(),
                    reader.ReadString()),
                UndoActionType.OutlineColour => new OutlineColourAction(reader.ReadInt16(),
                    reader.ReadString(),
                    reader.ReadString(),
                    reader.ReadString(),
                    reader.ReadString()),
                UndoActionType.OutlineGroupToggle => new OutlineGroupToggleAction(reader.ReadGuid(),
                    reader.ReadBoolean(),
                    reader.ReadString()),
                UndoActionType.OutlineGroupColour => new OutlineGroupColourAction(reader.ReadGuid(),
                    reader.ReadString(),
                    reader.ReadString(),
                    reader.ReadString()),
                UndoActionType.HideAction => new HideAction(reader.ReadString(),
                    reader.ReadString()),
                UndoActionType.ShowAction => new ShowAction(reader.ReadString(),
                    reader.ReadString()),
                UndoActionType.ShowAllAction => new ShowAllAction(reader.ReadStrings()),
                UndoActionType.ToolLineAdd => new ToolLineAddAction(reader.ReadInt16(),
                    reader.ReadVector3Array2D()),
                UndoActionType.ToolLineErase => new ToolLineEraseAction(reader.ReadInt16(),
                    reader.ReadVector3Array2D()),
                UndoActionType.ToolLineEraseAll => new ToolLineEraseAllAction(reader.ReadIntVector3Array2D()),
                _ => null,
            };

            // The action is decoded before this check. Even without a handler the reader has
            // already moved past the record, so a state stream stays aligned for the next one.
            if (_actionHandler != null)
            {
                if (action != null)
                {
                    _actionHandler.NetworkedAction(action, isRedoAction);
                }
                else
                {
                    // Only a null action reaches this switch: the three payload-free commands, or
                    // an id with no decoder arm, which is silently ignored.
                    switch (undoActionType)
                    {
                        case UndoActionType.Undo:
                            _actionHandler.NetworkedUndo();
                            break;
                        case UndoActionType.Redo:
                            _actionHandler.NetworkedRedo();
                            break;
                        case UndoActionType.UndoAll:
                            _actionHandler.NetworkedUndoAll();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts collection afresh. _processingState is raised so live commands queue, and a new
        /// list replaces any earlier chunks. WaitUntil re-checks each frame and finishes only when
        /// the count equals segmentsToReceive exactly; with zero it is satisfied immediately and an
        /// empty state is loaded.
        /// </summary>
        IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log($"[Undo] Waiting for {segmentsToReceive} state segments.");
            _processingState = true;
            _stateChunks = new List<byte[]>();
            yield return new WaitUntil(() => { return _stateChunks.Count == segmentsToReceive; });
            // The chunks are copied into a fresh array, so the replay coroutine owns its own data.
            byte[] data = GetStateFromChunks();
            StartCoroutine(LoadState(data));
            // Clearing right after StartCoroutine is fine, because LoadState was handed the
            // assembled copy rather than the list.
            _stateChunks.Clear();
        }

        /// <summary>
        /// Joins the chunks in arrival order in two passes. The first pass sums their lengths to
        /// size the buffer, and the second copies each chunk at the running offset. Chunks of 3 and
        /// 5 bytes give an 8-byte array, with the second chunk starting at offset 3.
        /// </summary>
        byte[] GetStateFromChunks()
        {
            VerboseDebug.Log($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}");
            int totalSize = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                totalSize += _stateChunks[i].Length;
            }

            VerboseDebug.Log($"Total length of sum of chunks: {totalSize}");

            byte[] data = new byte[totalSize];
            int offset = 0;

            for (int i = 0; i < _stateChunks.Count; i++)
            {
                System.Array.Copy(_stateChunks[i], 0, data, offset, _stateChunks[i].Length);
                offset += _stateChunks[i].Length;
            }

            VerboseDebug.Log($"Total length of assembled state: {data.Length}");
            return data;
        }

        /// <summary>
        /// The state is a series of sections. Each section is an Int16 record count followed by
        /// that many records, each a single action-type byte plus that action's payload, with no
        /// length per record. The first section is the undo stack and is replayed with isRedoAction
        /// false; every later section is replayed as redo. For example, 02 00, two records, 01 00,
        /// one record gives two undo entries and then one redo entry.
        /// </summary>
        IEnumerator LoadState(byte[] state)
        {
            bool readingUndoStack = false;
            bool readUndoStack = false;
            bool readingRedoStack = false;
            // Replay waits one frame at a time until the application reports everything loaded and
            // the layout listener is not processing its own state. When a production layout
            // manager exists, it must also not be loading and the layout behaviour must have no
            // actions in progress. Short-circuit evaluation means LayoutBehaviour is consulted
            // only when that manager exists.
            while (!ApplicationManager.Instance.IsEverythingLoaded ||
                   ApplicationManager.Instance.LayoutActionListener.IsProcessingState ||
                   (ProductionLayoutManager.Instance != null && (ProductionLayoutManager.Instance.IsLoading ||
                                                                 LayoutBehaviour.Instance.IsProcessingActions())))
            {
                yield return null;
            }

            using (MemoryStream stream = new MemoryStream(state))
            {
                using (BinaryReader input = new BinaryReader(stream))
                {
                    // An empty state skips this loop and goes straight to draining the queued
                    // commands.
                    while (stream.Position < stream.Length)
                    {
                        int numberOfStateChanges;
                        // readUndoStack becomes true after the first section, so only that section
                        // is read as the undo stack.
                        if (!readUndoStack)
                        {
                            numberOfStateChanges = input.ReadInt16();
                            readingUndoStack = true;
                        }
                        else
                        {
                            numberOfStateChanges = input.ReadInt16();
                            readingRedoStack = true;
                        }

                        for (int i = 0; i < numberOfStateChanges; i++)
                        {
                            // On this path the type is a single byte, unlike the int id on the
                            // live path, so only action types below 256 can appear in a state.
                            UndoActionType undoActionType = (UndoActionType) input.ReadByte();
                            // Records sit back to back on the shared reader. Each payload must be
                            // decoded in full before the next type byte can be found, because
                            // nothing marks where a record ends.
                            ProcessNetworkedMessage(undoActionType, input, readingRedoStack);
                        }

                        // Only the first section ever sets readingUndoStack. Later sections set
                        // readingRedoStack, which is reset after each one, so it is true only
                        // while that section's records are processed.
                        if (readingUndoStack)
                        {
                            readUndoStack = true;
                            readingUndoStack = false;
                        }
                        else
                        {
                            readingRedoStack = false;
                        }
                    }
                }
            }

            // One frame passes before the queue is drained, so commands arriving during that frame
            // are still held back and applied by the drain loop below.
            yield return null;

            // Live commands that were queued during collection and replay are applied in arrival
            // order after the history. They are always treated as undo-side actions, not redo. The
            // list is cleared afterwards, so a later state load does not replay them again.
            for (int i = 0; i < _additionalDelayedCommands.Count; i++)
            {
                UndoActionType command = _additionalDelayedCommands[i].Item1;
                byte[] payload = _additionalDelayedCommands[i].Item2;
                // Null and empty payloads are handled as on the live path.
                if (payload == null || payload.Length == 0)
                {
                    ProcessNetworkedMessage(command, null);
                    continue;
                }
                using MemoryStream stream = new MemoryStream(payload);
                using BinaryReader input = new BinaryReader(stream);
                ProcessNetworkedMessage(command, input);
            }

            _additionalDelayedCommands.Clear();
            // Lowering the flag reopens the live path in PerformByteArrayAction. No yield
            // separates the drain above from this line.
            _processingState = false;
        }

        /// <summary>
        /// Looks up the NetworkedBehaviourManager on the same GameObject, which every sender needs.
        /// Then registers this instance as the application's undo listener, replacing any listener
        /// registered earlier.
        /// </summary>
        void Awake()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            ApplicationManager.Instance.UndoActionListener = this;
        }

        /// <summary>
        /// Unregisters only if this instance is still the registered listener, so destroying an
        /// older instance does not remove a newer one's registration.
        /// </summary>
        void OnDestroy()
        {
            if (ApplicationManager.Instance.UndoActionListener == this)
                ApplicationManager.Instance.UndoActionListener = null;
        }

        /// <summary>
        /// Defaults to true and is written only by SetActiveState, and only before a handler is
        /// set.
        /// </summary>
        bool _isActive = true;
        /// <summary>
        /// Receives decoded actions. Its presence also decides whether SetState replays anything.
        /// </summary>
        IUndoActionHandler _actionHandler;
        /// <summary>
        /// Null if the GameObject has no NetworkedBehaviourManager, which turns every sender into a
        /// no-op.
        /// </summary>
        NetworkedBehaviourManager _networkedBehaviourManager;
        /// <summary>
        /// Null until the first WaitForSegments, which replaces it with a fresh list for each
        /// announced state.
        /// </summary>
        List<byte[]> _stateChunks;
        /// <summary>
        /// Set by SetState or WaitForSegments, and cleared only at the end of LoadState after the
        /// queue is drained. While it is set, PerformByteArrayAction queues commands instead of
        /// applying them.
        /// </summary>
        bool _processingState;
        /// <summary>
        /// Holds commands deferred during state processing as pairs of action type and untouched
        /// payload, in arrival order. Only LoadState empties it.
        /// </summary>
        readonly List<Tuple<UndoActionType, byte[]>> _additionalDelayedCommands = new List<Tuple<UndoActionType, byte[]>>();
    }
}
