// Stand-in for Netcode for GameObjects' NetworkVariableBase, NetworkVariable<T> and NetworkList<T>: values
// kept on a NetworkBehaviour, with read and write permissions checked once the behaviour is spawned,
// OnValueChanged / OnListChanged raised when the value really changes, and WriteField/ReadField giving the
// value's wire form (what a late joiner receives).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase : IDisposable
    {
        public const NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public const NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;

        bool m_IsDirty;
        protected NetworkBehaviour m_NetworkBehaviour;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
        public string Name { get; internal set; }

        /// <summary>Binds the variable to the behaviour that holds it (done when the object spawns).</summary>
        public void Initialize(NetworkBehaviour networkBehaviour) => m_NetworkBehaviour = networkBehaviour;

        public virtual void SetDirty(bool isDirty) => m_IsDirty = isDirty;
        public virtual bool IsDirty() => m_IsDirty;
        public virtual void ResetDirty() => m_IsDirty = false;

        public bool CanClientWrite(ulong clientId)
        {
            if (m_NetworkBehaviour == null) return true;
            return WritePerm == NetworkVariableWritePermission.Server
                ? clientId == NetworkManager.ServerClientId
                : clientId == m_NetworkBehaviour.OwnerClientId;
        }

        /// <summary>Before spawn anyone may set the initial value; once spawned only the permitted side may write.</summary>
        protected void CheckWrite()
        {
            var behaviour = m_NetworkBehaviour;
            if (behaviour == null || !behaviour.IsSpawned) return;
            var manager = behaviour.NetworkManager;
            if (manager == null || !manager.IsListening) return;
            if (!CanClientWrite(manager.LocalClientId))
                throw new InvalidOperationException($"Client {manager.LocalClientId} is not allowed to write to the NetworkVariable {Name} ({WritePerm} has write permission)");
        }

        /// <summary>
        /// Only the full form exists in this stub; Netcode's NetworkVariableBase also has
        /// WriteDelta and ReadDelta, which carry the changes sent while a variable is dirty.
        /// </summary>
        public abstract void WriteField(FastBufferWriter writer);
        public abstract void ReadField(FastBufferReader reader);

        public virtual void Dispose() => m_NetworkBehaviour = null;
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Called with the previous and the new value whenever the value changes.</summary>
        public OnValueChangedDelegate OnValueChanged;

        protected T m_InternalValue;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            m_InternalValue = value;
        }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                if (NetworkVariableSerialization<T>.AreEqual(ref m_InternalValue, ref value)) return;
                CheckWrite();
                Set(value);
            }
        }

        void Set(T value)
        {
            SetDirty(true);
            T previousValue = m_InternalValue;
            m_InternalValue = value;
            OnValueChanged?.Invoke(previousValue, m_InternalValue);
        }

        public override void WriteField(FastBufferWriter writer) => NetworkVariableSerialization<T>.Write(writer, ref m_InternalValue);

        public override void ReadField(FastBufferReader reader)
        {
            T previousValue = m_InternalValue;
            T value = m_InternalValue;
            NetworkVariableSerialization<T>.Read(reader, ref value);
            m_InternalValue = value;
            if (!NetworkVariableSerialization<T>.AreEqual(ref previousValue, ref value))
                OnValueChanged?.Invoke(previousValue, m_InternalValue);
        }

        public override void Dispose()
        {
            OnValueChanged = null;
            base.Dispose();
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        /// <summary>Raised once for each change to the list.</summary>
        public event OnListChangedDelegate OnListChanged;

        readonly List<T> m_List = new List<T>();

        public NetworkList() : this(null) { }

        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            if (values != null) m_List.AddRange(values);
        }

        public int Count => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                CheckWrite();
                T previous = m_List[index];
                m_List[index] = value;
                if (!NetworkVariableSerialization<T>.AreEqual(ref previous, ref value))
                    Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
            }
        }

        /// <summary>
        /// Only Add, Clear and the indexer change the list in this stub, so the Insert, Remove and
        /// RemoveAt event types are never raised; Netcode's NetworkList also has Insert, Remove,
        /// RemoveAt, Contains and IndexOf.
        /// </summary>
        public void Add(T item)
        {
            CheckWrite();
            m_List.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item, m_List.Count - 1);
        }

        public void Clear()
        {
            CheckWrite();
            m_List.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, default, 0);
        }

        void Raise(NetworkListEvent<T>.EventType type, T value, int index, T previous = default)
        {
            SetDirty(true);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index, PreviousValue = previous });
        }

        public override void WriteField(FastBufferWriter writer)
        {
            writer.WriteUnmanagedSafe((ushort)m_List.Count);
            for (int i = 0; i < m_List.Count; i++)
            {
                T item = m_List[i];
                NetworkVariableSerialization<T>.Write(writer, ref item);
            }
        }

        public override void ReadField(FastBufferReader reader)
        {
            reader.ReadUnmanagedSafe(out ushort count);
            m_List.Clear();
            for (int i = 0; i < count; i++)
            {
                T item = default;
                NetworkVariableSerialization<T>.Read(reader, ref item);
                m_List.Add(item);
            }
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Full });
        }

        public override void Dispose()
        {
            OnListChanged = null;
            base.Dispose();
        }
    }
}
