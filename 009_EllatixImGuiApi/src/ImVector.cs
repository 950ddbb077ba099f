using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// The native growable array: Size used elements of Capacity at Data, 16 bytes in all. The memory
/// belongs to the native side when the vector lives in a native struct.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct ImVector<T> where T : unmanaged
{
    public int Size;
    public int Capacity;
    public T* Data;

    public readonly int Count => Size;

    public readonly ref T this[int index] => ref Data[index];

    public readonly Span<T> AsSpan() => new(Data, Size);
}
