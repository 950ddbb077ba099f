using Ellatix.Numerics;
using System;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// Per-column data of a table.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 116)]
    public struct ImGuiTableColumn
    {
        /// <summary>
        /// Flags after some patching (not directly same as provided by user). See ImGuiTableColumnFlags_
        /// </summary>
        [FieldOffset(0)]
        public ImGuiTableColumnFlags Flags;

        /// <summary>
        /// Width given to the column
        /// </summary>
        [FieldOffset(4)]
        public float WidthGiven;

        /// <summary>
        /// Absolute positions
        /// </summary>
        [FieldOffset(8)]
        public float MinX;

        /// <summary>
        /// Absolute positions
        /// </summary>
        [FieldOffset(12)]
        public float MaxX;

        /// <summary>
        /// Requested width
        /// </summary>
        [FieldOffset(16)]
        public float WidthRequest;

        /// <summary>
        /// Automatic width
        /// </summary>
        [FieldOffset(20)]
        public float WidthAuto;

        /// <summary>
        /// Maximum width
        /// </summary>
        [FieldOffset(24)]
        public float WidthMax;

        /// <summary>
        /// Stretch weight
        /// </summary>
        [FieldOffset(28)]
        public float StretchWeight;

        /// <summary>
        /// Initial stretch weight or width
        /// </summary>
        [FieldOffset(32)]
        public float InitStretchWeightOrWidth;

        /// <summary>
        /// A 16-byte floatRect spanning 36 to 51. UserID at 52 follows immediately, so the size of
        /// floatRect must stay 16.
        /// </summary>
        [FieldOffset(36)]
        public floatRect ClipRect;
        /// <summary>
        /// Four-byte id at 52, directly after ClipRect ends at 51.
        /// </summary>
        [FieldOffset(52)]
        public ImGuiID UserID;

        /// <summary>
        /// Start position for contents, used for cell layout.
        /// </summary>
        [FieldOffset(56)]
        public float WorkMinX;

        /// <summary>
        /// The floats from WorkMaxX to ContentMaxXHeadersIdeal sit four bytes apart, from 60 to 80.
        /// NameOffset follows at 84.
        /// </summary>
        [FieldOffset(60)]
        public float WorkMaxX;
        /// <summary>
        /// Four-byte float at 64.
        /// </summary>
        [FieldOffset(64)]
        public float ItemWidth;
        /// <summary>
        /// Frozen and unfrozen content extents are separate floats at 68 and 72.
        /// </summary>
        [FieldOffset(68)]
        public float ContentMaxXFrozen;
        /// <summary>
        /// Four-byte float at 72.
        /// </summary>
        [FieldOffset(72)]
        public float ContentMaxXUnfrozen;
        /// <summary>
        /// Four-byte float at 76.
        /// </summary>
        [FieldOffset(76)]
        public float ContentMaxXHeadersUsed;
        /// <summary>
        /// Four-byte float at 80, the last float before the short fields start at 84.
        /// </summary>
        [FieldOffset(80)]
        public float ContentMaxXHeadersIdeal;

        /// <summary>
        /// Index within ColumnsNames[]
        /// </summary>
        [FieldOffset(84)]
        public short NameOffset;

        /// <summary>
        /// Display order of the column
        /// </summary>
        [FieldOffset(86)]
        public short DisplayOrder;

        /// <summary>
        /// Index within set of IsEnabled columns. -1 if not IsEnabled.
        /// </summary>
        [FieldOffset(88)]
        public short IndexWithinEnabledSet;

        /// <summary>
        /// Index of prev IsEnabled column within Columns[], -1 if first enabled column
        /// </summary>
        [FieldOffset(90)]
        public short PrevEnabledColumn;

        /// <summary>
        /// Index of next IsEnabled column within Columns[], -1 if last enabled column
        /// </summary>
        [FieldOffset(92)]
        public short NextEnabledColumn;

        /// <summary>
        /// Index of this column within sort specs, -1 if not sorting
        /// </summary>
        [FieldOffset(94)]
        public short SortOrder;

        /// <summary>
        /// Index within DrawSplitter.Channels[]
        /// </summary>
        [FieldOffset(96)]
        public ushort DrawChannelCurrent;

        /// <summary>
        /// Draw channel for frozen rows (often headers)
        /// </summary>
        [FieldOffset(98)]
        public ushort DrawChannelFrozen;

        /// <summary>
        /// Draw channel for unfrozen rows
        /// </summary>
        [FieldOffset(100)]
        public ushort DrawChannelUnfrozen;

        /// <summary>
        /// Is the column enabled (not hidden by user or api)
        /// </summary>
        [FieldOffset(102)]
        public Bool8 IsEnabled;

        /// <summary>
        /// IsEnabled as set by user (when ImGuiTableFlags_Hideable is set) or by settings. 
        /// </summary>
        [FieldOffset(103)]
        public Bool8 IsUserEnabled;

        /// <summary>
        /// IsUserEnabled toggle request for the next frame.
        /// </summary>
        [FieldOffset(104)]
        public Bool8 IsUserEnabledNextFrame;

        /// <summary>
        /// Is actually in view (e.g. overlapping the host window clip rectangle, not scrolled).
        /// </summary>
        [FieldOffset(105)]
        public Bool8 IsVisibleX;

        /// <summary>
        /// Is actually in view (e.g. overlapping the host window clip rectangle, not scrolled).
        /// </summary>
        [FieldOffset(106)]
        public Bool8 IsVisibleY;

        /// <summary>
        /// Set when the column should be output
        /// </summary>
        [FieldOffset(107)]
        public Bool8 IsRequestOutput;

        /// <summary>
        /// Do we want item submissions to this column to be completely ignored (no layout will happen).
        /// </summary>
        [FieldOffset(108)]
        public Bool8 IsSkipItems;

        /// <summary>
        /// One-byte flag at 109, ending the Bool8 run that starts at IsEnabled at 102.
        /// </summary>
        [FieldOffset(109)]
        public Bool8 IsPreserveWidthAuto;

        /// <summary>
        /// Signed one-byte value at 110. AutoFitQueue at 111 and CannotSkipItemsQueue at 112 are
        /// each one byte too.
        /// </summary>
        [FieldOffset(110)]
        public sbyte NavLayerCurrent;

        /// <summary>
        /// Number of auto-fit loop iteration requested for this column
        /// </summary>
        [FieldOffset(111)]
        public byte AutoFitQueue;

        /// <summary>
        /// Number of loop iteration requested to make this column not skippable by clipper
        /// </summary>
        [FieldOffset(112)]
        public byte CannotSkipItemsQueue;

        [FieldOffset(113)]
        private byte _sortDirectionBits;

        /// <summary>
        /// ImGuiSortDirection_Ascending or ImGuiSortDirection_Descending
        /// </summary>
        public byte SortDirection
        {
            get => (byte)(_sortDirectionBits & 0x03);
            set => _sortDirectionBits = (byte)((_sortDirectionBits & ~0x03) | (value & 0x03));
        }

        /// <summary>
        /// Number of available sort directions (`0` to 3)
        /// </summary>
        public byte SortDirectionsAvailCount
        {
            get => (byte)((_sortDirectionBits >> 2) & 0x03);
            set => _sortDirectionBits = (byte)((_sortDirectionBits & ~0x0C) | ((value & 0x03) << 2));
        }

        /// <summary>
        /// Mask of available sort directions (1-bit each)
        /// </summary>
        public byte SortDirectionsAvailMask
        {
            get => (byte)((_sortDirectionBits >> 4) & 0x0F);
            set => _sortDirectionBits = (byte)((_sortDirectionBits & 0x0F) | ((value & 0x0F) << 4));
        }

        /// <summary>
        /// Ordered list of available sort directions (2-bits each)
        /// </summary>
        [FieldOffset(114)]
        public byte SortDirectionsAvailList;

        /// <summary>
        /// SortDirection, SortDirectionsAvailCount and SortDirectionsAvailMask are separate
        /// bitfields (2, 2 and 4 bits) of the same byte at offset 113. The constructor writes 0 to
        /// all three, which leaves that byte zero.
        /// </summary>
        public ImGuiTableColumn()
        {
            // The struct is 116 bytes, and ImSpan<ImGuiTableColumn> in the table relies on that
            // stride. Byte 115, after SortDirectionsAvailList at 114, is covered only by Size.
            Flags = ImGuiTableColumnFlags.None;
            WidthGiven = 0f;
            MinX = 0f;
            MaxX = 0f;
            WidthRequest = 0f;
            WidthAuto = 0f;
            WidthMax = 0f;
            StretchWeight = 0f;
            InitStretchWeightOrWidth = 0f;
            ClipRect = default;
            UserID = default;
            WorkMinX = 0f;
            WorkMaxX = 0f;
            ItemWidth = 0f;
            ContentMaxXFrozen = 0f;
            ContentMaxXUnfrozen = 0f;
            ContentMaxXHeadersUsed = 0f;
            ContentMaxXHeadersIdeal = 0f;
            NameOffset = 0;
            DisplayOrder = 0;
            IndexWithinEnabledSet = 0;
            PrevEnabledColumn = 0;
            // Set to 0 here, which the field comments treat as a real column index rather than the
            // -1 none marker.
            NextEnabledColumn = 0;
            SortOrder = 0;
            DrawChannelCurrent = 0;
            DrawChannelFrozen = 0;
            DrawChannelUnfrozen = 0;
            IsEnabled = default;
            IsUserEnabled = default;
            IsUserEnabledNextFrame = default;
            IsVisibleX = default;
            IsVisibleY = default;
            IsRequestOutput = default;
            IsSkipItems = default;
            IsPreserveWidthAuto = default;
            NavLayerCurrent = 0;
            AutoFitQueue = 0;
            CannotSkipItemsQueue = 0;
            _sortDirectionBits = 0;
            SortDirectionsAvailList = 0;
            // These three assignments write separate bitfields of the same byte at 113.
            SortDirection = 0;
            SortDirectionsAvailCount = 0;
            SortDirectionsAvailMask = 0;
        }
    }

    /// <summary>
    /// To be passed as function arguments, etc.
    /// </summary>
    public unsafe struct ImGuiTableColumnPtr : INullable
    {
        /// <summary>
        /// Non-owning pointer into native column storage, usually within the table's RawData block.
        /// It must not outlive that block.
        /// </summary>
        private ImGuiTableColumn* _ptr;

        public ImGuiTableColumnPtr(ImGuiTableColumn* ptr)
        {
            _ptr = ptr;
        }

        public ImGuiTableColumn* Ptr => _ptr;

        /// <summary>
        /// Null check only. It does not validate the column index or the table's lifetime.
        /// </summary>
        public bool IsNull() => _ptr == null;

        public static implicit operator ImGuiTableColumnPtr(ImGuiTableColumn* ptr) => new(ptr);

        public static implicit operator ImGuiTableColumn*(ImGuiTableColumnPtr wrapper) => wrapper.Ptr;
    }
}
