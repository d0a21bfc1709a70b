// Stand-in for Unity.Collections' Allocator and NativeArrayOptions: the allocator labels that native
// containers and Netcode's buffers take. Memory here is managed, so the label is only carried along.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5,
        Domain = 6,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    /// <summary>A list of unmanaged elements that can be resized and indexed in place.</summary>
    public interface INativeList<T> where T : unmanaged
    {
        int Capacity { get; set; }
        bool IsEmpty { get; }
        int Length { get; set; }
        T this[int index] { get; set; }
        ref T ElementAt(int index);
        void Clear();
    }

    /// <summary>A value that holds UTF-8 bytes in a buffer of its own.</summary>
    public unsafe interface IUTF8Bytes
    {
        bool IsEmpty { get; }
        byte* GetUnsafePtr();
        bool TryResize(int newLength, NativeArrayOptions clearOptions = NativeArrayOptions.ClearMemory);
    }
}
