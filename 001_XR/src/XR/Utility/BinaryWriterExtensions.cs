/*
 * Writes Unity vectors and quaternions as consecutive 4-byte floats in x, y, z(, w) order, which
 * is the layout that ReadVector3 and ReadQuaternion in BinaryReaderExtensions consume.
 */
using System.IO;
using UnityEngine;

namespace XR.Utility
{
    internal static class BinaryWriterExtensions
    {
        public static void WriteVector3(this BinaryWriter writer, Vector3 vector)
        {
            writer.Write(vector.x);
            writer.Write(vector.y);
            writer.Write(vector.z);
        }

        public static void WriteQuaternion(this BinaryWriter writer, Quaternion quaternion)
        {
            writer.Write(quaternion.x);
            writer.Write(quaternion.y);
            writer.Write(quaternion.z);
            writer.Write(quaternion.w);
        }
    }
}
