namespace Ellatix.ImGuiApi.Internal;

using Ellatix.ImGuiApi.Internal.InlineArrays;
using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiKeyRoutingTable" />
[StructLayout(LayoutKind.Explicit, Size = 344)]
public struct ImGuiKeyRoutingTable
{
    /// <summary>
    /// Field <c>Index</c>.
    /// </summary>
    [FieldOffset(0)]
    public short_155 Index;

    /// <summary>
    /// Field <c>Entries</c>.
    /// </summary>
    [FieldOffset(312)]
    public ImVector<ImGuiKeyRoutingData> Entries;

    /// <summary>
    /// Field <c>EntriesNext</c>.
    /// </summary>
    [FieldOffset(328)]
    public ImVector<ImGuiKeyRoutingData> EntriesNext;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiKeyRoutingTable" /> struct.
    /// </summary>
    public ImGuiKeyRoutingTable()
    {
        // Index holds 155 shorts, which is 310 bytes, so two padding bytes bring the first vector
        // to the 8-byte-aligned offset 312. The two 16-byte vectors then end exactly at 344.
        Index = default;
        Entries = default;
        EntriesNext = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiKeyRoutingTable" />.
/// </summary>
public unsafe struct ImGuiKeyRoutingTablePtr : INullable
{
    /// <summary>
    /// The wrapper holds only an address; the table's vectors are neither owned nor freed through
    /// it.
    /// </summary>
    private ImGuiKeyRoutingTable* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiKeyRoutingTablePtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiKeyRoutingTablePtr(ImGuiKeyRoutingTable* ptr)
    {
        // Null is stored without any check.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiKeyRoutingTable* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiKeyRoutingTablePtr(ImGuiKeyRoutingTable* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiKeyRoutingTable*(ImGuiKeyRoutingTablePtr wrapper) => wrapper.Ptr;
}
