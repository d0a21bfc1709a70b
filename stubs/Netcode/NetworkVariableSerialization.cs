// Stand-in for Netcode for GameObjects' NetworkVariableSerialization<T>, UserNetworkVariableSerialization<T>
// and NetworkVariableSerializationTypedInitializers: how a NetworkVariable's value is written, read, copied
// and compared. Unity's code generator registers each type at load (the project's __GEN helper does so);
// a type nobody registered is classified on first use the same way (raw memory for unmanaged values,
// NetworkSerialize for INetworkSerializable, the user delegates otherwise).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;

namespace Unity.Netcode
{
    internal interface INetworkVariableSerializer<T>
    {
        void Write(FastBufferWriter writer, ref T value);
        void Read(FastBufferReader reader, ref T value);
        void Duplicate(in T value, ref T duplicatedValue);
    }

    internal sealed class UnmanagedTypeSerializer<T> : INetworkVariableSerializer<T> where T : unmanaged
    {
        public void Write(FastBufferWriter writer, ref T value) => writer.WriteUnmanagedSafe(value);
        public void Read(FastBufferReader reader, ref T value) => reader.ReadUnmanagedSafe(out value);
        public void Duplicate(in T value, ref T duplicatedValue) => duplicatedValue = value;
    }

    internal sealed class FixedStringSerializer<T> : INetworkVariableSerializer<T> where T : unmanaged, INativeList<byte>, IUTF8Bytes
    {
        public void Write(FastBufferWriter writer, ref T value) => writer.WriteValueSafe(value, default(FastBufferWriter.ForFixedStrings));
        public void Read(FastBufferReader reader, ref T value) => reader.ReadValueSafe(out value, default(FastBufferWriter.ForFixedStrings));
        public void Duplicate(in T value, ref T duplicatedValue) => duplicatedValue = value;
    }

    internal sealed class UnmanagedNetworkSerializableSerializer<T> : INetworkVariableSerializer<T> where T : unmanaged, INetworkSerializable
    {
        public void Write(FastBufferWriter writer, ref T value) => writer.WriteNetworkSerializable(value);
        public void Read(FastBufferReader reader, ref T value) => reader.ReadNetworkSerializable(out value);
        public void Duplicate(in T value, ref T duplicatedValue) => duplicatedValue = value;
    }

    internal sealed class ManagedNetworkSerializableSerializer<T> : INetworkVariableSerializer<T> where T : class, INetworkSerializable, new()
    {
        // A leading flag tells a null reference from a value.
        public void Write(FastBufferWriter writer, ref T value)
        {
            writer.WriteUnmanagedSafe(value != null);
            if (value != null) writer.WriteNetworkSerializable(value);
        }
        public void Read(FastBufferReader reader, ref T value)
        {
            reader.ReadUnmanagedSafe(out bool hasValue);
            if (!hasValue) { value = null; return; }
            reader.ReadNetworkSerializable(out value);
        }
        public void Duplicate(in T value, ref T duplicatedValue)
        {
            if (value == null) { duplicatedValue = null; return; }
            var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            writer.WriteNetworkSerializable(value);
            new FastBufferReader(writer, Allocator.Temp).ReadNetworkSerializable(out duplicatedValue);
        }
    }

