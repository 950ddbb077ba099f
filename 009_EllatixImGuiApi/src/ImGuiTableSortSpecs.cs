using Ellatix.Pointers;
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiTableSortSpecs</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x10)]
public unsafe struct ImGuiTableSortSpecs
{
    /// <summary>
    /// The <c>Specs</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public Ptr<ImGuiTableColumnSortSpecs> Specs;

    /// <summary>
    /// The <c>SpecsCount</c> field.
    /// </summary>
    [FieldOffset(0x0008)]
    public int SpecsCount;

    /// <summary>
    /// The <c>SpecsDirty</c> field.
    /// </summary>
    [FieldOffset(0x000C)]
    public Bool8 SpecsDirty;

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiTableSortSpecs"/>.
    /// </summary>
    public ImGuiTableSortSpecs()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImGuiTableSortSpecs"/>.
/// </summary>
public unsafe partial struct ImGuiTableSortSpecsPtr(ImGuiTableSortSpecs* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImGuiTableSortSpecs* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // A non-null wrapper does not promise a non-empty list. Specs points to SpecsCount
        // contiguous column specs, so it should be read only up to that count. SpecsDirty sits at
        // 0xC after an 8-byte pointer and a 4-byte int, inside the fixed 0x10 size.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImGuiTableSortSpecs"/> to a <see cref="ImGuiTableSortSpecsPtr"/>.
    /// </summary>
    public static implicit operator ImGuiTableSortSpecsPtr(ImGuiTableSortSpecs* ptr) => new ImGuiTableSortSpecsPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImGuiTableSortSpecsPtr"/> to a <see cref="ImGuiTableSortSpecs"/>.
    /// </summary>
    public static implicit operator ImGuiTableSortSpecs*(ImGuiTableSortSpecsPtr wrapper) => wrapper.Ptr;

}
