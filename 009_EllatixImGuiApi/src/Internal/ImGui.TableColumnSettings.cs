using Ellatix.Numerics;
using System;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// This is designed to be stored in a single ImChunkStream, with imgui tables settings data being stored in a contiguous block of memory.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ImGuiTableColumnSettings
    {
        /// <summary>
        /// Four-byte value at 0, followed by the id at 4.
        /// </summary>
        [FieldOffset(0)]
        public float WidthOrWeight;
        /// <summary>
        /// Four-byte id at 4. Index follows at 8.
        /// </summary>
        [FieldOffset(4)]
        public ImGuiID UserID;

        /// <summary>
        /// Index within saved settings (often == Column index)
        /// </summary>
        [FieldOffset(8)]
        public short Index;

        /// <summary>
        /// Display order of the column
        /// </summary>
        [FieldOffset(10)]
        public short DisplayOrder;

        /// <summary>
        /// Sort order, -1 if not sorting
        /// </summary>
        [FieldOffset(12)]
        public short SortOrder;

        /// <summary>
        /// Sort direction
        /// </summary>
        [FieldOffset(14)]
        public byte SortDirection;

        /// <summary>
        /// Enabled state
        /// </summary>
        [FieldOffset(14)]
        public sbyte IsEnabled;

        /// <summary>
        /// Set when the width is a stretch weight
        /// </summary>
        [FieldOffset(14)]
        public byte IsStretch;

        /// <summary>
        /// SortDirection, IsEnabled and IsStretch are all declared at offset 14, so they overlay
        /// one byte and a write to one is seen by the others. The struct is 16 bytes, leaving byte
        /// 15 as padding, and entries are packed contiguously at that stride.
        /// </summary>
        public ImGuiTableColumnSettings()
        {
            WidthOrWeight = 0f;
            UserID = default;
            Index = 0;
            DisplayOrder = 0;
            SortOrder = 0;
            // These three assignments all write the same byte at 14, so the last one decides its
            // value, and all are 0 here.
            SortDirection = 0;
            IsEnabled = 0;
            IsStretch = 0;
        }
    }

    /// <summary>
    /// To be passed as function arguments, etc.
    /// </summary>
    public unsafe struct ImGuiTableColumnSettingsPtr : INullable
    {
        /// <summary>
        /// Non-owning pointer into native settings storage. It must not be used after that storage
        /// is freed or moved.
        /// </summary>
        private ImGuiTableColumnSettings* _ptr;

        public ImGuiTableColumnSettingsPtr(ImGuiTableColumnSettings* ptr)
        {
            _ptr = ptr;
        }

        public ImGuiTableColumnSettings* Ptr => _ptr;

        /// <summary>
        /// Only reports a null pointer.
        /// </summary>
        public bool IsNull() => _ptr == null;

        public static implicit operator ImGuiTableColumnSettingsPtr(ImGuiTableColumnSettings* ptr) => new(ptr);

        public static implicit operator ImGuiTableColumnSettings*(ImGuiTableColumnSettingsPtr wrapper) => wrapper.Ptr;
    }
}
