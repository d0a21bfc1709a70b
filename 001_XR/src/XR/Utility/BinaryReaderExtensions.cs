/*
 * Reads length-prefixed binary records into Unity and .NET values: every array reader first reads
 * a signed Int16 count, then that many elements in stream order. Vectors are read as three 4-byte
 * floats and quaternions as four, in the same x, y, z(, w) order that BinaryWriterExtensions
 * writes them. The composite readers reuse the single-value readers, so a change to one element
 * layout changes every record that contains it.
 */
using System;
using System.IO;
using UnityEngine;
using XR.UndoRedo;
using XR.Measurement;
using XRServer;

namespace XR.Utility
{
    internal static class BinaryReaderExtensions
    {
        public static Guid ReadGuid(this BinaryReader reader)
        {
            // Takes 16 raw bytes in the layout the Guid(byte[]) constructor expects; if the stream
            // ends early, ReadBytes returns fewer bytes and that constructor throws
            // ArgumentException.
            return new Guid(reader.ReadBytes(16));
        }

        public static Guid[] ReadGuids(this BinaryReader reader)
        {
            // The count is an Int16, so at most 32767 items; a negative count makes the array
            // allocation throw OverflowException.
            int cnt = reader.ReadInt16();
            Guid[] values = new Guid[cnt];
            for (int i = 0; i < cnt; i++)
            {
                values[i] = reader.ReadGuid();
            }
            return values;
        }

        public static Vector3 ReadVector3(this BinaryReader reader)
        {
            // Arguments are evaluated left to right in C#, so the three floats are consumed as x,
            // y, z in stream order.
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static Quaternion ReadQuaternion(this BinaryReader reader)
        {
            // The component order x, y, z, w matches WriteQuaternion.
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static (Vector3[], Quaternion[], Vector3[], Quaternion[]) ReadVQVQs(this BinaryReader reader)
        {
            // One count is shared by all four arrays, so index i in each array belongs to the same
            // record.
            int cnt = reader.ReadInt16();
            Vector3[] vertPositions = new Vector3[cnt];
            Quaternion[] vertRotations = new Quaternion[cnt];
            Vector3[] edgePositions = new Vector3[cnt];
            Quaternion[] edgeRotations = new Quaternion[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // Each record is interleaved as vertex position, vertex rotation, edge position,
                // edge rotation: 12 + 16 + 12 + 16 = 56 bytes.
                vertPositions[i] = reader.ReadVector3();
                vertRotations[i] = reader.ReadQuaternion();
                edgePositions[i] = reader.ReadVector3();
                edgeRotations[i] = reader.ReadQuaternion();
            }
            return (vertPositions, vertRotations, edgePositions, edgeRotations);
        }

        public static string[] ReadStrings(this BinaryReader reader)
        {
            int cnt = reader.ReadInt16();
            string[] values = new string[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // Uses the reader's own length-prefixed string format in the reader's encoding.
                values[i] = reader.ReadString();
            }
            return values;
        }

        public static (string, string)[] ReadStringPairs(this BinaryReader reader)
        {
            int cnt = reader.ReadInt16();
            (string, string)[] pairs = new (string, string)[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // Array elements are variables, so setting tuple fields through pairs[i] changes
                // the stored element in place.
                pairs[i].Item1 = reader.ReadString();
                pairs[i].Item2 = reader.ReadString();
            }
            return pairs;
        }

        public static Vector3 [][] ReadVector3Array2D(this BinaryReader reader)
        {
            int cnt = reader.ReadInt16();
            Vector3[][] arr = new Vector3[cnt][];
            for (int x = 0; x < cnt; x++)
            {
                // Each inner array has its own Int16 length, so rows may differ in size; for
                // example, counts 2 then 0 give one row of two vectors and one empty row.
                int i = reader.ReadInt16();
                arr[x] = new Vector3[i];
                for (int y = 0; y < i; y++)
                {
                    arr[x][y] = reader.ReadVector3();
                }
            }
            return arr;
        }

        /// <summary>
        /// Reads an int and Vector3[][] pair from the BinaryReader
        /// Reads like this:
        /// [Int16]Element Count; Line 1... Line N; where
        /// Line 1 = [Int16]int_1; [Int16] Vector3_Array_Length_1; Vector3_1_1; ... ;Vector3_1_M1; where
        /// Vector3_Array_Length_1 = M_1
        /// </summary>
        public static (int, Vector3[][])[] ReadIntVector3Array2D(this  BinaryReader reader)
        {
            int cnt = reader.ReadInt16();
            (int, Vector3[][])[] data = new (int, Vector3[][])[cnt];
            for (int x = 0; x < cnt; x++)
            {
                // Tuple elements are evaluated left to right, so the Int16 key is read before its
                // nested block, which is itself an outer count followed by per-row counts.
                data[x] = (reader.ReadInt16(), reader.ReadVector3Array2D());
            }
            return data;
        }

        public static UndoRedoModelStruct[] ReadUndoStruct(this BinaryReader reader)
        {
            int length = reader.ReadInt16();
            UndoRedoModelStruct[] undoRedoArray = new UndoRedoModelStruct[length];
            for (int i = 0; i < length; i++)
            {
                // Each record is an Int16 id, undo position and rotation, then redo position and
                // rotation (2 + 12 + 16 + 12 + 16 = 58 bytes), each pose stored as a
                // single-element array.
                undoRedoArray[i]._instanceID = reader.ReadInt16();
                undoRedoArray[i]._undoPositions = new Vector3[] { reader.ReadVector3() };
                undoRedoArray[i]._undoRotations = new Quaternion[] { reader.ReadQuaternion() };
                undoRedoArray[i]._redoPositions = new Vector3[] { reader.ReadVector3() };
                undoRedoArray[i]._redoRotations = new Quaternion[] { reader.ReadQuaternion() };
            }
            return undoRedoArray;
        }

        public static RulerDataStruct[] ReadRulerData(this BinaryReader reader)
        {
            int numberOfItems = reader.ReadInt16();
            RulerDataStruct[] data = new RulerDataStruct[numberOfItems];

            for (var i = 0; i < numberOfItems; i++)
            {
                // Each header is one byte for the type, one byte for the flag and an Int16 id, in
                // that order.
                data[i].type = (MeasurementType)reader.ReadByte();
                data[i].isClientRuler = reader.ReadBoolean();
                data[i].instanceId = reader.ReadInt16();

                // The number of points that follow depends on the type: PointToPoint and Offset
                // carry two (string, vector) pairs, and any other type carries one.
                int pointsToRead = (data[i].type == MeasurementType.PointToPoint || 
                    data[i].type == MeasurementType.Offset) ? 2 : 1;
                data[i].pointData = new StringVector3Struct[pointsToRead];
                for (var k = 0; k < pointsToRead; k++)
                {
                    // Within each point, the string precedes its vector.
                    data[i].pointData[k].StringValue = reader.ReadString();
                    data[i].pointData[k].VectorValue = reader.ReadVector3();
                }
            }

            return data;
        }
    }
}