    internal sealed class FallbackSerializer<T> : INetworkVariableSerializer<T>
    {
        static void Check(Delegate d, string what)
        {
            if (d == null)
                throw new ArgumentException($"No network serialization is known for {typeof(T).FullName}: make it INetworkSerializable, or set UserNetworkVariableSerialization<{typeof(T).Name}>.{what}.");
        }
        public void Write(FastBufferWriter writer, ref T value)
        {
            Check(UserNetworkVariableSerialization<T>.WriteValue, nameof(UserNetworkVariableSerialization<T>.WriteValue));
            UserNetworkVariableSerialization<T>.WriteValue(writer, value);
        }
        public void Read(FastBufferReader reader, ref T value)
        {
            Check(UserNetworkVariableSerialization<T>.ReadValue, nameof(UserNetworkVariableSerialization<T>.ReadValue));
            UserNetworkVariableSerialization<T>.ReadValue(reader, out value);
        }
        public void Duplicate(in T value, ref T duplicatedValue)
        {
            if (UserNetworkVariableSerialization<T>.DuplicateValue != null) UserNetworkVariableSerialization<T>.DuplicateValue(value, ref duplicatedValue);
            else if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>()) duplicatedValue = value;
            else
            {
                var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
                var copy = value;
                Write(writer, ref copy);
                Read(new FastBufferReader(writer, Allocator.Temp), ref duplicatedValue);
            }
        }
    }

    /// <summary>Serialization code supplied by the user for a type Netcode can't serialize by itself.</summary>
    public class UserNetworkVariableSerialization<T>
    {
        public delegate void WriteValueDelegate(FastBufferWriter writer, in T value);
        public delegate void ReadValueDelegate(FastBufferReader reader, out T value);
        public delegate void DuplicateValueDelegate(in T value, ref T duplicatedValue);

        public static WriteValueDelegate WriteValue;
        public static ReadValueDelegate ReadValue;
        public static DuplicateValueDelegate DuplicateValue;
    }

    /// <summary>Writes, reads, copies and compares values of T for NetworkVariable and NetworkList.</summary>
    public static class NetworkVariableSerialization<T>
    {
        public delegate bool EqualsDelegate(ref T a, ref T b);

        static INetworkVariableSerializer<T> s_Serializer;
        static EqualsDelegate s_AreEqual;

        internal static INetworkVariableSerializer<T> Serializer
        {
            // Netcode starts every type on its fallback serializer, so a type its code generator
            // never registered goes through UserNetworkVariableSerialization; this stub instead
            // picks a serializer by reflection on first use.
            get => s_Serializer ??= DefaultSerializer();
            set => s_Serializer = value;
        }

        public static EqualsDelegate AreEqual
        {
            get => s_AreEqual ??= DefaultEquality();
            internal set => s_AreEqual = value;
        }

        public static void Write(FastBufferWriter writer, ref T value) => Serializer.Write(writer, ref value);
        public static void Read(FastBufferReader reader, ref T value) => Serializer.Read(reader, ref value);

        static INetworkVariableSerializer<T> DefaultSerializer()
        {
            var type = typeof(T);
            Type serializer;
            if (type.IsValueType && !RuntimeHelpers.IsReferenceOrContainsReferences<T>())
            {
                if (typeof(IUTF8Bytes).IsAssignableFrom(type) && typeof(INativeList<byte>).IsAssignableFrom(type)) serializer = typeof(FixedStringSerializer<>);
                else if (typeof(INetworkSerializable).IsAssignableFrom(type)) serializer = typeof(UnmanagedNetworkSerializableSerializer<>);
                else serializer = typeof(UnmanagedTypeSerializer<>);
            }
            else if (!type.IsValueType && typeof(INetworkSerializable).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                serializer = typeof(ManagedNetworkSerializableSerializer<>);
            else
                return new FallbackSerializer<T>();
            return (INetworkVariableSerializer<T>)Activator.CreateInstance(serializer.MakeGenericType(type));
        }

        static EqualsDelegate DefaultEquality()
        {
            var type = typeof(T);
            if (type.IsValueType && !RuntimeHelpers.IsReferenceOrContainsReferences<T>() && !typeof(IEquatable<T>).IsAssignableFrom(type))
                return RawBytesEqual;
            return (ref T a, ref T b) => EqualityComparer<T>.Default.Equals(a, b);
        }

        internal static bool RawBytesEqual(ref T a, ref T b)
        {
            int size = Unsafe.SizeOf<T>();
            var left = System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<T, byte>(ref a), size);
            var right = System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<T, byte>(ref b), size);
            return left.SequenceEqual(right);
        }
    }

    /// <summary>What Unity's code generator calls to register how each NetworkVariable type is handled.</summary>
    public static class NetworkVariableSerializationTypedInitializers
    {
        public static void InitializeSerializer_UnmanagedByMemcpy<T>() where T : unmanaged
            => NetworkVariableSerialization<T>.Serializer = new UnmanagedTypeSerializer<T>();

        public static void InitializeSerializer_UnmanagedINetworkSerializable<T>() where T : unmanaged, INetworkSerializable
            => NetworkVariableSerialization<T>.Serializer = new UnmanagedNetworkSerializableSerializer<T>();

        public static void InitializeSerializer_ManagedINetworkSerializable<T>() where T : class, INetworkSerializable, new()
            => NetworkVariableSerialization<T>.Serializer = new ManagedNetworkSerializableSerializer<T>();

        public static void InitializeSerializer_FixedString<T>() where T : unmanaged, INativeList<byte>, IUTF8Bytes
            => NetworkVariableSerialization<T>.Serializer = new FixedStringSerializer<T>();

        public static void InitializeEqualityChecker_UnmanagedIEquatable<T>() where T : unmanaged, IEquatable<T>
            => NetworkVariableSerialization<T>.AreEqual = (ref T a, ref T b) => a.Equals(b);

        public static void InitializeEqualityChecker_UnmanagedValueEquals<T>() where T : unmanaged
            => NetworkVariableSerialization<T>.AreEqual = NetworkVariableSerialization<T>.RawBytesEqual;

        public static void InitializeEqualityChecker_ManagedIEquatable<T>() where T : class, IEquatable<T>
            => NetworkVariableSerialization<T>.AreEqual = (ref T a, ref T b) => a == null ? b == null : b != null && a.Equals(b);
    }
}
