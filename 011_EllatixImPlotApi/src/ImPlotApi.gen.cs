/*
 * Declares structs whose fields sit at fixed byte offsets, so their memory matches the native
 * ImPlot context, input map, range, rectangle and style records. The context embeds the style and
 * the input map by value. Rectangles are two ranges laid out one after the other. Each struct has
 * a matching Ptr wrapper holding a raw pointer, with a null test and implicit conversions both
 * ways, so it can stand in wherever a pointer is expected. The declared Size and every FieldOffset
 * must stay in step with the native layout, or reads and writes through these pointers land on the
 * wrong bytes.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImPlotApi;

[StructLayout(LayoutKind.Explicit, Size = 1584)]
public unsafe partial struct ImPlotContext
{
    /// <summary>
    /// An explicit parameterless constructor makes new ImPlotContext() run the field initializers.
    /// default(ImPlotContext) skips it and leaves every byte zero.
    /// </summary>
    public ImPlotContext() { }

    /// <summary>
    /// Plots takes 40 bytes, because Subplots starts at 40. AlignmentData uses the same 40-byte
    /// pool size at 1528.
    /// </summary>
    [FieldOffset(0)]
    public ImPool<Internal.ImPlotPlot> Plots;

    [FieldOffset(40)]
    public ImPool<Internal.ImPlotSubplot> Subplots;

    /// <summary>
    /// The current and previous plot, subplot and item pointers take 8 bytes each, filling offsets
    /// 80 through 119.
    /// </summary>
    [FieldOffset(80)]
    public Internal.ImPlotPlotPtr CurrentPlot = default;

    [FieldOffset(88)]
    public Internal.ImPlotSubplotPtr CurrentSubplot = default;

    [FieldOffset(96)]
    public Internal.ImPlotItemGroupPtr CurrentItems = default;

    [FieldOffset(104)]
    public Internal.ImPlotItemPtr CurrentItem = default;

    [FieldOffset(112)]
    public Internal.ImPlotItemPtr PreviousItem = default;

    /// <summary>
    /// The ticker occupies the 56 bytes from 120 to 176.
    /// </summary>
    [FieldOffset(120)]
    public Internal.ImPlotTicker CTicker = default;

    [FieldOffset(176)]
    public Internal.ImPlotAnnotationCollection Annotations = default;

    [FieldOffset(216)]
    public Internal.ImPlotTagCollection Tags = default;

    /// <summary>
    /// The style is 516 bytes, so it ends at 772. ColorModifiers begins at 776, which leaves 4
    /// bytes of padding. Setting it to default zeroes it without running ImPlotStyle's constructor.
    /// </summary>
    [FieldOffset(256)]
    public ImPlotStyle Style = default;

    /// <summary>
    /// Each ImVector here takes 16 bytes, for example ColorModifiers from 776 to 792.
    /// </summary>
    [FieldOffset(776)]
    public Ellatix.ImGuiApi.ImVector<Ellatix.ImGuiApi.Internal.ImGuiColorMod> ColorModifiers = default;

    [FieldOffset(792)]
    public Ellatix.ImGuiApi.ImVector<Ellatix.ImGuiApi.Internal.ImGuiStyleMod> StyleModifiers = default;

    [FieldOffset(808)]
    public Internal.ImPlotColormapData ColormapData = default;

    [FieldOffset(976)]
    public Ellatix.ImGuiApi.ImVector<int> ColormapModifiers = default;

    [FieldOffset(992)]
    public System.DateTime Tm = default;

    [FieldOffset(1032)]
    public Ellatix.ImGuiApi.ImVector<double> TempDouble1 = default;

    [FieldOffset(1048)]
    public Ellatix.ImGuiApi.ImVector<double> TempDouble2 = default;

    [FieldOffset(1064)]
    public Ellatix.ImGuiApi.ImVector<int> TempInt1 = default;

    /// <summary>
    /// The two ints share the 8 bytes from 1080 to 1088, right before NextPlotData.
    /// </summary>
    [FieldOffset(1080)]
    public int DigitalPlotItemCnt = 0;

    [FieldOffset(1084)]
    public int DigitalPlotOffset = 0;

    /// <summary>
    /// NextPlotData takes 232 bytes (1088 to 1320) and NextItemData takes 128 bytes (1320 to 1448).
    /// </summary>
    [FieldOffset(1088)]
    public Internal.ImPlotNextPlotData NextPlotData = default;

    [FieldOffset(1320)]
    public Internal.ImPlotNextItemData NextItemData = default;

    /// <summary>
    /// InputMap is embedded by value, and its 48 bytes end at 1496.
    /// </summary>
    [FieldOffset(1448)]
    public ImPlotInputMap InputMap = default;

    /// <summary>
    /// This one-byte flag is followed by 7 bytes of padding, so the text buffer starts on the
    /// 8-byte boundary at 1504.
    /// </summary>
    [FieldOffset(1496)]
    public Bool8 OpenContextThisFrame = default;

    [FieldOffset(1504)]
    public Ellatix.ImGuiApi.ImGuiTextBuffer MousePosStringBuilder = default;

    [FieldOffset(1520)]
    public Internal.ImPlotItemGroupPtr SortItems = default;

    [FieldOffset(1528)]
    public Ellatix.ImGuiApi.ImPool<Ellatix.ImPlotApi.Internal.ImPlotAlignmentData> AlignmentData;

    /// <summary>
    /// The two alignment pointers fill 1568 to 1584, which exactly reaches the declared Size of
    /// 1584.
    /// </summary>
    [FieldOffset(1568)]
    public Internal.ImPlotAlignmentDataPtr CurrentAlignmentH = default;

    [FieldOffset(1576)]
    public Internal.ImPlotAlignmentDataPtr CurrentAlignmentV = default;
}

public unsafe partial struct ImPlotContextPtr(ImPlotContext* ptr) : Ellatix.Pointers.INullable
{
    /// <summary>
    /// Ptr is fixed when the wrapper is built, and the wrapper never owns or frees the memory it
    /// points at.
    /// </summary>
    public ImPlotContext* Ptr { get; } = ptr;

    /// <summary>
    /// Only a null pointer counts as null; the wrapper does not check that a non-null pointer is
    /// valid.
    /// </summary>
    public bool IsNull() => Ptr == null;

    /// <summary>
    /// These conversions let a raw pointer and its wrapper be used in place of each other without
    /// casts.
    /// </summary>
    public static implicit operator ImPlotContextPtr(ImPlotContext* ptr) => new ImPlotContextPtr(ptr);
    public static implicit operator ImPlotContext*(ImPlotContextPtr wrapper) => wrapper.Ptr;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
public unsafe partial struct ImPlotInputMap
{
    /// <summary>
    /// The explicit constructor runs the zero initializers. The button and modifier values only get
    /// meaning when code fills them in.
    /// </summary>
    public ImPlotInputMap() { }

    [FieldOffset(0)]
    public Ellatix.ImGuiApi.ImGuiMouseButton Pan = default;

    /// <summary>
    /// Modifier fields are plain ints placed next to the 4-byte mouse button fields, so every field
    /// here takes 4 bytes.
    /// </summary>
    [FieldOffset(4)]
    public int PanMod = 0;

    [FieldOffset(8)]
    public Ellatix.ImGuiApi.ImGuiMouseButton Fit = default;

    [FieldOffset(12)]
    public Ellatix.ImGuiApi.ImGuiMouseButton Select = default;

    [FieldOffset(16)]
    public Ellatix.ImGuiApi.ImGuiMouseButton SelectCancel = default;

    [FieldOffset(20)]
    public int SelectMod = 0;

    [FieldOffset(24)]
    public int SelectHorzMod = 0;

    [FieldOffset(28)]
    public int SelectVertMod = 0;

    [FieldOffset(32)]
    public Ellatix.ImGuiApi.ImGuiMouseButton Menu = default;

    [FieldOffset(36)]
    public int OverrideMod = 0;

    [FieldOffset(40)]
    public int ZoomMod = 0;

    /// <summary>
    /// ZoomRate is the last 4 bytes, 44 to 48, which matches Size = 48.
    /// </summary>
    [FieldOffset(44)]
    public float ZoomRate = 0f;
}

public unsafe partial struct ImPlotInputMapPtr(ImPlotInputMap* ptr) : Ellatix.Pointers.INullable
{
    public ImPlotInputMap* Ptr { get; } = ptr;

    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotInputMapPtr(ImPlotInputMap* ptr) => new ImPlotInputMapPtr(ptr);
    public static implicit operator ImPlotInputMap*(ImPlotInputMapPtr wrapper) => wrapper.Ptr;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe partial struct ImPlotRange
{
    public ImPlotRange() { }

    /// <summary>
    /// Min and Max are 8-byte doubles, which fills the 16-byte Size.
    /// </summary>
    [FieldOffset(0)]
    public double Min = 0d;

    [FieldOffset(8)]
    public double Max = 0d;
}

public unsafe partial struct ImPlotRangePtr(ImPlotRange* ptr) : Ellatix.Pointers.INullable
{
    public ImPlotRange* Ptr { get; } = ptr;

    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotRangePtr(ImPlotRange* ptr) => new ImPlotRangePtr(ptr);
    public static implicit operator ImPlotRange*(ImPlotRangePtr wrapper) => wrapper.Ptr;
}

[StructLayout(LayoutKind.Explicit, Size = 32)]
public unsafe partial struct ImPlotRect
{
    public ImPlotRect() { }

    /// <summary>
    /// X holds the first 16-byte range and Y starts right after it at 16, making the rectangle 32
    /// bytes in total.
    /// </summary>
    [FieldOffset(0)]
    public ImPlotRange X = default;

    [FieldOffset(16)]
    public ImPlotRange Y = default;
}

public unsafe partial struct ImPlotRectPtr(ImPlotRect* ptr) : Ellatix.Pointers.INullable
{
    public ImPlotRect* Ptr { get; } = ptr;

    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotRectPtr(ImPlotRect* ptr) => new ImPlotRectPtr(ptr);
    public static implicit operator ImPlotRect*(ImPlotRectPtr wrapper) => wrapper.Ptr;
}

[StructLayout(LayoutKind.Explicit, Size = 516)]
public unsafe partial struct ImPlotStyle
{
    public ImPlotStyle() { }

    [FieldOffset(0)]
    public float LineWeight = 0f;

    [FieldOffset(4)]
    public int Marker = 0;

    [FieldOffset(8)]
    public float MarkerSize = 0f;

    [FieldOffset(12)]
    public float MarkerWeight = 0f;

    [FieldOffset(16)]
    public float FillAlpha = 0f;

    [FieldOffset(20)]
    public float ErrorBarSize = 0f;

    [FieldOffset(24)]
    public float ErrorBarWeight = 0f;

    [FieldOffset(28)]
    public float DigitalBitHeight = 0f;

    [FieldOffset(32)]
    public float DigitalBitGap = 0f;

    [FieldOffset(36)]
    public float PlotBorderSize = 0f;

    [FieldOffset(40)]
    public float MinorAlpha = 0f;

    /// <summary>
    /// From here to PlotMinSize each float2 takes 8 bytes, so the offsets step by 8 from 44 to 164.
    /// </summary>
    [FieldOffset(44)]
    public Ellatix.Numerics.float2 MajorTickLen = default;

    [FieldOffset(52)]
    public Ellatix.Numerics.float2 MinorTickLen = default;

    [FieldOffset(60)]
    public Ellatix.Numerics.float2 MajorTickSize = default;

    [FieldOffset(68)]
    public Ellatix.Numerics.float2 MinorTickSize = default;

    [FieldOffset(76)]
    public Ellatix.Numerics.float2 MajorGridSize = default;

    [FieldOffset(84)]
    public Ellatix.Numerics.float2 MinorGridSize = default;

    [FieldOffset(92)]
    public Ellatix.Numerics.float2 PlotPadding = default;

    [FieldOffset(100)]
    public Ellatix.Numerics.float2 LabelPadding = default;

    [FieldOffset(108)]
    public Ellatix.Numerics.float2 LegendPadding = default;

    [FieldOffset(116)]
    public Ellatix.Numerics.float2 LegendInnerPadding = default;

    [FieldOffset(124)]
    public Ellatix.Numerics.float2 LegendSpacing = default;

    [FieldOffset(132)]
    public Ellatix.Numerics.float2 MousePosPadding = default;

    [FieldOffset(140)]
    public Ellatix.Numerics.float2 AnnotationPadding = default;

    [FieldOffset(148)]
    public Ellatix.Numerics.float2 FitPadding = default;

    [FieldOffset(156)]
    public Ellatix.Numerics.float2 PlotDefaultSize = default;

    [FieldOffset(164)]
    public Ellatix.Numerics.float2 PlotMinSize = default;

    /// <summary>
    /// Colors holds 21 float4 entries of 16 bytes each, which is 336 bytes. That gives 172 + 336 =
    /// 508, where Colormap begins.
    /// </summary>
    [FieldOffset(172)]
    public InlineArrays.float4_21 Colors = default;

    /// <summary>
    /// The Deep initializer only takes effect through the constructor. A default or zeroed
    /// ImPlotStyle holds the zero enum value instead.
    /// </summary>
    [FieldOffset(508)]
    public Ellatix.ImPlotApi.ImPlotColormap Colormap = Ellatix.ImPlotApi.ImPlotColormap.Deep;

    /// <summary>
    /// The three one-byte flags sit at 512, 513 and 514. That leaves one byte of padding up to the
    /// Size of 516.
    /// </summary>
    [FieldOffset(512)]
    public Bool8 UseLocalTime = default;

    [FieldOffset(513)]
    public Bool8 UseISO8601 = default;

    [FieldOffset(514)]
    public Bool8 Use24HourClock = default;
}

public unsafe partial struct ImPlotStylePtr(ImPlotStyle* ptr) : Ellatix.Pointers.INullable
{
    /// <summary>
    /// Like the other wrappers, this one only holds the pointer, and changes made through it alter
    /// the style memory directly.
    /// </summary>
    public ImPlotStyle* Ptr { get; } = ptr;

    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotStylePtr(ImPlotStyle* ptr) => new ImPlotStylePtr(ptr);
    public static implicit operator ImPlotStyle*(ImPlotStylePtr wrapper) => wrapper.Ptr;
}
