/*
 * Pins plot state to fixed byte offsets in a 2560-byte explicit layout, so the struct can be read
 * and written through the raw pointer that ImPlotPlotPtr carries. The constructor gives a few enum
 * fields starting values other than zero. The pointer wrapper converts implicitly to and from
 * ImPlotPlot* without owning or freeing anything.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 2560)]
public struct ImPlotPlot
{
    [FieldOffset(0)]
    public ImGuiID ID;
    [FieldOffset(4)]
    public ImPlotFlags Flags;
    [FieldOffset(8)]
    public ImPlotFlags PreviousFlags;
    [FieldOffset(12)]
    public ImPlotLocation MouseTextLocation;
    [FieldOffset(16)]
    public ImPlotMouseTextFlags MouseTextFlags;
    /// <summary>
    /// The six axes span offsets 24 to 2280, which is 2256 bytes, so each ImPlotAxis must fit in
    /// 376 bytes or it would overlap TextBuffer.
    /// </summary>
    [FieldOffset(24)]
    public InlineArrays.ImPlotAxis_6 Axes;
    [FieldOffset(2280)]
    public ImGuiTextBuffer TextBuffer;
    [FieldOffset(2296)]
    public ImPlotItemGroup Items;
    [FieldOffset(2448)]
    public ImAxis CurrentX;
    [FieldOffset(2452)]
    public ImAxis CurrentY;
    [FieldOffset(2456)]
    public floatRect FrameRect;
    [FieldOffset(2472)]
    public floatRect CanvasRect;
    [FieldOffset(2488)]
    public floatRect PlotRect;
    [FieldOffset(2504)]
    public floatRect AxesRect;
    [FieldOffset(2520)]
    public floatRect SelectRect;
    [FieldOffset(2536)]
    public float2 SelectStart;
    [FieldOffset(2544)]
    public int TitleOffset;
    /// <summary>
    /// Nine one-byte Bool8 flags sit at 2548–2556, and the 2560 size leaves three bytes after
    /// ContextLocked.
    /// </summary>
    [FieldOffset(2548)]
    public Bool8 JustCreated;
    [FieldOffset(2549)]
    public Bool8 Initialized;
    [FieldOffset(2550)]
    public Bool8 SetupLocked;
    [FieldOffset(2551)]
    public Bool8 FitThisFrame;
    [FieldOffset(2552)]
    public Bool8 Hovered;
    [FieldOffset(2553)]
    public Bool8 Held;
    [FieldOffset(2554)]
    public Bool8 Selecting;
    [FieldOffset(2555)]
    public Bool8 Selected;
    [FieldOffset(2556)]
    public Bool8 ContextLocked;

    /// <summary>
    /// Only new ImPlotPlot() runs this constructor; default(ImPlotPlot), array slots and zeroed
    /// native memory skip it, leaving MouseTextLocation, CurrentX and CurrentY at the enums' zero
    /// value, which may differ from Center, X1 and Y1.
    /// </summary>
    public ImPlotPlot()
    {
        ID = default;
        Flags = ImPlotFlags.None;
        PreviousFlags = ImPlotFlags.None;
        MouseTextLocation = ImPlotLocation.Center;
        MouseTextFlags = ImPlotMouseTextFlags.None;
        Axes = default;
        TextBuffer = default;
        Items = default;
        CurrentX = ImAxis.X1;
        CurrentY = ImAxis.Y1;
        FrameRect = default;
        CanvasRect = default;
        PlotRect = default;
        AxesRect = default;
        SelectRect = default;
        SelectStart = default;
        TitleOffset = 0;
        JustCreated = default;
        Initialized = default;
        SetupLocked = default;
        FitThisFrame = default;
        Hovered = default;
        Held = default;
        Selecting = default;
        Selected = default;
        ContextLocked = default;
    }
}

public unsafe readonly partial struct ImPlotPlotPtr : INullable
{
    /// <summary>
    /// Wraps the pointer without copying or owning the struct, so writes through Ptr change the
    /// memory it points to.
    /// </summary>
    public ImPlotPlotPtr(ImPlotPlot* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotPlot* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotPlotPtr(ImPlotPlot* ptr) => new (ptr);
    public static implicit operator ImPlotPlot*(ImPlotPlotPtr wrapper) => wrapper.Ptr;
}
