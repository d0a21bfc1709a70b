// Stand-in for Netcode for GameObjects' FastBufferWriter and FastBufferReader: a growable byte buffer
// that values are written to and read back from in the same layout (unmanaged values copied as raw
// memory, strings as a length and their characters, arrays as a length and their elements,
// INetworkSerializable values through their own NetworkSerialize). Copies of a writer or reader share
// one buffer and one position, as Netcode's do.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // Marker types that pick an overload by the kind of value, as in Netcode.
        public struct ForPrimitives { }
        public struct ForEnums { }
        public struct ForStructs { }
        public struct ForNetworkSerializable { }
        public struct ForFixedStrings { }

        internal sealed class Handle
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
            public int MaxCapacity;
            public Allocator Allocator;
        }

        Handle m_Handle;

        /// <summary>
        /// The allocator is stored but never used: the buffer is a managed array that needs no
        /// freeing, where Netcode allocates native memory with that allocator and must have Dispose
        /// called to free it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            m_Handle = new Handle
            {
                Buffer = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
                Allocator = allocator,
            };
        }
        public int Length => Math.Max(H.Length, H.Position);

        Handle H => m_Handle ?? throw new InvalidOperationException("The FastBufferWriter has not been created (use new FastBufferWriter(size, allocator)).");

        /// <summary>
        /// Dispose here only drops this copy's reference, so other copies keep the buffer and stay
        /// usable, unlike Netcode, where Dispose frees the memory that all copies share.
        /// </summary>
        public void Dispose() => m_Handle = null;

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Array.Copy(H.Buffer, copy, copy.Length);
            return copy;
        }

        void Reserve(int bytes)
        {
            var h = H;
            int needed = h.Position + bytes;
            if (needed > h.MaxCapacity)
                throw new OverflowException($"Writing past the end of the buffer: {needed} bytes needed, {h.MaxCapacity} at most.");
            if (needed > h.Buffer.Length)
            {
                int grown = Math.Min(h.MaxCapacity, Math.Max(needed, Math.Max(16, h.Buffer.Length * 2)));
                Array.Resize(ref h.Buffer, grown);
            }
        }

        public void WriteBytesSafe(ReadOnlySpan<byte> bytes)
        {
            Reserve(bytes.Length);
            var h = H;
            bytes.CopyTo(h.Buffer.AsSpan(h.Position));
            h.Position += bytes.Length;
            if (h.Position > h.Length) h.Length = h.Position;
        }
        public void WriteByteSafe(byte value) => WriteBytesSafe(new ReadOnlySpan<byte>(ref value));

        internal void WriteUnmanagedSafe<T>(in T value) where T : unmanaged
            => WriteBytesSafe(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

        internal void WriteUnmanagedArraySafe<T>(T[] value) where T : unmanaged
        {
            WriteUnmanagedSafe(value == null ? -1 : value.Length);
            if (value != null) WriteBytesSafe(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(value)));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException(nameof(s), "A null string can't be written; write string.Empty instead.");
            WriteUnmanagedSafe((uint)s.Length);
            if (oneByteChars)
                foreach (char c in s) WriteByteSafe((byte)c);
            else
                WriteBytesSafe(MemoryMarshal.AsBytes(s.AsSpan()));
        }
        public void WriteValueSafe(in Vector2 value) => WriteUnmanagedSafe(value);
        public void WriteValueSafe(in Vector3 value) => WriteUnmanagedSafe(value);
        public void WriteValueSafe(in Vector4 value) => WriteUnmanagedSafe(value);
        public void WriteValueSafe(in Quaternion value) => WriteUnmanagedSafe(value);
        public void WriteValueSafe(in Color value) => WriteUnmanagedSafe(value);
        public void WriteValueSafe(in Color32 value) => WriteUnmanagedSafe(value);
        public void WriteValueSafe(Vector3[] value) => WriteUnmanagedArraySafe(value);

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T>
            => WriteUnmanagedSafe(value);
        public void WriteValueSafe<T>(T[] value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T>
            => WriteUnmanagedArraySafe(value);
        public void WriteValueSafe<T>(in T value, ForEnums unused = default) where T : unmanaged, Enum
            => WriteUnmanagedSafe(value);
        public void WriteValueSafe<T>(in T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
            => WriteUnmanagedSafe(value);
        public void WriteValueSafe<T>(T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable
        {
            WriteUnmanagedSafe(value == null ? -1 : value.Length);
            if (value != null) foreach (var item in value) WriteNetworkSerializable(item);
        }
        public unsafe void WriteValueSafe<T>(in T value, ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes
        {
            T copy = value;
            WriteUnmanagedSafe(copy.Length);
            WriteBytesSafe(new ReadOnlySpan<byte>(copy.GetUnsafePtr(), copy.Length));
        }

        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            if (value == null) throw new ArgumentNullException(nameof(value), $"A null {typeof(T).Name} can't be written.");
            var copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Handle
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
        }

        Handle m_Handle;

        /// <summary>
        /// copyAllocator is ignored and the bytes always go into a new managed array, where Netcode
        /// copies them into memory taken from that allocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length < 0) length = buffer.Length - offset;
            var copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            m_Handle = new Handle { Buffer = copy, Length = length };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        Handle H => m_Handle ?? throw new InvalidOperationException("The FastBufferReader has not been created.");

        public void Dispose() => m_Handle = null;

        ReadOnlySpan<byte> Take(int bytes)
        {
            var h = H;
            if (bytes < 0 || h.Position + bytes > h.Length)
                throw new OverflowException($"Reading past the end of the buffer: {bytes} bytes at {h.Position} of {h.Length}.");
            var span = new ReadOnlySpan<byte>(h.Buffer, h.Position, bytes);
            h.Position += bytes;
            return span;
        }
        public void ReadByteSafe(out byte value) => value = Take(1)[0];

        internal void ReadUnmanagedSafe<T>(out T value) where T : unmanaged
            => value = MemoryMarshal.Read<T>(Take(System.Runtime.CompilerServices.Unsafe.SizeOf<T>()));

        internal void ReadUnmanagedArraySafe<T>(out T[] value) where T : unmanaged
        {
            ReadUnmanagedSafe(out int count);
            if (count < 0) { value = null; return; }
            value = new T[count];
            Take(count * System.Runtime.CompilerServices.Unsafe.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(value.AsSpan()));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadUnmanagedSafe(out uint length);
            if (oneByteChars)
            {
                var bytes = Take((int)length);
                var chars = new char[length];
                for (int i = 0; i < chars.Length; i++) chars[i] = (char)bytes[i];
                s = new string(chars);
            }
            else
            {
                s = new string(MemoryMarshal.Cast<byte, char>(Take((int)length * sizeof(char))));
            }
        }
        public void ReadValueSafe(out Vector2 value) => ReadUnmanagedSafe(out value);
        public void ReadValueSafe(out Vector3 value) => ReadUnmanagedSafe(out value);
        public void ReadValueSafe(out Vector4 value) => ReadUnmanagedSafe(out value);
        public void ReadValueSafe(out Quaternion value) => ReadUnmanagedSafe(out value);
        public void ReadValueSafe(out Color value) => ReadUnmanagedSafe(out value);
        public void ReadValueSafe(out Color32 value) => ReadUnmanagedSafe(out value);
        public void ReadValueSafe(out Vector3[] value) => ReadUnmanagedArraySafe(out value);

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T>
            => ReadUnmanagedSafe(out value);
        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IEquatable<T>
            => ReadUnmanagedArraySafe(out value);
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum
            => ReadUnmanagedSafe(out value);
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
            => ReadUnmanagedSafe(out value);
        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            ReadUnmanagedSafe(out int count);
            if (count < 0) { value = null; return; }
            value = new T[count];
            for (int i = 0; i < count; i++) ReadNetworkSerializable(out value[i]);
        }
        public unsafe void ReadValueSafe<T>(out T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes
        {
            ReadUnmanagedSafe(out int length);
            var bytes = Take(length);
            T local = default; // a stack copy, so the pointer below stays put
            if (!local.TryResize(length, NativeArrayOptions.UninitializedMemory))
                throw new OverflowException($"{length} UTF-8 bytes don't fit in a {typeof(T).Name}.");
            bytes.CopyTo(new Span<byte>(local.GetUnsafePtr(), length));
            value = local;
        }

        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }
    }

    /// <summary>Marks an unmanaged struct that may be sent as its raw memory.</summary>
    public interface INetworkSerializeByMemcpy { }
}
