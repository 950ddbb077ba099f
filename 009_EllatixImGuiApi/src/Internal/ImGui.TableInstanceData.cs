using Ellatix.Numerics;
using System;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// Per-instance data of a table that is kept across frames.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct ImGuiTableInstanceData
    {
        /// <summary>
        /// Instance ID
        /// </summary>
        [FieldOffset(0)]
        public ImGuiID TableInstanceID;

        /// <summary>
        /// Outer height from last frame (includes the headers)
        /// </summary>
        [FieldOffset(4)]
        public float LastOuterHeight;

        /// <summary>
        /// Height of first consecutive header rows from last frame (excluding non-submitted ones)
        /// </summary>
        [FieldOffset(8)]
        public float LastTopHeadersRowHeight;

        /// <summary>
        /// Height of frozen section from last frame
        /// </summary>
        [FieldOffset(12)]
        public float LastFrozenHeight;

        /// <summary>
        /// Index of row which was hovered last frame
        /// </summary>
        [FieldOffset(16)]
        public int HoveredRowLast;

        /// <summary>
        /// Index of row hovered this frame
        /// </summary>
        [FieldOffset(20)]
        public int HoveredRowNext;

        /// <summary>
        /// Six four-byte fields make exactly 24 bytes. ImGuiTable embeds one instance inline at 424
        /// and relies on this size for InstanceDataExtra at 448.
        /// </summary>
        public ImGuiTableInstanceData()
        {
            TableInstanceID = default;
            LastOuterHeight = 0f;
            LastTopHeadersRowHeight = 0f;
            LastFrozenHeight = 0f;
            // Both hovered-row indices start at 0, which is a valid row index rather than a none
            // marker.
            HoveredRowLast = 0;
            HoveredRowNext = 0;
        }
    }

    /// <summary>
    /// To be passed as function arguments, etc.
    /// </summary>
    public unsafe struct ImGuiTableInstanceDataPtr : INullable
    {
        /// <summary>
        /// Non-owning pointer. It may point at ImGuiTable.InstanceDataFirst inside a table or into
        /// InstanceDataExtra, and is only valid while that memory lives.
        /// </summary>
        private ImGuiTableInstanceData* _ptr;

        public ImGuiTableInstanceDataPtr(ImGuiTableInstanceData* ptr)
        {
            _ptr = ptr;
        }

        public ImGuiTableInstanceData* Ptr => _ptr;

        /// <summary>
        /// Only detects null. It does not tell whether the instance entry still exists.
        /// </summary>
        public bool IsNull() => _ptr == null;

        public static implicit operator ImGuiTableInstanceDataPtr(ImGuiTableInstanceData* ptr) => new(ptr);

        public static implicit operator ImGuiTableInstanceData*(ImGuiTableInstanceDataPtr wrapper) => wrapper.Ptr;
    }
}
