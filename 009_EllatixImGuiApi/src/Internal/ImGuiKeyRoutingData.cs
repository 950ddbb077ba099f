namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiKeyRoutingData" />
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct ImGuiKeyRoutingData
{
    /// <summary>
    /// Field <c>NextEntryIndex</c>.
    /// </summary>
    [FieldOffset(0)]
    public short NextEntryIndex;

    /// <summary>
    /// Field <c>Mods</c>.
    /// </summary>
    [FieldOffset(2)]
    public ushort Mods;

    /// <summary>
    /// Field <c>RoutingCurrScore</c>.
    /// </summary>
    [FieldOffset(4)]
    public byte RoutingCurrScore;

    /// <summary>
    /// Field <c>RoutingNextScore</c>.
    /// </summary>
    [FieldOffset(5)]
    public byte RoutingNextScore;

    /// <summary>
    /// Field <c>RoutingCurr</c>.
    /// </summary>
    [FieldOffset(8)]
    public ImGuiID RoutingCurr;

    /// <summary>
    /// Field <c>RoutingNext</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiID RoutingNext;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiKeyRoutingData" /> struct.
    /// </summary>
    public ImGuiKeyRoutingData()
    {
        // NextEntryIndex is a signed 16-bit value and Mods is unsigned; the two score bytes at 4
        // and 5 are followed by two padding bytes so the IDs at 8 and 12 stay aligned, giving 16
        // bytes in all.
        NextEntryIndex = 0;
        Mods = 0;
        RoutingCurrScore = 0;
        RoutingNextScore = 0;
        RoutingCurr = default;
        RoutingNext = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiKeyRoutingData" />.
/// </summary>
public unsafe struct ImGuiKeyRoutingDataPtr : INullable
{
    /// <summary>
    /// Copies of the wrapper alias one native entry.
    /// </summary>
    private ImGuiKeyRoutingData* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiKeyRoutingDataPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiKeyRoutingDataPtr(ImGuiKeyRoutingData* ptr)
    {
        // A null pointer is accepted; IsNull reports it.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiKeyRoutingData* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiKeyRoutingDataPtr(ImGuiKeyRoutingData* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiKeyRoutingData*(ImGuiKeyRoutingDataPtr wrapper) => wrapper.Ptr;
}
