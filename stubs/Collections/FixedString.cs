// Stand-in for Unity.Collections' FixedString32Bytes ... FixedString4096Bytes: value types that hold a
// UTF-8 string inline in a buffer of fixed size (a 2-byte length, the bytes, a terminating zero), so they
// stay unmanaged and can be copied as raw memory. A string longer than the buffer is refused, as Unity does.
using System;
using System.Text;

namespace Unity.Collections
{
    static unsafe class FixedStringUtf8
    {
        internal static readonly UTF8Encoding Encoding = new UTF8Encoding(false, false);

        internal static void Copy(string source, byte* buffer, ref ushort length, int capacity, string typeName)
        {
            source ??= string.Empty;
            int count = Encoding.GetByteCount(source);
            if (count > capacity)
                throw new ArgumentException($"{typeName}: Truncation while copying \"{source}\" ({count} UTF-8 bytes, room for {capacity})");
            fixed (char* chars = source)
                Encoding.GetBytes(chars, source.Length, buffer, capacity);
            buffer[count] = 0;
            length = (ushort)count;
        }

        internal static string Read(byte* buffer, int length) => Encoding.GetString(buffer, length);

        internal static int Compare(byte* a, int aLength, byte* b, int bLength)
        {
            return new ReadOnlySpan<byte>(a, aLength).SequenceCompareTo(new ReadOnlySpan<byte>(b, bLength));
        }

        internal static int Hash(byte* buffer, int length)
        {
            // System.HashCode is seeded differently in each process, so the same text gets a
            // different hash from one run to the next here. Unity computes its fixed-string hash
            // from the bytes alone, so the value stays the same across runs.
            var hash = new HashCode();
            hash.AddBytes(new ReadOnlySpan<byte>(buffer, length));
            return hash.ToHashCode();
        }
    }

    /// <summary>A UTF-8 string of at most 29 bytes held inline in 32 bytes.</summary>
    [Serializable]
    public unsafe struct FixedString32Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString32Bytes>, IComparable<FixedString32Bytes>
    {
        /// <summary>
        /// Unlike Unity, where every size has both a constructor from string and an implicit
        /// conversion from string, this stub gives FixedString32Bytes, FixedString512Bytes and
        /// FixedString4096Bytes neither, and FixedString128Bytes only the constructor.
        /// FixedString64Bytes is the only size here with both.
        /// </summary>
        public const int UTF8MaxLengthInBytes = 29;
        ushort utf8LengthInBytes;
        fixed byte bytes[30];

        public int Length
        {
            readonly get => utf8LengthInBytes;
            set
            {
                if (value < 0 || value > UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"Length {value} is out of range for {nameof(FixedString32Bytes)}");
                utf8LengthInBytes = (ushort)value;
                fixed (byte* b = bytes) b[value] = 0;
            }
        }
        public int Capacity
        {
            readonly get => UTF8MaxLengthInBytes;
            set { if (value != UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"{nameof(FixedString32Bytes)} has a fixed capacity of {UTF8MaxLengthInBytes}"); }
        }
        public readonly bool IsEmpty => utf8LengthInBytes == 0;

        public byte this[int index]
        {
            get { CheckIndex(index); fixed (byte* b = bytes) return b[index]; }
            set { CheckIndex(index); fixed (byte* b = bytes) b[index] = value; }
        }
        public ref byte ElementAt(int index)
        {
            CheckIndex(index);
            fixed (byte* b = bytes) return ref b[index];
        }
        readonly void CheckIndex(int index)
        {
            if ((uint)index >= utf8LengthInBytes) throw new IndexOutOfRangeException($"Index {index} is out of range of '{utf8LengthInBytes}' Length.");
        }

        public void Clear() => Length = 0;

        public byte* GetUnsafePtr()
        {
            fixed (byte* b = bytes) return b;
        }

        public bool TryResize(int newLength, NativeArrayOptions clearOptions = NativeArrayOptions.ClearMemory)
        {
            if (newLength < 0 || newLength > UTF8MaxLengthInBytes) return false;
            fixed (byte* b = bytes)
            {
                if (clearOptions == NativeArrayOptions.ClearMemory && newLength > utf8LengthInBytes)
                    new Span<byte>(b + utf8LengthInBytes, newLength - utf8LengthInBytes).Clear();
                b[newLength] = 0;
            }
            utf8LengthInBytes = (ushort)newLength;
            return true;
        }

        public override readonly string ToString()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Read(b, utf8LengthInBytes);
        }

