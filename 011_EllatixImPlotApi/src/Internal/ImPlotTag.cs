/*
 * Explicit 32-byte layout holding an axis, a double value, two uint colours and an int text
 * offset, reached through the raw pointer that ImPlotTagPtr carries.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct ImPlotTag
{
    [FieldOffset(0)]
    public ImAxis Axis;
    /// <summary>
    /// Starts at 8, not 4, leaving bytes 4–7 unused so the double is 8-aligned.
    /// </summary>
    [FieldOffset(8)]
    public double Value;
    [FieldOffset(16)]
    public uint ColorBg;
    [FieldOffset(20)]
    public uint ColorFg;
    [FieldOffset(24)]
    public int TextOffset;

    /// <summary>
    /// Sets everything to zero except Axis, which becomes X1; default(ImPlotTag) skips this.
    /// </summary>
    public ImPlotTag()
    {
        Axis = ImAxis.X1;
        Value = 0d;
        ColorBg = 0u;
        ColorFg = 0u;
        TextOffset = 0;
    }
}

public unsafe readonly partial struct ImPlotTagPtr : INullable
{
    public ImPlotTagPtr(ImPlotTag* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotTag* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotTagPtr(ImPlotTag* ptr) => new (ptr);
    public static implicit operator ImPlotTag*(ImPlotTagPtr wrapper) => wrapper.Ptr;
}
