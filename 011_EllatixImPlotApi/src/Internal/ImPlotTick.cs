/*
 * Explicit 40-byte layout for one tick: a double position, a float pixel position, a label size, a
 * text offset, two Bool8 flags and two ints, reached through ImPlotTickPtr.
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
public struct ImPlotTick
{
    [FieldOffset(0)]
    public double PlotPos;
    [FieldOffset(8)]
    public float PixelPos;
    /// <summary>
    /// LabelSize runs from 12 to 20, an 8-byte float2 placed right after PixelPos.
    /// </summary>
    [FieldOffset(12)]
    public float2 LabelSize;
    [FieldOffset(20)]
    public int TextOffset;
    /// <summary>
    /// Major and ShowLabel take bytes 24 and 25, and 26–27 stay unused so Level aligns at 28.
    /// </summary>
    [FieldOffset(24)]
    public Bool8 Major;
    [FieldOffset(25)]
    public Bool8 ShowLabel;
    [FieldOffset(28)]
    public int Level;
    /// <summary>
    /// Idx ends at 36, and bytes 36–39 pad the size to 40.
    /// </summary>
    [FieldOffset(32)]
    public int Idx;

    public ImPlotTick()
    {
        PlotPos = 0d;
        PixelPos = 0f;
        LabelSize = default;
        TextOffset = 0;
        Major = default;
        ShowLabel = default;
        Level = 0;
        Idx = 0;
    }
}

public unsafe readonly partial struct ImPlotTickPtr : INullable
{
    public ImPlotTickPtr(ImPlotTick* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotTick* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotTickPtr(ImPlotTick* ptr) => new (ptr);
    public static implicit operator ImPlotTick*(ImPlotTickPtr wrapper) => wrapper.Ptr;
}
