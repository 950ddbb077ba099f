using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiTableColumnSortSpecs</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0xC)]
public unsafe struct ImGuiTableColumnSortSpecs
{
    /// <summary>
    /// The <c>ColumnUserID</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public ImGuiID ColumnUserID;

    /// <summary>
    /// The <c>ColumnIndex</c> field.
    /// </summary>
    [FieldOffset(0x0004)]
    public short ColumnIndex;

    /// <summary>
    /// The <c>SortOrder</c> field.
    /// </summary>
    [FieldOffset(0x0006)]
    public short SortOrder;

    /// <summary>
    /// The <c>SortDirection</c> field.
    /// </summary>
    [FieldOffset(0x0008)]
    public ImGuiSortDirection SortDirection;

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiTableColumnSortSpecs"/>.
    /// </summary>
    public ImGuiTableColumnSortSpecs()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImGuiTableColumnSortSpecs"/>.
/// </summary>
public unsafe struct ImGuiTableColumnSortSpecsPtr(ImGuiTableColumnSortSpecs* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImGuiTableColumnSortSpecs* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // The check only looks at the address; it says nothing about whether the spec entry is
        // still valid. Sort specs live inside native table state, so the pointer should be treated
        // as short-lived. The layout is 0xC bytes: a 4-byte ID, two 16-bit shorts at 4 and 6, then
        // the direction at 8. ColumnIndex and SortOrder are shorts, so they must stay 16-bit to
        // keep SortDirection at offset 8.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImGuiTableColumnSortSpecs"/> to a <see cref="ImGuiTableColumnSortSpecsPtr"/>.
    /// </summary>
    public static implicit operator ImGuiTableColumnSortSpecsPtr(ImGuiTableColumnSortSpecs* ptr) => new ImGuiTableColumnSortSpecsPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImGuiTableColumnSortSpecsPtr"/> to a <see cref="ImGuiTableColumnSortSpecs"/>.
    /// </summary>
    public static implicit operator ImGuiTableColumnSortSpecs*(ImGuiTableColumnSortSpecsPtr wrapper) => wrapper.Ptr;

}
