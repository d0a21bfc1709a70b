// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeUtility: size and raw copies of unmanaged
// values, done with .NET's own unsafe helpers (Netcode's buffers copy values through these).
using System;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

        public static void MemCpy(void* destination, void* source, long size)
            => Buffer.MemoryCopy(source, destination, size, size);

        public static void MemClear(void* destination, long size)
            => new Span<byte>(destination, checked((int)size)).Clear();

        /// <summary>Compares two memory blocks byte by byte: 0 when they are equal.</summary>
        public static int MemCmp(void* ptr1, void* ptr2, long size)
            => new ReadOnlySpan<byte>(ptr1, checked((int)size)).SequenceCompareTo(new ReadOnlySpan<byte>(ptr2, checked((int)size)));

        public static void* AddressOf<T>(ref T output) where T : struct => System.Runtime.CompilerServices.Unsafe.AsPointer(ref output);
    }
}
