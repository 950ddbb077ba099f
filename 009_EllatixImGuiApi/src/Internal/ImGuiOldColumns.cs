/*
 * Declares fixed-layout structs in which every field sits at an explicit byte offset and the total
 * size is set by StructLayout, so each struct can be read or written in place through a raw
 * pointer. Here every struct but ImGuiOldColumns is paired with a ...Ptr struct that holds a typed
 * pointer, converts implicitly to and from it, and works with the IsNull check declared in its own
 * partial file. Data moves only as memory access: code obtains an address, wraps it or passes it
 * raw, and reads fields at the offsets given. Nothing here allocates, copies or frees the memory
 * behind a pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

#region ImGuiLastItemData

[StructLayout(LayoutKind.Explicit, Size = 80)]
public partial struct ImGuiLastItemData
{
    /// <summary>
    /// These offsets and the declared Size must match the memory the struct is read from; shifting
    /// any one of them misreads that field and every field located by it.
    /// </summary>
    [FieldOffset( 0)] public ImGuiID ID;
    [FieldOffset( 4)] public ImGuiItemFlags ItemFlags;
    [FieldOffset( 8)] public ImGuiItemStatusFlags StatusFlags;
    /// <summary>
    /// The four rectangles sit back to back at 12, 28, 44 and 60, so each floatRect spans 16 bytes;
    /// Shortcut then starts at 76 and the struct ends at 80.
    /// </summary>
    [FieldOffset(12)] public Ellatix.Numerics.floatRect Rect;
    [FieldOffset(28)] public Ellatix.Numerics.floatRect NavRect;
    [FieldOffset(44)] public Ellatix.Numerics.floatRect DisplayRect;
    [FieldOffset(60)] public Ellatix.Numerics.floatRect ClipRect;
    [FieldOffset(76)] public ImGuiKeyChord Shortcut;

    /// <summary>
    /// The empty body sets no field itself; it only makes the parameterless constructor explicit.
    /// </summary>
    public ImGuiLastItemData() { }
}

public partial struct ImGuiLastItemDataPtr
{
    /// <summary>
    /// Stores the pointer as given, null included; nothing here checks it, so callers test IsNull
    /// before dereferencing Ptr.
    /// </summary>
    public unsafe ImGuiLastItemDataPtr(ImGuiLastItemData* ptr) => Ptr = ptr;
    /// <summary>
    /// Get-only, so a wrapper keeps the address it was built with; the wrapper neither owns nor
    /// frees that memory, which must stay alive while the wrapper is used.
    /// </summary>
    public unsafe ImGuiLastItemData* Ptr { get; }

    /// <summary>
    /// Together with the opposite conversion below, this lets a raw pointer and the wrapper stand
    /// in for each other without a cast.
    /// </summary>
    public static unsafe implicit operator ImGuiLastItemDataPtr(ImGuiLastItemData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiLastItemData*(ImGuiLastItemDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiListClipperData

[StructLayout(LayoutKind.Explicit, Size = 40)]
public partial struct ImGuiListClipperData
{
    /// <summary>
    /// ListClipper is a pointer-sized wrapper filling bytes 0 to 7, which is why LossynessOffset
    /// starts at 8.
    /// </summary>
    [FieldOffset( 0)] public ImGuiListClipperPtr ListClipper;
    [FieldOffset( 8)] public float LossynessOffset;
    [FieldOffset(12)] public int StepNo;
    /// <summary>
    /// ItemsFrozen ends at byte 20; bytes 20 to 23 stay unused, so Ranges begins at 24, a multiple
    /// of 8.
    /// </summary>
    [FieldOffset(16)] public int ItemsFrozen;
    /// <summary>
    /// Ranges fills the last 16 bytes, up to the declared Size of 40.
    /// </summary>
    [FieldOffset(24)] public ImVector<ImGuiListClipperRange> Ranges;

    public ImGuiListClipperData() { }
}

public partial struct ImGuiListClipperDataPtr
{
    public unsafe ImGuiListClipperDataPtr(ImGuiListClipperData* ptr) => Ptr = ptr;
    public unsafe ImGuiListClipperData* Ptr { get; }

    public static unsafe implicit operator ImGuiListClipperDataPtr(ImGuiListClipperData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiListClipperData*(ImGuiListClipperDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiListClipperRange

[StructLayout(LayoutKind.Explicit, Size = 12)]
public partial struct ImGuiListClipperRange
{
    /// <summary>
    /// Min and Max are plain ints at 0 and 4; nothing here requires Min to be no greater than Max.
    /// </summary>
    [FieldOffset( 0)] public int Min;
    [FieldOffset( 4)] public int Max;
    /// <summary>
    /// Bool8 takes one byte here, since the sbyte after it starts at 9; byte 11 is unused padding
    /// within the 12-byte size.
    /// </summary>
    [FieldOffset( 8)] public Bool8 PosToIndexConvert;
    [FieldOffset( 9)] public sbyte PosToIndexOffsetMin;
    [FieldOffset(10)] public sbyte PosToIndexOffsetMax;

    public ImGuiListClipperRange() { }
}

public partial struct ImGuiListClipperRangePtr
{
    public unsafe ImGuiListClipperRangePtr(ImGuiListClipperRange* ptr) => Ptr = ptr;
    public unsafe ImGuiListClipperRange* Ptr { get; }

    public static unsafe implicit operator ImGuiListClipperRangePtr(ImGuiListClipperRange* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiListClipperRange*(ImGuiListClipperRangePtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiLocEntry

[StructLayout(LayoutKind.Explicit, Size = 16)]
public partial struct ImGuiLocEntry
{
    [FieldOffset( 0)] public ImGuiLocKey Key;
    /// <summary>
    /// Text starts at 8, so Key is given the first 8 bytes; Text is held as a Ptr&lt;byte&gt;
    /// rather than a managed string, which keeps the struct at a fixed 16 bytes.
    /// </summary>
    [FieldOffset( 8)] public Ellatix.Pointers.Ptr<byte> Text;

    public ImGuiLocEntry() { }
}

public partial struct ImGuiLocEntryPtr
{
    public unsafe ImGuiLocEntryPtr(ImGuiLocEntry* ptr) => Ptr = ptr;
    public unsafe ImGuiLocEntry* Ptr { get; }

    public static unsafe implicit operator ImGuiLocEntryPtr(ImGuiLocEntry* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiLocEntry*(ImGuiLocEntryPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiMenuColumns

[StructLayout(LayoutKind.Explicit, Size = 28)]
public partial struct ImGuiMenuColumns
{
    /// <summary>
    /// Both totals are unsigned 32-bit values, and the five ushort offsets after them are packed 2
    /// bytes apart from 8 to 16.
    /// </summary>
    [FieldOffset( 0)] public uint TotalWidth;
    [FieldOffset( 4)] public uint NextTotalWidth;
    [FieldOffset( 8)] public ushort Spacing;
    [FieldOffset(10)] public ushort OffsetIcon;
    [FieldOffset(12)] public ushort OffsetLabel;
    [FieldOffset(14)] public ushort OffsetShortcut;
    [FieldOffset(16)] public ushort OffsetMark;
    /// <summary>
    /// Widths starts at 18 and no field follows it, so it owns the bytes up to the 28-byte end.
    /// </summary>
    [FieldOffset(18)] public ushort_4 Widths;

    public ImGuiMenuColumns() { }
}

public partial struct ImGuiMenuColumnsPtr
{
    public unsafe ImGuiMenuColumnsPtr(ImGuiMenuColumns* ptr) => Ptr = ptr;
    public unsafe ImGuiMenuColumns* Ptr { get; }

    public static unsafe implicit operator ImGuiMenuColumnsPtr(ImGuiMenuColumns* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiMenuColumns*(ImGuiMenuColumnsPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiMetricsConfig

[StructLayout(LayoutKind.Explicit, Size = 32)]
public partial struct ImGuiMetricsConfig
{
    /// <summary>
    /// The ten Bool8 flags fill bytes 0 to 9, one byte each; bytes 10 and 11 are skipped, so the
    /// int at 12 lands on a 4-byte boundary.
    /// </summary>
    [FieldOffset( 0)] public Bool8 ShowDebugLog;
    [FieldOffset( 1)] public Bool8 ShowIDStackTool;
    [FieldOffset( 2)] public Bool8 ShowWindowsRects;
    [FieldOffset( 3)] public Bool8 ShowWindowsBeginOrder;
    [FieldOffset( 4)] public Bool8 ShowTablesRects;
    [FieldOffset( 5)] public Bool8 ShowDrawCmdMesh;
    [FieldOffset( 6)] public Bool8 ShowDrawCmdBoundingBoxes;
    [FieldOffset( 7)] public Bool8 ShowTextEncodingViewer;
    [FieldOffset( 8)] public Bool8 ShowTextureUsedRect;
    [FieldOffset( 9)] public Bool8 ShowDockingNodes;
    [FieldOffset(12)] public int ShowWindowsRectsType;
    [FieldOffset(16)] public int ShowTablesRectsType;
    [FieldOffset(20)] public int HighlightMonitorIdx;
    [FieldOffset(24)] public ImGuiID HighlightViewportID;
    /// <summary>
    /// ShowFontPreview sits at 28, after the ints and the ID rather than beside the other flags;
    /// with explicit layout, placement comes from the offset and not from declaration order.
    /// </summary>
    [FieldOffset(28)] public Bool8 ShowFontPreview;

    public ImGuiMetricsConfig() { }
}

public partial struct ImGuiMetricsConfigPtr
{
    public unsafe ImGuiMetricsConfigPtr(ImGuiMetricsConfig* ptr) => Ptr = ptr;
    public unsafe ImGuiMetricsConfig* Ptr { get; }

    public static unsafe implicit operator ImGuiMetricsConfigPtr(ImGuiMetricsConfig* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiMetricsConfig*(ImGuiMetricsConfigPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiMultiSelectState

[StructLayout(LayoutKind.Explicit, Size = 40)]
public partial struct ImGuiMultiSelectState
{
    /// <summary>
    /// Window is a pointer wrapper in bytes 0 to 7, so ID starts at 8.
    /// </summary>
    [FieldOffset( 0)] public ImGuiWindowPtr Window;
    [FieldOffset( 8)] public ImGuiID ID;
    [FieldOffset(12)] public int LastFrameActive;
    [FieldOffset(16)] public int LastSelectionSize;
    /// <summary>
    /// RangeSelected and NavIdSelected are single signed bytes at 20 and 21; bytes 22 and 23 are
    /// unused before the ulong at 24.
    /// </summary>
    [FieldOffset(20)] public sbyte RangeSelected;
    [FieldOffset(21)] public sbyte NavIdSelected;
    /// <summary>
    /// RangeSrcItem and NavIdItem are 64-bit values at 24 and 32, filling the struct to 40.
    /// </summary>
    [FieldOffset(24)] public ulong RangeSrcItem;
    [FieldOffset(32)] public ulong NavIdItem;

    public ImGuiMultiSelectState() { }
}

public partial struct ImGuiMultiSelectStatePtr
{
    public unsafe ImGuiMultiSelectStatePtr(ImGuiMultiSelectState* ptr) => Ptr = ptr;
    public unsafe ImGuiMultiSelectState* Ptr { get; }

    public static unsafe implicit operator ImGuiMultiSelectStatePtr(ImGuiMultiSelectState* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiMultiSelectState*(ImGuiMultiSelectStatePtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiMultiSelectTempData

[StructLayout(LayoutKind.Explicit, Size = 96)]
public partial struct ImGuiMultiSelectTempData
{
    /// <summary>
    /// IO is embedded by value in bytes 0 to 39, while Storage at 40 only points to a separate
    /// ImGuiMultiSelectState, so writes through Storage land in that other struct.
    /// </summary>
    [FieldOffset( 0)] public ImGuiMultiSelectIO IO;
    [FieldOffset(40)] public ImGuiMultiSelectStatePtr Storage;
    [FieldOffset(48)] public ImGuiID FocusScopeId;
    [FieldOffset(52)] public ImGuiMultiSelectFlags Flags;
    /// <summary>
    /// ScopeRectMin and BackupCursorMaxPos are 8 bytes apart, so each float2 spans 8 bytes, and
    /// LastSubmittedItem follows at 72.
    /// </summary>
    [FieldOffset(56)] public Ellatix.Numerics.float2 ScopeRectMin;
    [FieldOffset(64)] public Ellatix.Numerics.float2 BackupCursorMaxPos;
    [FieldOffset(72)] public ulong LastSubmittedItem;
    [FieldOffset(80)] public ImGuiID BoxSelectId;
    [FieldOffset(84)] public ImGuiKeyChord KeyMods;
    /// <summary>
    /// LoopRequestSetAll is a signed byte at 88; the six Bool8 flags after it use bytes 89 to 94,
    /// leaving byte 95 unused in the 96-byte size.
    /// </summary>
    [FieldOffset(88)] public sbyte LoopRequestSetAll;
    [FieldOffset(89)] public Bool8 IsEndIO;
    [FieldOffset(90)] public Bool8 IsFocused;
    [FieldOffset(91)] public Bool8 IsKeyboardSetRange;
    [FieldOffset(92)] public Bool8 NavIdPassedBy;
    [FieldOffset(93)] public Bool8 RangeSrcPassedBy;
    [FieldOffset(94)] public Bool8 RangeDstPassedBy;

    public ImGuiMultiSelectTempData() { }
}

public partial struct ImGuiMultiSelectTempDataPtr
{
    public unsafe ImGuiMultiSelectTempDataPtr(ImGuiMultiSelectTempData* ptr) => Ptr = ptr;
    public unsafe ImGuiMultiSelectTempData* Ptr { get; }

    public static unsafe implicit operator ImGuiMultiSelectTempDataPtr(ImGuiMultiSelectTempData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiMultiSelectTempData*(ImGuiMultiSelectTempDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiNavItemData

[StructLayout(LayoutKind.Explicit, Size = 56)]
public partial struct ImGuiNavItemData
{
    [FieldOffset( 0)] public ImGuiWindowPtr Window;
    [FieldOffset( 8)] public ImGuiID ID;
    [FieldOffset(12)] public ImGuiID FocusScopeId;
    [FieldOffset(16)] public Ellatix.Numerics.floatRect RectRel;
    [FieldOffset(32)] public ImGuiItemFlags ItemFlags;
    /// <summary>
    /// The three float distances at 36, 40 and 44 are contiguous; SelectionUserData at 48 is a
    /// 64-bit value that ends the 56-byte struct.
    /// </summary>
    [FieldOffset(36)] public float DistBox;
    [FieldOffset(40)] public float DistCenter;
    [FieldOffset(44)] public float DistAxial;
    [FieldOffset(48)] public ulong SelectionUserData;

    public ImGuiNavItemData() { }
}

public partial struct ImGuiNavItemDataPtr
{
    public unsafe ImGuiNavItemDataPtr(ImGuiNavItemData* ptr) => Ptr = ptr;
    public unsafe ImGuiNavItemData* Ptr { get; }

    public static unsafe implicit operator ImGuiNavItemDataPtr(ImGuiNavItemData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiNavItemData*(ImGuiNavItemDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiNextItemData

[StructLayout(LayoutKind.Explicit, Size = 56)]
public partial struct ImGuiNextItemData
{
    [FieldOffset( 0)] public ImGuiNextItemDataFlags HasFlags;
    [FieldOffset( 4)] public ImGuiItemFlags ItemFlags;
    [FieldOffset( 8)] public ImGuiID FocusScopeId;
    /// <summary>
    /// FocusScopeId ends by byte 12, and bytes 12 to 15 are left unused, so this ulong starts on an
    /// 8-byte boundary at 16.
    /// </summary>
    [FieldOffset(16)] public ulong SelectionUserData;
    [FieldOffset(24)] public float Width;
    [FieldOffset(28)] public ImGuiKeyChord Shortcut;
    [FieldOffset(32)] public ImGuiInputFlags ShortcutFlags;
    /// <summary>
    /// OpenVal and OpenCond take one byte each at 36 and 37, so RefVal can start at 38.
    /// </summary>
    [FieldOffset(36)] public Bool8 OpenVal;
    [FieldOffset(37)] public byte OpenCond;
    /// <summary>
    /// RefVal is embedded by value in bytes 38 to 47, ahead of StorageId at 48, the last field of
    /// the 56-byte struct.
    /// </summary>
    [FieldOffset(38)] public ImGuiDataTypeStorage RefVal;
    [FieldOffset(48)] public ImGuiID StorageId;

    public ImGuiNextItemData() { }
}

public partial struct ImGuiNextItemDataPtr
{
    public unsafe ImGuiNextItemDataPtr(ImGuiNextItemData* ptr) => Ptr = ptr;
    public unsafe ImGuiNextItemData* Ptr { get; }

    public static unsafe implicit operator ImGuiNextItemDataPtr(ImGuiNextItemData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiNextItemData*(ImGuiNextItemDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiNextWindowData

[StructLayout(LayoutKind.Explicit, Size = 160)]
public partial struct ImGuiNextWindowData
{
    [FieldOffset(  0)] public ImGuiNextWindowDataFlags HasFlags;
    [FieldOffset(  4)] public ImGuiCond PosCond;
    [FieldOffset(  8)] public ImGuiCond SizeCond;
    [FieldOffset( 12)] public ImGuiCond CollapsedCond;
    [FieldOffset( 16)] public ImGuiCond DockCond;
    /// <summary>
    /// The five float2 values run back to back from 20 to 60, 8 bytes each, and WindowFlags starts
    /// right after them.
    /// </summary>
    [FieldOffset( 20)] public Ellatix.Numerics.float2 PosVal;
    [FieldOffset( 28)] public Ellatix.Numerics.float2 PosPivotVal;
    [FieldOffset( 36)] public Ellatix.Numerics.float2 SizeVal;
    [FieldOffset( 44)] public Ellatix.Numerics.float2 ContentSizeVal;
    [FieldOffset( 52)] public Ellatix.Numerics.float2 ScrollVal;
    [FieldOffset( 60)] public ImGuiWindowFlags WindowFlags;
    [FieldOffset( 64)] public ImGuiChildFlags ChildFlags;
    /// <summary>
    /// PosUndock and CollapsedVal are one byte each at 68 and 69; bytes 70 and 71 are skipped
    /// before the rectangle at 72.
    /// </summary>
    [FieldOffset( 68)] public Bool8 PosUndock;
    [FieldOffset( 69)] public Bool8 CollapsedVal;
    [FieldOffset( 72)] public Ellatix.Numerics.floatRect SizeConstraintRect;
    /// <summary>
    /// SizeCallback and its user data are stored as bare nint addresses; nothing here checks or
    /// calls them, and a zero value is kept as is.
    /// </summary>
    [FieldOffset( 88)] public nint SizeCallback;
    [FieldOffset( 96)] public nint SizeCallbackUserData;
    [FieldOffset(104)] public float BgAlphaVal;
    [FieldOffset(108)] public ImGuiID ViewportId;
    [FieldOffset(112)] public ImGuiID DockId;
    /// <summary>
    /// WindowClass is embedded by value in bytes 116 to 147, ahead of MenuBarOffsetMinVal at 148.
    /// </summary>
    [FieldOffset(116)] public ImGuiWindowClass WindowClass;
    [FieldOffset(148)] public Ellatix.Numerics.float2 MenuBarOffsetMinVal;
    [FieldOffset(156)] public ImGuiWindowRefreshFlags RefreshFlagsVal;

    public ImGuiNextWindowData() { }
}

public partial struct ImGuiNextWindowDataPtr
{
    public unsafe ImGuiNextWindowDataPtr(ImGuiNextWindowData* ptr) => Ptr = ptr;
    public unsafe ImGuiNextWindowData* Ptr { get; }

    public static unsafe implicit operator ImGuiNextWindowDataPtr(ImGuiNextWindowData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiNextWindowData*(ImGuiNextWindowDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiOldColumnData

[StructLayout(LayoutKind.Explicit, Size = 28)]
public partial struct ImGuiOldColumnData
{
    [FieldOffset( 0)] public float OffsetNorm;
    [FieldOffset( 4)] public float OffsetNormBeforeResize;
    [FieldOffset( 8)] public ImGuiOldColumnFlags Flags;
    /// <summary>
    /// ClipRect takes bytes 12 to 27, ending exactly at the declared size of 28.
    /// </summary>
    [FieldOffset(12)] public Ellatix.Numerics.floatRect ClipRect;

    public ImGuiOldColumnData() { }
}

public partial struct ImGuiOldColumnDataPtr
{
    public unsafe ImGuiOldColumnDataPtr(ImGuiOldColumnData* ptr) => Ptr = ptr;
    public unsafe ImGuiOldColumnData* Ptr { get; }

    public static unsafe implicit operator ImGuiOldColumnDataPtr(ImGuiOldColumnData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiOldColumnData*(ImGuiOldColumnDataPtr wrapper) => wrapper.Ptr;
}

#endregion

#region ImGuiOldColumns

[StructLayout(LayoutKind.Explicit, Size = 136)]
public partial struct ImGuiOldColumns
{
    [FieldOffset(  0)] public ImGuiID ID;
    [FieldOffset(  4)] public ImGuiOldColumnFlags Flags;
    /// <summary>
    /// IsFirstFrame and IsBeingResized are one byte each at 8 and 9; bytes 10 and 11 are unused
    /// before Current at 12.
    /// </summary>
    [FieldOffset(  8)] public Bool8 IsFirstFrame;
    [FieldOffset(  9)] public Bool8 IsBeingResized;
    /// <summary>
    /// Current and Count are plain ints; nothing here keeps Current within Count or ties Count to
    /// the length of Columns.
    /// </summary>
    [FieldOffset( 12)] public int Current;
    [FieldOffset( 16)] public int Count;
    /// <summary>
    /// OffMinX through HostCursorMaxPosX are six consecutive 4-byte floats occupying bytes 20 to
    /// 43.
    /// </summary>
    [FieldOffset( 20)] public float OffMinX;
    [FieldOffset( 24)] public float OffMaxX;
    [FieldOffset( 28)] public float LineMinY;
    [FieldOffset( 32)] public float LineMaxY;
    [FieldOffset( 36)] public float HostCursorPosY;
    [FieldOffset( 40)] public float HostCursorMaxPosX;
    /// <summary>
    /// The three rectangles sit at 44, 60 and 76; the last ends at 92, and bytes 92 to 95 are
    /// unused, so Columns starts at 96.
    /// </summary>
    [FieldOffset( 44)] public Ellatix.Numerics.floatRect HostInitialClipRect;
    [FieldOffset( 60)] public Ellatix.Numerics.floatRect HostBackupClipRect;
    [FieldOffset( 76)] public Ellatix.Numerics.floatRect HostBackupParentWorkRect;
    /// <summary>
    /// Columns keeps ImGuiOldColumnData entries in an ImVector filling bytes 96 to 111; Splitter is
    /// embedded by value in the final 24 bytes, from 112 to 136.
    /// </summary>
    [FieldOffset( 96)] public ImVector<ImGuiOldColumnData> Columns;
    [FieldOffset(112)] public ImDrawListSplitter Splitter;

    public ImGuiOldColumns() { }
}

#endregion
