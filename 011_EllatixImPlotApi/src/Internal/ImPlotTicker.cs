/*
 * Explicit 56-byte layout holding a vector of ImPlotTick, a text buffer, two float2 sizes and a
 * Levels count, reached through ImPlotTickerPtr.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct ImPlotTicker
{
    [FieldOffset(0)]
    public ImVector<ImPlotTick> Ticks;
    [FieldOffset(16)]
    public ImGuiTextBuffer TextBuffer;
    [FieldOffset(32)]
    public float2 MaxSize;
    [FieldOffset(40)]
    public float2 LateSize;
    /// <summary>
    /// Levels ends at 52, and the last four bytes pad the size to 56.
    /// </summary>
    [FieldOffset(48)]
    public int Levels;

    /// <summary>
    /// Every assignment is default or zero, so new ImPlotTicker() equals default(ImPlotTicker).
    /// </summary>
    public ImPlotTicker()
    {
        Ticks = default;
        TextBuffer = default;
        MaxSize = default;
        LateSize = default;
        Levels = 0;
    }
}

public unsafe readonly partial struct ImPlotTickerPtr : INullable
{
    public ImPlotTickerPtr(ImPlotTicker* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotTicker* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotTickerPtr(ImPlotTicker* ptr) => new (ptr);
    public static implicit operator ImPlotTicker*(ImPlotTickerPtr wrapper) => wrapper.Ptr;
}