        public readonly bool Equals(FixedString32Bytes other) => CompareTo(other) == 0;
        /// <summary>
        /// A boxed fixed string of another size, such as a FixedString64Bytes passed to
        /// FixedString32Bytes.Equals(object), gives false here even when it holds the same text;
        /// Unity's Equals(object) compares every FixedString size by content. The same holds for
        /// every size in this file.
        /// </summary>
        public override readonly bool Equals(object obj) => obj is FixedString32Bytes other ? Equals(other) : obj is string s && ToString() == s;
        public readonly int CompareTo(FixedString32Bytes other)
        {
            fixed (byte* a = bytes) return FixedStringUtf8.Compare(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }
        public override readonly int GetHashCode()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Hash(b, utf8LengthInBytes);
        }
        public static bool operator ==(in FixedString32Bytes a, in FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(in FixedString32Bytes a, in FixedString32Bytes b) => !a.Equals(b);
    }

    /// <summary>A UTF-8 string of at most 61 bytes held inline in 64 bytes.</summary>
    [Serializable]
    public unsafe struct FixedString64Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        ushort utf8LengthInBytes;
        fixed byte bytes[62];

        public FixedString64Bytes(string source)
        {
            utf8LengthInBytes = 0;
            fixed (byte* b = bytes) FixedStringUtf8.Copy(source, b, ref utf8LengthInBytes, UTF8MaxLengthInBytes, nameof(FixedString64Bytes));
        }

        public static implicit operator FixedString64Bytes(string b) => new FixedString64Bytes(b);

        public int Length
        {
            readonly get => utf8LengthInBytes;
            set
            {
                if (value < 0 || value > UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"Length {value} is out of range for {nameof(FixedString64Bytes)}");
                utf8LengthInBytes = (ushort)value;
                fixed (byte* b = bytes) b[value] = 0;
            }
        }
        public int Capacity
        {
            readonly get => UTF8MaxLengthInBytes;
            set { if (value != UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"{nameof(FixedString64Bytes)} has a fixed capacity of {UTF8MaxLengthInBytes}"); }
        }
        public readonly bool IsEmpty => utf8LengthInBytes == 0;

        public byte this[int index]
        {
            get { CheckIndex(index); fixed (byte* b = bytes) return b[index]; }
            set { CheckIndex(index); fixed (byte* b = bytes) b[index] = value; }
        }
        public ref byte ElementAt(int index)
        {
            CheckIndex(index);
            fixed (byte* b = bytes) return ref b[index];
        }
        readonly void CheckIndex(int index)
        {
            if ((uint)index >= utf8LengthInBytes) throw new IndexOutOfRangeException($"Index {index} is out of range of '{utf8LengthInBytes}' Length.");
        }

        public void Clear() => Length = 0;

        public byte* GetUnsafePtr()
        {
            fixed (byte* b = bytes) return b;
        }

        public bool TryResize(int newLength, NativeArrayOptions clearOptions = NativeArrayOptions.ClearMemory)
        {
            if (newLength < 0 || newLength > UTF8MaxLengthInBytes) return false;
            fixed (byte* b = bytes)
            {
                if (clearOptions == NativeArrayOptions.ClearMemory && newLength > utf8LengthInBytes)
                    new Span<byte>(b + utf8LengthInBytes, newLength - utf8LengthInBytes).Clear();
                b[newLength] = 0;
            }
            utf8LengthInBytes = (ushort)newLength;
            return true;
        }

