using Ellatix.Numerics;
using System;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// Storage for TableHeaderRow applying to one column. Stored in a ImVector.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ImGuiTableHeaderData
    {
        /// <summary>
        /// Column index in table
        /// </summary>
        [FieldOffset(0)]
        public short Index;

        /// <summary>
        /// ImU32: Text color
        /// </summary>
        [FieldOffset(4)]
        public uint TextColor;

        /// <summary>
        /// ImU32: Background color
        /// </summary>
        [FieldOffset(8)]
        public uint BgColor0;

        /// <summary>
        /// ImU32: Second background color
        /// </summary>
        [FieldOffset(12)]
        public uint BgColor1;

        /// <summary>
        /// Index takes two bytes at 0. Bytes 2 and 3 are padding so that TextColor is aligned at 4,
        /// and the struct is 16 bytes in total.
        /// </summary>
        public ImGuiTableHeaderData()
        {
            // Column 0 and all-zero colors, so a default entry refers to the first column.
            Index = 0;
            TextColor = 0u;
            BgColor0 = 0u;
            BgColor1 = 0u;
        }
    }

    /// <summary>
    /// To be passed as function arguments, etc.
    /// </summary>
    public unsafe struct ImGuiTableHeaderDataPtr : INullable
    {
        /// <summary>
        /// Non-owning pointer, typically into an ImVector buffer. Growing that vector can move its
        /// storage and leave this pointer stale.
        /// </summary>
        private ImGuiTableHeaderData* _ptr;

        public ImGuiTableHeaderDataPtr(ImGuiTableHeaderData* ptr)
        {
            _ptr = ptr;
        }

        public ImGuiTableHeaderData* Ptr => _ptr;

        /// <summary>
        /// Null check only. A stale non-null pointer still reports false.
        /// </summary>
        public bool IsNull() => _ptr == null;

        public static implicit operator ImGuiTableHeaderDataPtr(ImGuiTableHeaderData* ptr) => new(ptr);

        public static implicit operator ImGuiTableHeaderData*(ImGuiTableHeaderDataPtr wrapper) => wrapper.Ptr;
    }
}
