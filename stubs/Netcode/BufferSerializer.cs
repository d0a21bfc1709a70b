// Stand-in for Netcode for GameObjects' INetworkSerializable, IReaderWriter and BufferSerializer<T>:
// one NetworkSerialize method both writes a value (BufferSerializer over a FastBufferWriter) and reads
// it back (over a FastBufferReader); SerializeValue writes or reads each field in turn.
using System;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A type that writes and reads its own fields for the network.</summary>
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>The reading or writing half behind a BufferSerializer.</summary>
    public interface IReaderWriter
    {
        /// <summary>
        /// Only part of Netcode's IReaderWriter: the PreCheck, SerializeValuePreChecked and
        /// SerializeNetworkSerializable members are absent, so code calling them will not compile
        /// against this stub.
        /// </summary>
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();

        void SerializeValue(ref string s, bool oneByteChars = false);
        void SerializeValue(ref byte value);
        void SerializeValue(ref Vector2 value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref Vector4 value);
        void SerializeValue(ref Quaternion value);
        void SerializeValue(ref Color value);
        void SerializeValue(ref Color32 value);
        void SerializeValue(ref Vector3[] value);
        void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T>;
        void SerializeValue<T>(ref T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T>;
        void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum;
        void SerializeValue<T>(ref T value, FastBufferWriter.ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy;
        void SerializeValue<T>(ref T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new();
        void SerializeValue<T>(ref T[] value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new();
        void SerializeValue<T>(ref T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes;
    }

    public readonly struct BufferSerializerWriter : IReaderWriter
    {
        readonly FastBufferWriter m_Writer;
        public BufferSerializerWriter(FastBufferWriter writer) { m_Writer = writer; }

        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => m_Writer;

        public void SerializeValue(ref string s, bool oneByteChars = false) => m_Writer.WriteValueSafe(s, oneByteChars);
        public void SerializeValue(ref byte value) => m_Writer.WriteByteSafe(value);
        public void SerializeValue(ref Vector2 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Vector3 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Vector4 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Quaternion value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Color value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Color32 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Vector3[] value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T> => m_Writer.WriteValueSafe(value, unused);
        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T> => m_Writer.WriteValueSafe(value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => m_Writer.WriteValueSafe(value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => m_Writer.WriteValueSafe(value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => m_Writer.WriteNetworkSerializable(value);
        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => m_Writer.WriteValueSafe(value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes => m_Writer.WriteValueSafe(value, unused);
    }

    public readonly struct BufferSerializerReader : IReaderWriter
    {
        readonly FastBufferReader m_Reader;
        public BufferSerializerReader(FastBufferReader reader) { m_Reader = reader; }

        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => m_Reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");

        public void SerializeValue(ref string s, bool oneByteChars = false) => m_Reader.ReadValueSafe(out s, oneByteChars);
        public void SerializeValue(ref byte value) => m_Reader.ReadByteSafe(out value);
        public void SerializeValue(ref Vector2 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Vector3 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Vector4 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Quaternion value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Color value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Color32 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Vector3[] value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T> => m_Reader.ReadValueSafe(out value, unused);
        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T> => m_Reader.ReadValueSafe(out value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => m_Reader.ReadValueSafe(out value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => m_Reader.ReadValueSafe(out value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => m_Reader.ReadNetworkSerializable(out value);
        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => m_Reader.ReadValueSafe(out value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes => m_Reader.ReadValueSafe(out value, unused);
    }

    /// <summary>Writes or reads values, depending on the IReaderWriter it wraps.</summary>
    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter m_Implementation;

        internal BufferSerializer(TReaderWriter implementation) { m_Implementation = implementation; }
        /// <summary>
        /// Netcode's BufferSerializer also exposes IsReader; this one has only IsWriter, so
        /// NetworkSerialize code here must branch on IsWriter to tell writing from reading.
        /// </summary>
        public bool IsWriter => m_Implementation.IsWriter;
        public FastBufferReader GetFastBufferReader() => m_Implementation.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => m_Implementation.GetFastBufferWriter();

        /// <summary>
        /// Forwards only string, Vector3, Color, primitive, enum and fixed-string values; Netcode's
        /// BufferSerializer also passes byte, Vector2, Vector4, Quaternion, Color32, arrays, memcpy
        /// structs and INetworkSerializable values. A NetworkSerialize method using those types
        /// cannot serialize them through this stub, even though BufferSerializerWriter and
        /// BufferSerializerReader handle most of them.
        /// </summary>
        public void SerializeValue(ref string s, bool oneByteChars = false) => m_Implementation.SerializeValue(ref s, oneByteChars);
        public void SerializeValue(ref Vector3 value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Color value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T> => m_Implementation.SerializeValue(ref value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => m_Implementation.SerializeValue(ref value, unused);
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes => m_Implementation.SerializeValue(ref value, unused);
    }
}
