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
    public Ptr<T> Data;

    public int Count { readonly get => Size; set => Size = value; }

    public readonly ref T this[int index] => ref Data[index];

    public readonly Span<T> AsSpan() => new(Data, Size);

    public readonly Span<T>.Enumerator GetEnumerator() => AsSpan().GetEnumerator();

    /// <summary>
    /// Appends an item, growing the storage through ImGui's allocator as the native vector does,
    /// so the native side can free it.
    /// </summary>
    public void Add(in T item)
    {
        if (Size == Capacity)
        {
            var capacity = Capacity == 0 ? 8 : Capacity + Capacity / 2;
            var data = (T*)ImGui.PInvoke.MemAlloc((nuint)(capacity * sizeof(T)));
            new Span<T>(Data, Size).CopyTo(new Span<T>(data, capacity));
            if (Data != null)
                ImGui.PInvoke.MemFree(Data);
            Data = data;
            Capacity = capacity;
        }
        Data[Size++] = item;
    }
}
