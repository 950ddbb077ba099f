using Ellatix.Numerics;
using System;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// Explicit layout with fixed offsets and a total Size of 592 bytes mirrors the native table
    /// struct byte for byte. Every offset and the overall size must keep matching that layout, or
    /// reads and writes through ImGuiTablePtr land on the wrong bytes. For example, Columns sits at
    /// 24 and DisplayOrderToIndex at 40, so each ImSpan takes 16 bytes, and RowCellData follows at
    /// 56.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 592)]
    public struct ImGuiTable
    {
        /// <summary>
        /// General ID
        /// </summary>
        [FieldOffset(0)]
        public ImGuiID ID;

        /// <summary>
        /// Various flags (from ImGuiTableFlags_)
        /// </summary>
        [FieldOffset(4)]
        public ImGuiTableFlags Flags;

        /// <summary>
        /// Single allocation to hold Columns[], DisplayOrderToIndex[] and RowCellData[]
        /// </summary>
        [FieldOffset(8)]
        public nint RawData;

        /// <summary>
        /// Transient data while table is active. Point within g.CurrentTableStack[].
        /// </summary>
        [FieldOffset(16)]
        public ImGuiTableTempDataPtr TempData;

        /// <summary>
        /// [Num]
        /// Point within RawData[]
        /// </summary>
        [FieldOffset(24)]
        public ImSpan<ImGuiTableColumn> Columns;

        /// <summary>
        /// [Count]
        /// Display order of columns (when not reordered, the values are 0...Count-1)
        /// </summary>
        [FieldOffset(40)]
        public ImSpan<short> DisplayOrderToIndex;

        /// <summary>
        /// [Count]
        /// Point within RawData[].
        /// Store cells background requests for current row.
        /// </summary>
        [FieldOffset(56)]
        public ImSpan<ImGuiTableCellData> RowCellData;

        /// <summary>
        /// Column DisplayOrder -&gt; IsEnabled map
        /// </summary>
        [FieldOffset(72)]
        public Ellatix.Pointers.Ptr<uint> EnabledMaskByDisplayOrder;

        /// <summary>
        /// Column Index -&gt; IsEnabled map (== not hidden by user/api) in a format adequate for iterating column without touching cold data
        /// </summary>
        [FieldOffset(80)]
        public Ellatix.Pointers.Ptr<uint> EnabledMaskByIndex;

        /// <summary>
        /// Column Index -&gt; IsVisibleY|IsVisibleX (== visible either by scrolling or clipping) map
        /// </summary>
        [FieldOffset(88)]
        public Ellatix.Pointers.Ptr<uint> VisibleMaskByIndex;

        /// <summary>
        /// Which column flags were loaded from settings
        /// </summary>
        [FieldOffset(96)]
        public ImGuiTableFlags SettingsLoadedFlags;

        /// <summary>
        /// Offset in g.SettingsTables.Buf[] to remember settings for this instance
        /// </summary>
        [FieldOffset(100)]
        public int SettingsOffset;

        /// <summary>
        /// Full frame number when last rendered (using helper to clear data automatically)
        /// </summary>
        [FieldOffset(104)]
        public int LastFrameActive;

        /// <summary>
        /// Number of ordinary columns
        /// </summary>
        [FieldOffset(108)]
        public int ColumnsCount;

        /// <summary>
        /// Current row number (maybe == -1 if not yet started any row with TableNextRow(), &gt;= 0 between TableNextRow() and TableEndRow())
        /// </summary>
        [FieldOffset(112)]
        public int CurrentRow;

        /// <summary>
        /// Current column number (maybe == -1 if not yet entered a cell via TableNextColumn(), &gt;= 0 between TableNextColumn() and TableEndRow())
        /// </summary>
        [FieldOffset(116)]
        public int CurrentColumn;

        /// <summary>
        /// [Internal] Current instance (incremented by each innerwindow) for storing persistent per-instance data. Could be &gt;1 in the inner child window case.
        /// </summary>
        [FieldOffset(120)]
        public short InstanceCurrent;

        /// <summary>
        /// [Internal] has any of the instances been interacted
        /// </summary>
        [FieldOffset(122)]
        public short InstanceInteracted;

        /// <summary>
        /// Position of row
        /// </summary>
        [FieldOffset(124)]
        public float RowPosY1;

        /// <summary>
        /// Position max of row
        /// </summary>
        [FieldOffset(128)]
        public float RowPosY2;

        /// <summary>
        /// User-requested min height for next row (see TableNextRow() signature explanation)
        /// </summary>
        [FieldOffset(132)]
        public float RowMinHeight;

        /// <summary>
        /// Calculated cell padding, from style (== style.CellPadding.y, may include a scale factor)
        /// </summary>
        [FieldOffset(136)]
        public float RowCellPaddingY;

        /// <summary>
        /// Calculated text baseline for the row == max of all cells drawn so far. May be pulled back by RowCellPaddingY.
        /// </summary>
        [FieldOffset(140)]
        public float RowTextBaseline;

        /// <summary>
        /// Horizontal indent offset of the row
        /// </summary>
        [FieldOffset(144)]
        public float RowIndentOffsetX;

        /// <summary>
        /// [Public] The flags applying on next TableNextRow() - reset after every TableNextRow()
        /// </summary>
        [FieldOffset(148)]
        public ImGuiTableRowFlags RowFlags;

        /// <summary>
        /// Flags of the previous row
        /// </summary>
        [FieldOffset(150)]
        public ImGuiTableRowFlags LastRowFlags;

        /// <summary>
        /// Counter for alternating row background colors
        /// </summary>
        [FieldOffset(152)]
        public int RowBgColorCounter;

        /// <summary>
        /// Background colors of the current row
        /// </summary>
        [FieldOffset(156)]
        public uint_2 RowBgColor;

        /// <summary>
        /// Color for outermost and innermost borders
        /// </summary>
        [FieldOffset(164)]
        public uint BorderColorStrong;

        /// <summary>
        /// Color for inner borders
        /// </summary>
        [FieldOffset(168)]
        public uint BorderColorLight;

        /// <summary>
        /// Initial table X1 position (from OuterRect.Min.x)
        /// </summary>
        [FieldOffset(172)]
        public float BorderX1;

        /// <summary>
        /// Final table X2 position (trailing border)
        /// </summary>
        [FieldOffset(176)]
        public float BorderX2;

        /// <summary>
        /// Takes the four bytes at 180, between BorderX2 at 176 and MinColumnWidth at 184. Moving
        /// it shifts nothing else only because every field carries its own explicit offset.
        /// </summary>
        [FieldOffset(180)]
        public float HostIndentX;

        /// <summary>
        /// Absolute minimum width for user to set.
        /// </summary>
        [FieldOffset(184)]
        public float MinColumnWidth;

        /// <summary>
        /// Padding outside the leftmost and rightmost columns
        /// </summary>
        [FieldOffset(188)]
        public float OuterPaddingX;

        /// <summary>
        /// Padding from each borders
        /// </summary>
        [FieldOffset(192)]
        public float CellPaddingX;

        /// <summary>
        /// CellSpacingX1 and CellSpacingX2 are adjacent four-byte floats at 196 and 200. Their
        /// offsets are fixed by the native layout, not by declaration order.
        /// </summary>
        [FieldOffset(196)]
        public float CellSpacingX1;

        /// <summary>
        /// Second of the pair that starts at 196. InnerWidth at 204 follows directly, so there is
        /// no gap to reuse here.
        /// </summary>
        [FieldOffset(200)]
        public float CellSpacingX2;

        /// <summary>
        /// User value passed to BeginTable(), see comments at the top of BeginTable() for details.
        /// </summary>
        [FieldOffset(204)]
        public float InnerWidth;

        /// <summary>
        /// Sum of current column width
        /// </summary>
        [FieldOffset(208)]
        public float ColumnsGivenWidth;

        /// <summary>
        /// Sum of ideal column width in order nothing to be clipped, used for auto-fitting and content width submission in outer window
        /// </summary>
        [FieldOffset(212)]
        public float ColumnsAutoFitWidth;

        /// <summary>
        /// Sum of weight of all enabled stretching columns
        /// </summary>
        [FieldOffset(216)]
        public float ColumnsStretchSumWeights;

        /// <summary>
        /// Four-byte float at 220, directly after ColumnsStretchSumWeights at 216.
        /// </summary>
        [FieldOffset(220)]
        public float ResizedColumnNextWidth;

        /// <summary>
        /// Four-byte float at 224. RefScale at 228 follows directly.
        /// </summary>
        [FieldOffset(224)]
        public float ResizeLockMinContentsX2;

        /// <summary>
        /// Reference scale to be able to rescale columns on font/dpi changes.
        /// </summary>
        [FieldOffset(228)]
        public float RefScale;

        /// <summary>
        /// Height of auto-submitted row in headers area (used for angled headers)
        /// </summary>
        [FieldOffset(232)]
        public float AngledHeadersHeight;

        /// <summary>
        /// Slope of angled headers
        /// </summary>
        [FieldOffset(236)]
        public float AngledHeadersSlope;

        /// <summary>
        /// Bounding box of the table (encompass width and height of all columns, including both borders).
        /// </summary>
        [FieldOffset(240)]
        public floatRect OuterRect;

        /// <summary>
        /// Bounding box of the table excluding the outer-most border in normal cases.
        /// </summary>
        [FieldOffset(256)]
        public floatRect InnerRect;

        /// <summary>
        /// Each floatRect takes 16 bytes. WorkRect covers 272 to 287, between InnerRect at 256 and
        /// InnerClipRect at 288.
        /// </summary>
        [FieldOffset(272)]
        public floatRect WorkRect;

        /// <summary>
        /// Inner rectangle minus decoration. Cells contents are clipped to that. 'Inner'
        /// </summary>
        [FieldOffset(288)]
        public floatRect InnerClipRect;

        /// <summary>
        /// BgClipRect, Bg0ClipRectForDrawCmd and Bg2ClipRectForDrawCmd form a run of three 16-byte
        /// rects at 304, 320 and 336. HostClipRect follows at 352.
        /// </summary>
        [FieldOffset(304)]
        public floatRect BgClipRect;

        /// <summary>
        /// Second rect of the run that starts at 304, placed 16 bytes after BgClipRect.
        /// </summary>
        [FieldOffset(320)]
        public floatRect Bg0ClipRectForDrawCmd;

        /// <summary>
        /// Third rect of the run, ending at 351 just before HostClipRect at 352.
        /// </summary>
        [FieldOffset(336)]
        public floatRect Bg2ClipRectForDrawCmd;

        /// <summary>
        /// This is used to check if we can eventually merge our columns draw calls into the current draw call of the current window.
        /// </summary>
        [FieldOffset(352)]
        public floatRect HostClipRect;

        /// <summary>
        /// Backup of InnerWindow clip rect during background push/pop.
        /// </summary>
        [FieldOffset(368)]
        public floatRect HostBackupInnerClipRect;

        /// <summary>
        /// Outer window of the table
        /// </summary>
        [FieldOffset(384)]
        public ImGuiWindowPtr OuterWindow;

        /// <summary>
        /// Inner ImGui window (child window using InnerClipRect for cell contents and scrolling)
        /// </summary>
        [FieldOffset(392)]
        public ImGuiWindowPtr InnerWindow;

        /// <summary>
        /// Names of columns
        /// </summary>
        [FieldOffset(400)]
        public ImGuiTextBuffer ColumnsNames;

        /// <summary>
        /// Drawing channels
        /// </summary>
        [FieldOffset(416)]
        public ImDrawListSplitterPtr DrawSplitter;

        /// <summary>
        /// First instance data entry, usually the only one used. 
        /// </summary>
        [FieldOffset(424)]
        public ImGuiTableInstanceData InstanceDataFirst;

        /// <summary>
        /// Extra instance data entries
        /// </summary>
        [FieldOffset(448)]
        public ImVector<ImGuiTableInstanceData> InstanceDataExtra;

        /// <summary>
        /// Sort specs storage when a single column is sorted
        /// </summary>
        [FieldOffset(464)]
        public ImGuiTableColumnSortSpecs SortSpecsSingle;

        /// <summary>
        /// Sort specs storage when multiple columns are sorted
        /// </summary>
        [FieldOffset(480)]
        public ImVector<ImGuiTableColumnSortSpecs> SortSpecsMulti;

        /// <summary>
        /// Public facing sorts specs, this is what we return in TableGetSortSpecs()
        /// </summary>
        [FieldOffset(496)]
        public ImGuiTableSortSpecs SortSpecs;

        /// <summary>
        /// Number of valid sort specifications
        /// </summary>
        [FieldOffset(512)]
        public short SortSpecsCount;

        /// <summary>
        /// Number of IsEnabled columns (&lt;= ColumnsCount)
        /// </summary>
        [FieldOffset(514)]
        public short ColumnsEnabledCount;

        /// <summary>
        /// Number of IsEnabled columns using fixed width
        /// </summary>
        [FieldOffset(516)]
        public short ColumnsEnabledFixedCount;

        /// <summary>
        /// Count of columns declared by the user.
        /// </summary>
        [FieldOffset(518)]
        public short DeclColumnsCount;

        /// <summary>
        /// Count of submitted angled headers (can be &lt;= ColumnsCount)
        /// </summary>
        [FieldOffset(520)]
        public short AngledHeadersCount;

        /// <summary>
        /// Index of column whose visible region is being hovered. Important: == ColumnsCount when hovering empty region after the right-most column.
        /// </summary>
        [FieldOffset(522)]
        public short HoveredColumnBody;

        /// <summary>
        /// Index of column whose right-border is being hovered (for dragging).
        /// </summary>
        [FieldOffset(524)]
        public short HoveredColumnBorder;

        /// <summary>
        /// Two-byte short at 526 in the block of column indices that runs from HoveredColumnBody at
        /// 522 to RowCellDataCurrent at 558, each two bytes apart.
        /// </summary>
        [FieldOffset(526)]
        public short HighlightColumnHeader;

        /// <summary>
        /// Index of column being auto-fitted.
        /// </summary>
        [FieldOffset(528)]
        public short AutoFitSingleColumn;

        /// <summary>
        /// Index of column being resized.
        /// </summary>
        [FieldOffset(530)]
        public short ResizedColumn;

        /// <summary>
        /// Index of column being resized from previous frame.
        /// </summary>
        [FieldOffset(532)]
        public short LastResizedColumn;

        /// <summary>
        /// Index of column header being held.
        /// </summary>
        [FieldOffset(534)]
        public short HeldHeaderColumn;

        /// <summary>
        /// Index of column being reordered.
        /// </summary>
        [FieldOffset(536)]
        public short ReorderColumn;

        /// <summary>
        /// -1 or +1
        /// </summary>
        [FieldOffset(538)]
        public short ReorderColumnDir;

        /// <summary>
        /// Index of left-most IsEnabled column (which may be fixed or stretch, or not)
        /// </summary>
        [FieldOffset(540)]
        public short LeftMostEnabledColumn;

        /// <summary>
        /// Index of right-most IsEnabled column (which may be fixed or stretch, or not)
        /// </summary>
        [FieldOffset(542)]
        public short RightMostEnabledColumn;

        /// <summary>
        /// Index of left-most IsEnabled stretch column.
        /// </summary>
        [FieldOffset(544)]
        public short LeftMostStretchedColumn;

        /// <summary>
        /// Index of right-most IsEnabled stretch column.
        /// </summary>
        [FieldOffset(546)]
        public short RightMostStretchedColumn;

        /// <summary>
        /// Column right-clicked on, of -1 if opening context menu from a neutral/empty spot
        /// </summary>
        [FieldOffset(548)]
        public short ContextPopupColumn;

        /// <summary>
        /// Requested number of rows to freeze when using TableSetupScrollFreeze().
        /// </summary>
        [FieldOffset(550)]
        public short FreezeRowsRequest;

        /// <summary>
        /// Actual number of rows to freeze.
        /// </summary>
        [FieldOffset(552)]
        public short FreezeRowsCount;

        /// <summary>
        /// Same as FreezeRowsRequest, for columns axis.
        /// </summary>
        [FieldOffset(554)]
        public short FreezeColumnsRequest;

        /// <summary>
        /// Actual number of columns to freeze.
        /// </summary>
        [FieldOffset(556)]
        public short FreezeColumnsCount;

        /// <summary>
        /// Index of current RowCellData[] entry in current row.
        /// </summary>
        [FieldOffset(558)]
        public short RowCellDataCurrent;

        /// <summary>
        /// A dummy draw channel.
        /// </summary>
        [FieldOffset(560)]
        public ushort DummyDrawChannel;

        /// <summary>
        /// Draw channel used for full-row backgrounds in the current section.
        /// </summary>
        [FieldOffset(562)]
        public ushort Bg2DrawChannelCurrent;

        /// <summary>
        /// Draw channel used for full-row backgrounds in the unfrozen section.
        /// </summary>
        [FieldOffset(564)]
        public ushort Bg2DrawChannelUnfrozen;

        /// <summary>
        /// Navigation layer being output
        /// </summary>
        [FieldOffset(566)]
        public sbyte NavLayer;

        /// <summary>
        /// From here to HostSkipItems, each Bool8 takes exactly one byte, so the offsets step by
        /// one from 567 to 586. A wider boolean type would overlap the next field.
        /// </summary>
        [FieldOffset(567)]
        public Bool8 IsLayoutLocked;

        /// <summary>
        /// Shortcut to know if we're between TableNextRow()/TableNextColumn()
        /// </summary>
        [FieldOffset(568)]
        public Bool8 IsInsideRow;

        /// <summary>
        /// Set when inside TableBegin().
        /// </summary>
        [FieldOffset(569)]
        public Bool8 IsInitializing;

        /// <summary>
        /// Set when specs have not been fully pulled out.
        /// </summary>
        [FieldOffset(570)]
        public Bool8 IsSortSpecsDirty;

        /// <summary>
        /// One-byte flag at 571, between IsSortSpecsDirty at 570 and IsContextPopupOpen at 572.
        /// </summary>
        [FieldOffset(571)]
        public Bool8 IsUsingHeaders;

        /// <summary>
        /// Set when default context menu is open (also see: ContextPopupColumn, InstanceInteracted).
        /// </summary>
        [FieldOffset(572)]
        public Bool8 IsContextPopupOpen;

        /// <summary>
        /// Disable default context menu contents. You may submit your own using TableBeginContextMenuPopup()/EndPopup()
        /// </summary>
        [FieldOffset(573)]
        public Bool8 DisableDefaultContextMenu;

        /// <summary>
        /// Set when TableLoadSettings() is called and g.SettingsLoaded == 0.
        /// </summary>
        [FieldOffset(574)]
        public Bool8 IsSettingsRequestLoad;

        /// <summary>
        /// Set when a change has been reported made written in memory
        /// </summary>
        [FieldOffset(575)]
        public Bool8 IsSettingsDirty;

        /// <summary>
        /// Set if user didn't explicitly set a TableSetupColumn() DisplayOrder value.
        /// </summary>
        [FieldOffset(576)]
        public Bool8 IsDefaultDisplayOrder;

        /// <summary>
        /// Reset all columns request
        /// </summary>
        [FieldOffset(577)]
        public Bool8 IsResetAllRequest;

        /// <summary>
        /// Reset display order request
        /// </summary>
        [FieldOffset(578)]
        public Bool8 IsResetDisplayOrderRequest;

        /// <summary>
        /// Set when we got past the frozen rows
        /// </summary>
        [FieldOffset(579)]
        public Bool8 IsUnfrozenRows;

        /// <summary>
        /// Set if user didn't explicitly set a sizing policy in BeginTable()
        /// </summary>
        [FieldOffset(580)]
        public Bool8 IsDefaultSizingPolicy;

        /// <summary>
        /// Remember if the active id was alive before BeginTable()
        /// </summary>
        [FieldOffset(581)]
        public Bool8 IsActiveIdAliveBeforeTable;

        /// <summary>
        /// Set when the active id is inside the table
        /// </summary>
        [FieldOffset(582)]
        public Bool8 IsActiveIdInTable;

        /// <summary>
        /// Current child window has vertical scrollbar.
        /// </summary>
        [FieldOffset(583)]
        public Bool8 HasScrollbarYCurr;

        /// <summary>
        /// Last frame child window vertical scrollbar visibility flag.
        /// </summary>
        [FieldOffset(584)]
        public Bool8 HasScrollbarYPrev;

        /// <summary>
        /// One-byte flag at 585, next to last in the boolean run.
        /// </summary>
        [FieldOffset(585)]
        public Bool8 MemoryCompacted;

        /// <summary>
        /// Last declared field, ending at byte 587. Bytes 587 to 591 are covered only by the
        /// declared Size of 592, so they match the native trailing padding.
        /// </summary>
        [FieldOffset(586)]
        public Bool8 HostSkipItems;

        /// <summary>
        /// This constructor sets every field to zero or default. CurrentRow, CurrentColumn and the
        /// column index fields such as ContextPopupColumn, ReorderColumn and HoveredColumnBody
        /// therefore start at 0 here, not at -1. The whole struct is 592 bytes, so passing it by
        /// value copies all of them; ImGuiTablePtr avoids that copy.
        /// </summary>
        public ImGuiTable()
        {
            // Zero-initialised fields below follow declaration order, not offset order. Both
            // happen to match here, but only the offsets decide the layout.
            ID = default;
            Flags = ImGuiTableFlags.None;
            // RawData at 0 means no native allocation backs Columns, DisplayOrderToIndex or
            // RowCellData. Reading those spans is only meaningful once native code has filled
            // them.
            RawData = 0;
            TempData = default;
            EnabledMaskByDisplayOrder = default;
            EnabledMaskByIndex = default;
            VisibleMaskByIndex = default;
            SettingsLoadedFlags = ImGuiTableFlags.None;
            SettingsOffset = 0;
            LastFrameActive = 0;
            ColumnsCount = 0;
            // Set to 0, which the field comment describes as a valid row index rather than the
            // not-started value of -1.
            CurrentRow = 0;
            CurrentColumn = 0;
            InstanceCurrent = 0;
            InstanceInteracted = 0;
            RowPosY1 = 0f;
            RowPosY2 = 0f;
            RowMinHeight = 0f;
            RowCellPaddingY = 0f;
            RowTextBaseline = 0f;
            RowIndentOffsetX = 0f;
            RowFlags = ImGuiTableRowFlags.None;
            LastRowFlags = ImGuiTableRowFlags.None;
            RowBgColorCounter = 0;
            RowBgColor = default;
            BorderColorStrong = 0u;
            BorderColorLight = 0u;
            BorderX1 = 0f;
            BorderX2 = 0f;
            HostIndentX = 0f;
            MinColumnWidth = 0f;
            OuterPaddingX = 0f;
            CellPaddingX = 0f;
            CellSpacingX1 = 0f;
            CellSpacingX2 = 0f;
            InnerWidth = 0f;
            ColumnsGivenWidth = 0f;
            ColumnsAutoFitWidth = 0f;
            ColumnsStretchSumWeights = 0f;
            ResizedColumnNextWidth = 0f;
            ResizeLockMinContentsX2 = 0f;
            RefScale = 0f;
            AngledHeadersHeight = 0f;
            AngledHeadersSlope = 0f;
            // The floatRect fields default to all-zero rectangles.
            OuterRect = default;
            InnerRect = default;
            WorkRect = default;
            InnerClipRect = default;
            BgClipRect = default;
            Bg0ClipRectForDrawCmd = default;
            Bg2ClipRectForDrawCmd = default;
            HostClipRect = default;
            HostBackupInnerClipRect = default;
            OuterWindow = default;
            InnerWindow = default;
            ColumnsNames = default;
            DrawSplitter = default;
            // InstanceDataFirst is an inline 24-byte value at 424, not a pointer.
            // InstanceDataExtra therefore starts at 448 = 424 + 24.
            InstanceDataFirst = default;
            InstanceDataExtra = default;
            SortSpecsSingle = default;
            SortSpecsMulti = default;
            SortSpecs = default;
            SortSpecsCount = 0;
            ColumnsEnabledCount = 0;
            ColumnsEnabledFixedCount = 0;
            DeclColumnsCount = 0;
            AngledHeadersCount = 0;
            HoveredColumnBody = 0;
            HoveredColumnBorder = 0;
            HighlightColumnHeader = 0;
            AutoFitSingleColumn = 0;
            ResizedColumn = 0;
            LastResizedColumn = 0;
            HeldHeaderColumn = 0;
            ReorderColumn = 0;
            ReorderColumnDir = 0;
            LeftMostEnabledColumn = 0;
            RightMostEnabledColumn = 0;
            LeftMostStretchedColumn = 0;
            RightMostStretchedColumn = 0;
            ContextPopupColumn = 0;
            FreezeRowsRequest = 0;
            FreezeRowsCount = 0;
            FreezeColumnsRequest = 0;
            FreezeColumnsCount = 0;
            RowCellDataCurrent = 0;
            DummyDrawChannel = 0;
            Bg2DrawChannelCurrent = 0;
            Bg2DrawChannelUnfrozen = 0;
            NavLayer = 0;
            IsLayoutLocked = default;
            IsInsideRow = default;
            IsInitializing = default;
            IsSortSpecsDirty = default;
            IsUsingHeaders = default;
            IsContextPopupOpen = default;
            DisableDefaultContextMenu = default;
            IsSettingsRequestLoad = default;
            IsSettingsDirty = default;
            IsDefaultDisplayOrder = default;
            IsResetAllRequest = default;
            IsResetDisplayOrderRequest = default;
            IsUnfrozenRows = default;
            IsDefaultSizingPolicy = default;
            IsActiveIdAliveBeforeTable = default;
            IsActiveIdInTable = default;
            HasScrollbarYCurr = default;
            HasScrollbarYPrev = default;
            MemoryCompacted = default;
            HostSkipItems = default;
        }
    }

    /// <summary>
    /// To be passed as function arguments, etc.
    /// </summary>
    public unsafe struct ImGuiTablePtr : INullable
    {
        /// <summary>
        /// Raw native pointer with no ownership. The wrapper never allocates or frees, so the
        /// pointed-to table must outlive every copy of this struct.
        /// </summary>
        private ImGuiTable* _ptr;

        /// <summary>
        /// Stores the pointer as given. A null pointer is accepted and only shows up through
        /// IsNull.
        /// </summary>
        public ImGuiTablePtr(ImGuiTable* ptr)
        {
            _ptr = ptr;
        }

        /// <summary>
        /// Returns the stored pointer unchanged. Dereferencing it when IsNull is true is undefined,
        /// so callers check IsNull first.
        /// </summary>
        public ImGuiTable* Ptr => _ptr;

        /// <summary>
        /// Only a null check. It cannot tell whether a non-null pointer still refers to a live
        /// table.
        /// </summary>
        public bool IsNull() => _ptr == null;

        /// <summary>
        /// Implicit conversion lets a raw pointer be passed wherever the wrapper is expected. Null
        /// converts silently.
        /// </summary>
        public static implicit operator ImGuiTablePtr(ImGuiTable* ptr) => new(ptr);

        /// <summary>
        /// Implicit conversion back to the raw pointer. It carries no check, so a null wrapper
        /// yields a null pointer.
        /// </summary>
        public static implicit operator ImGuiTable*(ImGuiTablePtr wrapper) => wrapper.Ptr;
    }
}
