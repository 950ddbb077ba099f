/*
 * Explicit 40-byte layout pairing a tag vector with a text buffer and an int Size, accessed
 * through ImPlotTagCollectionPtr.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct ImPlotTagCollection
{
    [FieldOffset(0)]
    public ImVector<ImPlotTag> Tags;
    /// <summary>
    /// TextBuffer occupies bytes 16–32, so ImGuiTextBuffer takes 16 bytes, as in ImPlotTicker.
    /// </summary>
    [FieldOffset(16)]
    public ImGuiTextBuffer TextBuffer;
    /// <summary>
    /// Size is its own field, kept apart from any count inside Tags; nothing here ties the two
    /// together.
    /// </summary>
    [FieldOffset(32)]
    public int Size;

    public ImPlotTagCollection()
    {
        Tags = default;
        TextBuffer = default;
        Size = 0;
    }
}

public unsafe readonly partial struct ImPlotTagCollectionPtr : INullable
{
    public ImPlotTagCollectionPtr(ImPlotTagCollection* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotTagCollection* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotTagCollectionPtr(ImPlotTagCollection* ptr) => new (ptr);
    public static implicit operator ImPlotTagCollection*(ImPlotTagCollectionPtr wrapper) => wrapper.Ptr;
}
