using Ellatix.Numerics;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// A cell data queued for later submission
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public struct ImGuiTableCellData
    {
        /// <summary>
        /// ImU32: Background color
        /// </summary>
        [FieldOffset(0)]
        public uint BgColor;

        /// <summary>
        /// Actual column index (&lt; TableGetColumnCount())
        /// </summary>
        [FieldOffset(4)]
        public short Column;

        /// <summary>
        /// The struct is 8 bytes: BgColor at 0 and the two-byte Column at 4. Bytes 6 and 7 are
        /// padding kept by Size = 8, so array strides match the native side.
        /// </summary>
        public ImGuiTableCellData()
        {
            // Zero color and column 0. A default entry therefore names the first column, not an
            // empty slot.
            BgColor = 0u;
            Column = 0;
        }
    }

    /// <summary>
    /// To be passed as function arguments, etc.
    /// </summary>
    public unsafe struct ImGuiTableCellDataPtr : INullable
    {
        /// <summary>
        /// Non-owning native pointer. The pointed-to cell data must stay alive while the wrapper is
        /// used.
        /// </summary>
        private ImGuiTableCellData* _ptr;

        public ImGuiTableCellDataPtr(ImGuiTableCellData* ptr)
        {
            _ptr = ptr;
        }

        public ImGuiTableCellData* Ptr => _ptr;

        /// <summary>
        /// True only for a null pointer. It says nothing about whether the pointer is still valid.
        /// </summary>
        public bool IsNull() => _ptr == null;

        public static implicit operator ImGuiTableCellDataPtr(ImGuiTableCellData* ptr) => new(ptr);

        public static implicit operator ImGuiTableCellData*(ImGuiTableCellDataPtr wrapper) => wrapper.Ptr;
    }
}