        public override readonly string ToString()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Read(b, utf8LengthInBytes);
        }

        public readonly bool Equals(FixedString64Bytes other) => CompareTo(other) == 0;
        public override readonly bool Equals(object obj) => obj is FixedString64Bytes other ? Equals(other) : obj is string s && ToString() == s;
        public readonly int CompareTo(FixedString64Bytes other)
        {
            fixed (byte* a = bytes) return FixedStringUtf8.Compare(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }
        public override readonly int GetHashCode()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Hash(b, utf8LengthInBytes);
        }
        public static bool operator ==(in FixedString64Bytes a, in FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(in FixedString64Bytes a, in FixedString64Bytes b) => !a.Equals(b);
    }

    /// <summary>A UTF-8 string of at most 125 bytes held inline in 128 bytes.</summary>
    [Serializable]
    public unsafe struct FixedString128Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString128Bytes>, IComparable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        ushort utf8LengthInBytes;
        fixed byte bytes[126];

        public FixedString128Bytes(string source)
        {
            utf8LengthInBytes = 0;
            fixed (byte* b = bytes) FixedStringUtf8.Copy(source, b, ref utf8LengthInBytes, UTF8MaxLengthInBytes, nameof(FixedString128Bytes));
        }

        public int Length
        {
            readonly get => utf8LengthInBytes;
            set
            {
                if (value < 0 || value > UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"Length {value} is out of range for {nameof(FixedString128Bytes)}");
                utf8LengthInBytes = (ushort)value;
                fixed (byte* b = bytes) b[value] = 0;
            }
        }
        public int Capacity
        {
            readonly get => UTF8MaxLengthInBytes;
            set { if (value != UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"{nameof(FixedString128Bytes)} has a fixed capacity of {UTF8MaxLengthInBytes}"); }
        }
        public readonly bool IsEmpty => utf8LengthInBytes == 0;

        public byte this[int index]
        {
            get { CheckIndex(index); fixed (byte* b = bytes) return b[index]; }
            set { CheckIndex(index); fixed (byte* b = bytes) b[index] = value; }
        }
        public ref byte ElementAt(int index)
        {
            CheckIndex(index);
            fixed (byte* b = bytes) return ref b[index];
        }
        readonly void CheckIndex(int index)
        {
            if ((uint)index >= utf8LengthInBytes) throw new IndexOutOfRangeException($"Index {index} is out of range of '{utf8LengthInBytes}' Length.");
        }

        public void Clear() => Length = 0;

        public byte* GetUnsafePtr()
        {
            fixed (byte* b = bytes) return b;
        }

        public bool TryResize(int newLength, NativeArrayOptions clearOptions = NativeArrayOptions.ClearMemory)
        {
            if (newLength < 0 || newLength > UTF8MaxLengthInBytes) return false;
            fixed (byte* b = bytes)
            {
                if (clearOptions == NativeArrayOptions.ClearMemory && newLength > utf8LengthInBytes)
                    new Span<byte>(b + utf8LengthInBytes, newLength - utf8LengthInBytes).Clear();
                b[newLength] = 0;
            }
            utf8LengthInBytes = (ushort)newLength;
            return true;
        }

        public override readonly string ToString()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Read(b, utf8LengthInBytes);
        }

        public readonly bool Equals(FixedString128Bytes other) => CompareTo(other) == 0;
        public override readonly bool Equals(object obj) => obj is FixedString128Bytes other ? Equals(other) : obj is string s && ToString() == s;
        public readonly int CompareTo(FixedString128Bytes other)
        {
            fixed (byte* a = bytes) return FixedStringUtf8.Compare(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }
        public override readonly int GetHashCode()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Hash(b, utf8LengthInBytes);
        }
        public static bool operator ==(in FixedString128Bytes a, in FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(in FixedString128Bytes a, in FixedString128Bytes b) => !a.Equals(b);
    }

    /// <summary>A UTF-8 string of at most 509 bytes held inline in 512 bytes.</summary>
    [Serializable]
    public unsafe struct FixedString512Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString512Bytes>, IComparable<FixedString512Bytes>
    {
        public const int UTF8MaxLengthInBytes = 509;
        ushort utf8LengthInBytes;
        fixed byte bytes[510];

        public int Length
        {
            readonly get => utf8LengthInBytes;
            set
            {
                if (value < 0 || value > UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"Length {value} is out of range for {nameof(FixedString512Bytes)}");
                utf8LengthInBytes = (ushort)value;
                fixed (byte* b = bytes) b[value] = 0;
            }
        }
        public int Capacity
        {
            readonly get => UTF8MaxLengthInBytes;
            set { if (value != UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"{nameof(FixedString512Bytes)} has a fixed capacity of {UTF8MaxLengthInBytes}"); }
        }
        public readonly bool IsEmpty => utf8LengthInBytes == 0;

        public byte this[int index]
        {
            get { CheckIndex(index); fixed (byte* b = bytes) return b[index]; }
            set { CheckIndex(index); fixed (byte* b = bytes) b[index] = value; }
        }
        public ref byte ElementAt(int index)
        {
            CheckIndex(index);
            fixed (byte* b = bytes) return ref b[index];
        }
        readonly void CheckIndex(int index)
        {
            if ((uint)index >= utf8LengthInBytes) throw new IndexOutOfRangeException($"Index {index} is out of range of '{utf8LengthInBytes}' Length.");
        }

        public void Clear() => Length = 0;

        public byte* GetUnsafePtr()
        {
            fixed (byte* b = bytes) return b;
        }

        public bool TryResize(int newLength, NativeArrayOptions clearOptions = NativeArrayOptions.ClearMemory)
        {
            if (newLength < 0 || newLength > UTF8MaxLengthInBytes) return false;
            fixed (byte* b = bytes)
            {
                if (clearOptions == NativeArrayOptions.ClearMemory && newLength > utf8LengthInBytes)
                    new Span<byte>(b + utf8LengthInBytes, newLength - utf8LengthInBytes).Clear();
                b[newLength] = 0;
            }
            utf8LengthInBytes = (ushort)newLength;
            return true;
        }

        public override readonly string ToString()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Read(b, utf8LengthInBytes);
        }

        public readonly bool Equals(FixedString512Bytes other) => CompareTo(other) == 0;
        public override readonly bool Equals(object obj) => obj is FixedString512Bytes other ? Equals(other) : obj is string s && ToString() == s;
        public readonly int CompareTo(FixedString512Bytes other)
        {
            fixed (byte* a = bytes) return FixedStringUtf8.Compare(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }
        public override readonly int GetHashCode()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Hash(b, utf8LengthInBytes);
        }
        public static bool operator ==(in FixedString512Bytes a, in FixedString512Bytes b) => a.Equals(b);
        public static bool operator !=(in FixedString512Bytes a, in FixedString512Bytes b) => !a.Equals(b);
    }

    /// <summary>A UTF-8 string of at most 4093 bytes held inline in 4096 bytes.</summary>
    [Serializable]
    public unsafe struct FixedString4096Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString4096Bytes>, IComparable<FixedString4096Bytes>
    {
        public const int UTF8MaxLengthInBytes = 4093;
        ushort utf8LengthInBytes;
        fixed byte bytes[4094];

        public int Length
        {
            readonly get => utf8LengthInBytes;
            set
            {
                if (value < 0 || value > UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"Length {value} is out of range for {nameof(FixedString4096Bytes)}");
                utf8LengthInBytes = (ushort)value;
                fixed (byte* b = bytes) b[value] = 0;
            }
        }
        public int Capacity
        {
            readonly get => UTF8MaxLengthInBytes;
            set { if (value != UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value), $"{nameof(FixedString4096Bytes)} has a fixed capacity of {UTF8MaxLengthInBytes}"); }
        }
        public readonly bool IsEmpty => utf8LengthInBytes == 0;

        public byte this[int index]
        {
            get { CheckIndex(index); fixed (byte* b = bytes) return b[index]; }
            set { CheckIndex(index); fixed (byte* b = bytes) b[index] = value; }
        }
        public ref byte ElementAt(int index)
        {
            CheckIndex(index);
            fixed (byte* b = bytes) return ref b[index];
        }
        readonly void CheckIndex(int index)
        {
            if ((uint)index >= utf8LengthInBytes) throw new IndexOutOfRangeException($"Index {index} is out of range of '{utf8LengthInBytes}' Length.");
        }

        public void Clear() => Length = 0;

        public byte* GetUnsafePtr()
        {
            fixed (byte* b = bytes) return b;
        }

        public bool TryResize(int newLength, NativeArrayOptions clearOptions = NativeArrayOptions.ClearMemory)
        {
            if (newLength < 0 || newLength > UTF8MaxLengthInBytes) return false;
            fixed (byte* b = bytes)
            {
                if (clearOptions == NativeArrayOptions.ClearMemory && newLength > utf8LengthInBytes)
                    new Span<byte>(b + utf8LengthInBytes, newLength - utf8LengthInBytes).Clear();
                b[newLength] = 0;
            }
            utf8LengthInBytes = (ushort)newLength;
            return true;
        }

        public override readonly string ToString()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Read(b, utf8LengthInBytes);
        }

        public readonly bool Equals(FixedString4096Bytes other) => CompareTo(other) == 0;
        public override readonly bool Equals(object obj) => obj is FixedString4096Bytes other ? Equals(other) : obj is string s && ToString() == s;
        public readonly int CompareTo(FixedString4096Bytes other)
        {
            fixed (byte* a = bytes) return FixedStringUtf8.Compare(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }
        public override readonly int GetHashCode()
        {
            fixed (byte* b = bytes) return FixedStringUtf8.Hash(b, utf8LengthInBytes);
        }
        public static bool operator ==(in FixedString4096Bytes a, in FixedString4096Bytes b) => a.Equals(b);
        public static bool operator !=(in FixedString4096Bytes a, in FixedString4096Bytes b) => !a.Equals(b);
    }
}
