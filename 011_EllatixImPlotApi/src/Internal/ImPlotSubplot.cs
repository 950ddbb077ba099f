/*
 * Lays out subplot grid state at fixed offsets in a 336-byte explicit struct, which is read
 * through the raw pointer that ImPlotSubplotPtr wraps. Row and column data live in six ImVector
 * fields of 16 bytes each, running from 224 to 320. The constructor sets each field to default,
 * None or zero.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 336)]
public struct ImPlotSubplot
{
    [FieldOffset(0)]
    public ImGuiID ID;
    [FieldOffset(4)]
    public ImPlotSubplotFlags Flags;
    /// <summary>
    /// Bytes 12–15 hold no field, so Items starts 8-aligned at 16.
    /// </summary>
    [FieldOffset(8)]
    public ImPlotSubplotFlags PreviousFlags;
    /// <summary>
    /// Items spans 16 to 168, which is 152 bytes, the same room ImPlotPlot gives its Items.
    /// </summary>
    [FieldOffset(16)]
    public ImPlotItemGroup Items;
    [FieldOffset(168)]
    public int Rows;
    [FieldOffset(172)]
    public int Cols;
    [FieldOffset(176)]
    public int CurrentIdx;
    [FieldOffset(180)]
    public floatRect FrameRect;
    [FieldOffset(196)]
    public floatRect GridRect;
    [FieldOffset(212)]
    public float2 CellSize;
    /// <summary>
    /// A four-byte gap after CellSize (220–223) puts the vectors at 224, each taking 16 bytes.
    /// </summary>
    [FieldOffset(224)]
    public ImVector<ImPlotAlignmentData> RowAlignmentData;
    [FieldOffset(240)]
    public ImVector<ImPlotAlignmentData> ColAlignmentData;
    [FieldOffset(256)]
    public ImVector<float> RowRatios;
    [FieldOffset(272)]
    public ImVector<float> ColRatios;
    [FieldOffset(288)]
    public ImVector<ImPlotRange> RowLinkData;
    [FieldOffset(304)]
    public ImVector<ImPlotRange> ColLinkData;
    [FieldOffset(320)]
    public float2 TempSizes;
    /// <summary>
    /// Two Bool8 bytes sit at 328 and 329, and the remaining six bytes pad the size to 336.
    /// </summary>
    [FieldOffset(328)]
    public Bool8 FrameHovered;
    [FieldOffset(329)]
    public Bool8 HasTitle;

    /// <summary>
    /// Only new ImPlotSubplot() runs this; default(ImPlotSubplot) and zeroed memory skip it.
    /// </summary>
    public ImPlotSubplot()
    {
        ID = default;
        Flags = ImPlotSubplotFlags.None;
        PreviousFlags = ImPlotSubplotFlags.None;
        Items = default;
        Rows = 0;
        Cols = 0;
        CurrentIdx = 0;
        FrameRect = default;
        GridRect = default;
        CellSize = default;
        RowAlignmentData = default;
        ColAlignmentData = default;
        RowRatios = default;
        ColRatios = default;
        RowLinkData = default;
        ColLinkData = default;
        TempSizes = default;
        FrameHovered = default;
        HasTitle = default;
    }
}

public unsafe readonly partial struct ImPlotSubplotPtr : INullable
{
    public ImPlotSubplotPtr(ImPlotSubplot* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotSubplot* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotSubplotPtr(ImPlotSubplot* ptr) => new (ptr);
    public static implicit operator ImPlotSubplot*(ImPlotSubplotPtr wrapper) => wrapper.Ptr;
}
