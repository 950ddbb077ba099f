/*
 * Declares value types whose fields sit at fixed byte offsets, so memory with the same layout can
 * be read and written in place through a pointer. Each data struct has a matching Ptr struct that
 * holds a raw address, converts implicitly to and from it, and offers IsNull as its only check.
 * Some structs embed others by value, such as ImPlotItemGroup holding an ImPlotLegend at offset 8,
 * and others by address, such as ImPlotAxis.OrthoAxis. The Size of an embedded type must equal the
 * gap its container leaves for it. The offsets give every nint and pointer field eight bytes, so
 * these layouts match only 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 20)]
public partial struct ImPlotAlignmentData
{
    /// <summary>
    /// Vertical takes byte 0 and PadA starts at 4, so bytes 1 to 3 are padding; the four floats end
    /// at byte 20, which equals Size.
    /// </summary>
    [FieldOffset(0)] public Bool8 Vertical;
    [FieldOffset(4)] public float PadA;
    [FieldOffset(8)] public float PadB;
    [FieldOffset(12)] public float PadAMax;
    [FieldOffset(16)] public float PadBMax;

    /// <summary>
    /// A parameterless struct constructor runs only for new T(); default(T) and freshly allocated
    /// arrays skip it and leave every byte zero, which matters for the types below that set a named
    /// enum member here.
    /// </summary>
    public ImPlotAlignmentData()
    {
        Vertical = default;
        PadA = default;
        PadB = default;
        PadAMax = default;
        PadBMax = default;
    }
}

public unsafe partial struct ImPlotAlignmentDataPtr(ImPlotAlignmentData* ptr) : INullable
{
    /// <summary>
    /// The wrapper copies only the address and frees nothing, so the memory it points at must
    /// outlive every copy of the wrapper.
    /// </summary>
    private ImPlotAlignmentData* _ptr = ptr;
    public ImPlotAlignmentData* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Both conversions are implicit and unchecked, so a null pointer passes through silently;
    /// IsNull is the one guard to call before dereferencing.
    /// </summary>
    public static implicit operator ImPlotAlignmentDataPtr(ImPlotAlignmentData* ptr) => new(ptr);
    public static implicit operator ImPlotAlignmentData*(ImPlotAlignmentDataPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 32)]
public partial struct ImPlotAnnotation
{
    /// <summary>
    /// Each float2 takes eight bytes, so Pos covers 0 to 7 and Offset covers 8 to 15, ahead of the
    /// two packed uint colours at 16 and 20.
    /// </summary>
    [FieldOffset(0)] public Ellatix.Numerics.float2 Pos;
    [FieldOffset(8)] public Ellatix.Numerics.float2 Offset;
    [FieldOffset(16)] public uint ColorBg;
    [FieldOffset(20)] public uint ColorFg;
    [FieldOffset(24)] public int TextOffset;
    /// <summary>
    /// Clamp sits at byte 28, and Size 32 leaves bytes 29 to 31 as trailing padding.
    /// </summary>
    [FieldOffset(28)] public Bool8 Clamp;

    public ImPlotAnnotation()
    {
        Pos = default;
        Offset = default;
        ColorBg = default;
        ColorFg = default;
        TextOffset = default;
        Clamp = default;
    }
}

public unsafe partial struct ImPlotAnnotationPtr(ImPlotAnnotation* ptr) : INullable
{
    private ImPlotAnnotation* _ptr = ptr;
    public ImPlotAnnotation* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotAnnotationPtr(ImPlotAnnotation* ptr) => new(ptr);
    public static implicit operator ImPlotAnnotation*(ImPlotAnnotationPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 40)]
public partial struct ImPlotAnnotationCollection
{
    /// <summary>
    /// Each ImVector and text buffer takes sixteen bytes here, so Annotations covers 0 to 15 and
    /// TextBuffer covers 16 to 31.
    /// </summary>
    [FieldOffset(0)] public ImVector<ImPlotAnnotation> Annotations;
    [FieldOffset(16)] public Ellatix.ImGuiApi.ImGuiTextBuffer TextBuffer;
    /// <summary>
    /// Size ends at byte 36, and the declared Size of 40 leaves four trailing bytes.
    /// </summary>
    [FieldOffset(32)] public int Size;

    public ImPlotAnnotationCollection()
    {
        Annotations = default;
        TextBuffer = default;
        Size = default;
    }
}

public unsafe partial struct ImPlotAnnotationCollectionPtr(ImPlotAnnotationCollection* ptr) : INullable
{
    private ImPlotAnnotationCollection* _ptr = ptr;
    public ImPlotAnnotationCollection* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotAnnotationCollectionPtr(ImPlotAnnotationCollection* ptr) => new(ptr);
    public static implicit operator ImPlotAnnotationCollection*(ImPlotAnnotationCollectionPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 376)]
public unsafe partial struct ImPlotAxis
{
    [FieldOffset(0)] public Ellatix.ImGuiApi.ImGuiID ID;
    [FieldOffset(4)] public ImPlotAxisFlags Flags;
    [FieldOffset(8)] public ImPlotAxisFlags PreviousFlags;
    /// <summary>
    /// Range starts at 16 rather than 12, so bytes 12 to 15 after PreviousFlags are unused; each
    /// ImPlotRange slot spans sixteen bytes, as the next field at 32 shows.
    /// </summary>
    [FieldOffset(16)] public ImPlotRange Range;
    [FieldOffset(32)] public ImPlotCond RangeCond;
    [FieldOffset(36)] public ImPlotScale Scale;
    [FieldOffset(40)] public ImPlotRange FitExtents;
    /// <summary>
    /// OrthoAxis holds the address of another ImPlotAxis rather than a copy, so writes through it
    /// change that other axis.
    /// </summary>
    [FieldOffset(56)] public ImPlotAxisPtr OrthoAxis;
    [FieldOffset(64)] public ImPlotRange ConstraintRange;
    [FieldOffset(80)] public ImPlotRange ConstraintZoom;
    /// <summary>
    /// Ticker spans bytes 96 to 151, fifty-six bytes, and its own Size must stay at that value or
    /// it overlaps Formatter at 152.
    /// </summary>
    [FieldOffset(96)] public ImPlotTicker Ticker;
    /// <summary>
    /// Formatter, FormatterData, Locator and the three Transform fields are raw addresses stored as
    /// nint, and the constructor sets each of them to 0.
    /// </summary>
    [FieldOffset(152)] public nint Formatter;
    [FieldOffset(160)] public nint FormatterData;
    /// <summary>
    /// The sixteen inline bytes cover offsets 168 to 183; ImPlotAxisPtr.FormatSpec exposes them as
    /// a span.
    /// </summary>
    [FieldOffset(168)] public fixed byte FormatSpec[16];                         // char FormatSpec[16]
    [FieldOffset(184)] public nint Locator;
    /// <summary>
    /// LinkedMin and LinkedMax point at doubles stored outside this struct and take eight bytes
    /// each, from 192 to 207.
    /// </summary>
    [FieldOffset(192)] public Ellatix.Pointers.Ptr<double> LinkedMin;
    [FieldOffset(200)] public Ellatix.Pointers.Ptr<double> LinkedMax;
    [FieldOffset(208)] public int PickerLevel;
    /// <summary>
    /// PickerLevel ends at 212, so bytes 212 to 215 are padding before the two sixteen-byte time
    /// slots at 216 and 232.
    /// </summary>
    [FieldOffset(216)] public ImPlotTime PickerTimeMin;
    [FieldOffset(232)] public ImPlotTime PickerTimeMax;
    [FieldOffset(248)] public nint TransformForward;
    [FieldOffset(256)] public nint TransformInverse;
    [FieldOffset(264)] public nint TransformData;
    [FieldOffset(272)] public float PixelMin;
    [FieldOffset(276)] public float PixelMax;
    /// <summary>
    /// After the two floats at 272 and 276, the three doubles start at 280, 288 and 296, each on an
    /// eight-byte boundary.
    /// </summary>
    [FieldOffset(280)] public double ScaleMin;
    [FieldOffset(288)] public double ScaleMax;
    [FieldOffset(296)] public double ScaleToPixel;
    [FieldOffset(304)] public float Datum1;
    [FieldOffset(308)] public float Datum2;
    [FieldOffset(312)] public Ellatix.Numerics.floatRect HoverRect;
    [FieldOffset(328)] public int LabelOffset;
    [FieldOffset(332)] public uint ColorMaj;
    [FieldOffset(336)] public uint ColorMin;
    [FieldOffset(340)] public uint ColorTick;
    [FieldOffset(344)] public uint ColorTxt;
    [FieldOffset(348)] public uint ColorBg;
    [FieldOffset(352)] public uint ColorHov;
    [FieldOffset(356)] public uint ColorAct;
    [FieldOffset(360)] public uint ColorHiLi;
    /// <summary>
    /// The eight Bool8 flags take one byte each, from 364 to 371, and Size 376 leaves four trailing
    /// bytes.
    /// </summary>
    [FieldOffset(364)] public Bool8 Enabled;
    [FieldOffset(365)] public Bool8 Vertical;
    [FieldOffset(366)] public Bool8 FitThisFrame;
    [FieldOffset(367)] public Bool8 HasRange;
    [FieldOffset(368)] public Bool8 HasFormatSpec;
    [FieldOffset(369)] public Bool8 ShowDefaultTicks;
    [FieldOffset(370)] public Bool8 Hovered;
    [FieldOffset(371)] public Bool8 Held;

    public ImPlotAxis()
    {
        ID = default;
        Flags = default;
        PreviousFlags = default;
        Range = default;
        RangeCond = default;
        // Scale is the only field this constructor sets to a named member; an axis made with
        // default(ImPlotAxis) keeps the enum's zero value instead.
        Scale = ImPlotScale.Linear;
        FitExtents = default;
        OrthoAxis = default;
        ConstraintRange = default;
        ConstraintZoom = default;
        Ticker = default;
        Formatter = 0;
        FormatterData = 0;
        Locator = 0;
        LinkedMin = default;
        LinkedMax = default;
        PickerLevel = default;
        PickerTimeMin = default;
        PickerTimeMax = default;
        TransformForward = 0;
        TransformInverse = 0;
        TransformData = 0;
        PixelMin = default;
        PixelMax = default;
        ScaleMin = default;
        ScaleMax = default;
        ScaleToPixel = default;
        Datum1 = default;
        Datum2 = default;
        HoverRect = default;
        LabelOffset = default;
        ColorMaj = default;
        ColorMin = default;
        ColorTick = default;
        ColorTxt = default;
        ColorBg = default;
        ColorHov = default;
        ColorAct = default;
        ColorHiLi = default;
        Enabled = default;
        Vertical = default;
        FitThisFrame = default;
        HasRange = default;
        HasFormatSpec = default;
        ShowDefaultTicks = default;
        Hovered = default;
        Held = default;
    }
}

public unsafe partial struct ImPlotAxisPtr(ImPlotAxis* ptr) : INullable
{
    private ImPlotAxis* _ptr = ptr;
    public ImPlotAxis* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotAxisPtr(ImPlotAxis* ptr) => new(ptr);
    public static implicit operator ImPlotAxis*(ImPlotAxisPtr wrapper) => wrapper.Ptr;

    /// <summary>
    /// The span is a live view of the sixteen bytes inside the pointed struct, so writes go
    /// straight into that memory; the wrapper must be non-null before this property is read.
    /// </summary>
    public Span<byte> FormatSpec => System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref _ptr->FormatSpec[0], 16);
}

[StructLayout(LayoutKind.Explicit, Size = 168)]
public partial struct ImPlotColormapData
{
    /// <summary>
    /// Keys through Quals, with Text among them, are nine sixteen-byte slots covering 0 to 143; Map
    /// covers 144 to 159 and Count starts at 160, leaving four bytes before Size 168.
    /// </summary>
    [FieldOffset(0)] public ImVector<uint> Keys;
    [FieldOffset(16)] public ImVector<int> KeyCounts;
    [FieldOffset(32)] public ImVector<int> KeyOffsets;
    [FieldOffset(48)] public ImVector<uint> Tables;
    [FieldOffset(64)] public ImVector<int> TableSizes;
    [FieldOffset(80)] public ImVector<int> TableOffsets;
    [FieldOffset(96)] public Ellatix.ImGuiApi.ImGuiTextBuffer Text;
    [FieldOffset(112)] public ImVector<int> TextOffsets;
    [FieldOffset(128)] public ImVector<Bool8> Quals;
    [FieldOffset(144)] public Ellatix.ImGuiApi.ImGuiStorage Map;
    [FieldOffset(160)] public int Count;

    public ImPlotColormapData()
    {
        Keys = default;
        KeyCounts = default;
        KeyOffsets = default;
        Tables = default;
        TableSizes = default;
        TableOffsets = default;
        Text = default;
        TextOffsets = default;
        Quals = default;
        Map = default;
        Count = default;
    }
}

public unsafe partial struct ImPlotColormapDataPtr(ImPlotColormapData* ptr) : INullable
{
    private ImPlotColormapData* _ptr = ptr;
    public ImPlotColormapData* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotColormapDataPtr(ImPlotColormapData* ptr) => new(ptr);
    public static implicit operator ImPlotColormapData*(ImPlotColormapDataPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 12)]
public partial struct ImPlotDateTimeSpec
{
    [FieldOffset(0)] public ImPlotDateFmt Date;
    [FieldOffset(4)] public ImPlotTimeFmt Time;
    /// <summary>
    /// The two Bool8 fields occupy bytes 8 and 9, and bytes 10 and 11 pad the struct to twelve.
    /// </summary>
    [FieldOffset(8)] public Bool8 UseISO8601;
    [FieldOffset(9)] public Bool8 Use24HourClock;

    public ImPlotDateTimeSpec()
    {
        Date = default;
        Time = default;
        UseISO8601 = default;
        Use24HourClock = default;
    }
}

public unsafe partial struct ImPlotDateTimeSpecPtr(ImPlotDateTimeSpec* ptr) : INullable
{
    private ImPlotDateTimeSpec* _ptr = ptr;
    public ImPlotDateTimeSpec* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotDateTimeSpecPtr(ImPlotDateTimeSpec* ptr) => new(ptr);
    public static implicit operator ImPlotDateTimeSpec*(ImPlotDateTimeSpecPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 32)]
public partial struct ImPlotItem
{
    [FieldOffset(0)] public Ellatix.ImGuiApi.ImGuiID ID;
    [FieldOffset(4)] public uint Color;
    /// <summary>
    /// LegendHoverRect takes sixteen bytes, 8 to 23, so NameOffset lands on 24.
    /// </summary>
    [FieldOffset(8)] public Ellatix.Numerics.floatRect LegendHoverRect;
    [FieldOffset(24)] public int NameOffset;
    [FieldOffset(28)] public Bool8 Show;
    [FieldOffset(29)] public Bool8 LegendHovered;
    /// <summary>
    /// The three flags fill bytes 28 to 30, and byte 31 is padding up to Size 32.
    /// </summary>
    [FieldOffset(30)] public Bool8 SeenThisFrame;

    public ImPlotItem()
    {
        ID = default;
        Color = default;
        LegendHoverRect = default;
        NameOffset = default;
        Show = default;
        LegendHovered = default;
        SeenThisFrame = default;
    }
}

public unsafe partial struct ImPlotItemPtr(ImPlotItem* ptr) : INullable
{
    private ImPlotItem* _ptr = ptr;
    public ImPlotItem* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotItemPtr(ImPlotItem* ptr) => new(ptr);
    public static implicit operator ImPlotItem*(ImPlotItemPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 152)]
public partial struct ImPlotItemGroup
{
    [FieldOffset(0)] public Ellatix.ImGuiApi.ImGuiID ID;
    /// <summary>
    /// ID ends at byte 4, so bytes 4 to 7 are unused before Legend, which spans 96 bytes from 8 to
    /// 103.
    /// </summary>
    [FieldOffset(8)] public ImPlotLegend Legend;
    /// <summary>
    /// ItemPool spans forty bytes, 104 to 143, before ColormapIdx at 144 and four trailing bytes up
    /// to 152.
    /// </summary>
    [FieldOffset(104)] public Ellatix.ImGuiApi.ImPool<ImPlotItem> ItemPool;
    [FieldOffset(144)] public int ColormapIdx;

    public ImPlotItemGroup()
    {
        ID = default;
        Legend = default;
        ColormapIdx = default;
    }
}

public unsafe partial struct ImPlotItemGroupPtr(ImPlotItemGroup* ptr) : INullable
{
    private ImPlotItemGroup* _ptr = ptr;
    public ImPlotItemGroup* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotItemGroupPtr(ImPlotItemGroup* ptr) => new(ptr);
    public static implicit operator ImPlotItemGroup*(ImPlotItemGroupPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 96)]
public partial struct ImPlotLegend
{
    [FieldOffset(0)] public ImPlotLegendFlags Flags;
    [FieldOffset(4)] public ImPlotLegendFlags PreviousFlags;
    [FieldOffset(8)] public ImPlotLocation Location;
    [FieldOffset(12)] public ImPlotLocation PreviousLocation;
    /// <summary>
    /// Scroll covers 16 to 23, Indices covers 24 to 39, Labels covers 40 to 55, and the two
    /// sixteen-byte rectangles follow at 56 and 72.
    /// </summary>
    [FieldOffset(16)] public Ellatix.Numerics.float2 Scroll;
    [FieldOffset(24)] public ImVector<int> Indices;
    [FieldOffset(40)] public Ellatix.ImGuiApi.ImGuiTextBuffer Labels;
    [FieldOffset(56)] public Ellatix.Numerics.floatRect Rect;
    [FieldOffset(72)] public Ellatix.Numerics.floatRect RectClamped;
    /// <summary>
    /// The three flags fill bytes 88 to 90, and bytes 91 to 95 pad the struct to 96.
    /// </summary>
    [FieldOffset(88)] public Bool8 Hovered;
    [FieldOffset(89)] public Bool8 Held;
    [FieldOffset(90)] public Bool8 CanGoInside;

    public ImPlotLegend()
    {
        Flags = default;
        PreviousFlags = default;
        // Both locations start as Center, so on a legend built with new they compare equal; with
        // default(ImPlotLegend) both hold the enum's zero value instead.
        Location = ImPlotLocation.Center;
        PreviousLocation = ImPlotLocation.Center;
        Scroll = default;
        Indices = default;
        Labels = default;
        Rect = default;
        RectClamped = default;
        Hovered = default;
        Held = default;
        CanGoInside = default;
    }
}

public unsafe partial struct ImPlotLegendPtr(ImPlotLegend* ptr) : INullable
{
    private ImPlotLegend* _ptr = ptr;
    public ImPlotLegend* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotLegendPtr(ImPlotLegend* ptr) => new(ptr);
    public static implicit operator ImPlotLegend*(ImPlotLegendPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 128)]
public partial struct ImPlotNextItemData
{
    /// <summary>
    /// Colors holds five sixteen-byte entries, 80 bytes in all, so LineWeight starts at 80.
    /// </summary>
    [FieldOffset(0)] public Ellatix.ImPlotApi.Internal.InlineArrays.float4_5 Colors;
    [FieldOffset(80)] public float LineWeight;
    [FieldOffset(84)] public ImPlotMarker Marker;
    [FieldOffset(88)] public float MarkerSize;
    [FieldOffset(92)] public float MarkerWeight;
    [FieldOffset(96)] public float FillAlpha;
    [FieldOffset(100)] public float ErrorBarSize;
    [FieldOffset(104)] public float ErrorBarWeight;
    [FieldOffset(108)] public float DigitalBitHeight;
    [FieldOffset(112)] public float DigitalBitGap;
    [FieldOffset(116)] public Bool8 RenderLine;
    [FieldOffset(117)] public Bool8 RenderFill;
    [FieldOffset(118)] public Bool8 RenderMarkerLine;
    [FieldOffset(119)] public Bool8 RenderMarkerFill;
    /// <summary>
    /// The six Bool8 fields fill bytes 116 to 121, and HiddenCond starts at 124, leaving 122 and
    /// 123 unused.
    /// </summary>
    [FieldOffset(120)] public Bool8 HasHidden;
    [FieldOffset(121)] public Bool8 Hidden;
    [FieldOffset(124)] public ImPlotCond HiddenCond;

    public ImPlotNextItemData()
    {
        Colors = default;
        LineWeight = default;
        // Marker is the only field set to a named member here; default(ImPlotNextItemData) leaves
        // it at the enum's zero value.
        Marker = ImPlotMarker.Circle;
        MarkerSize = default;
        MarkerWeight = default;
        FillAlpha = default;
        ErrorBarSize = default;
        ErrorBarWeight = default;
        DigitalBitHeight = default;
        DigitalBitGap = default;
        RenderLine = default;
        RenderFill = default;
        RenderMarkerLine = default;
        RenderMarkerFill = default;
        HasHidden = default;
        Hidden = default;
        HiddenCond = default;
    }
}

public unsafe partial struct ImPlotNextItemDataPtr(ImPlotNextItemData* ptr) : INullable
{
    private ImPlotNextItemData* _ptr = ptr;
    public ImPlotNextItemData* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotNextItemDataPtr(ImPlotNextItemData* ptr) => new(ptr);
    public static implicit operator ImPlotNextItemData*(ImPlotNextItemDataPtr wrapper) => wrapper.Ptr;

}

[StructLayout(LayoutKind.Explicit, Size = 232)]
public partial struct ImPlotNextPlotData
{
    /// <summary>
    /// Every array here has six entries: RangeCond takes 24 bytes at four apiece, and Range takes
    /// 96 bytes at sixteen apiece, from 24 to 119.
    /// </summary>
    [FieldOffset(0)] public Ellatix.ImPlotApi.Internal.InlineArrays.ImPlotCond_6 RangeCond;
    [FieldOffset(24)] public Ellatix.ImPlotApi.Internal.InlineArrays.ImPlotRange_6 Range;
    /// <summary>
    /// HasRange fills bytes 120 to 125 and Fit fills 126 to 131, one byte per entry, and LinkedMin
    /// starts at 136, leaving 132 to 135 unused.
    /// </summary>
    [FieldOffset(120)] public Ellatix.ImPlotApi.Internal.InlineArrays.Bool8_6 HasRange;
    [FieldOffset(126)] public Ellatix.ImPlotApi.Internal.InlineArrays.Bool8_6 Fit;
    /// <summary>
    /// Each linked array holds six eight-byte addresses, 48 bytes, so LinkedMin covers 136 to 183
    /// and LinkedMax covers 184 to 231, ending exactly at Size 232.
    /// </summary>
    [FieldOffset(136)] public Ellatix.ImPlotApi.Internal.InlineArrays.Ptr_double__6 LinkedMin;
    [FieldOffset(184)] public Ellatix.ImPlotApi.Internal.InlineArrays.Ptr_double__6 LinkedMax;

    public ImPlotNextPlotData()
    {
        RangeCond = default;
        Range = default;
        HasRange = default;
        Fit = default;
        LinkedMin = default;
        LinkedMax = default;
    }
}

public unsafe partial struct ImPlotNextPlotDataPtr(ImPlotNextPlotData* ptr) : INullable
{
    private ImPlotNextPlotData* _ptr = ptr;
    public ImPlotNextPlotData* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImPlotNextPlotDataPtr(ImPlotNextPlotData* ptr) => new(ptr);
    public static implicit operator ImPlotNextPlotData*(ImPlotNextPlotDataPtr wrapper) => wrapper.Ptr;

}
