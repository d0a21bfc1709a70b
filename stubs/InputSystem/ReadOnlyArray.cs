// Stand-in for the Input System's UnityEngine.InputSystem.Utilities.ReadOnlyArray<T>: a read-only view of
// an array (Count, indexer, enumeration), as InputAction.controls/bindings and InputSystem.devices return.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Views a whole array; the Input System's version also accepts a start index and length.
    /// </summary>
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array) { m_Array = array; }

        public int Count => m_Array?.Length ?? 0;

        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
                return m_Array[index];
            }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return m_Array[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}
