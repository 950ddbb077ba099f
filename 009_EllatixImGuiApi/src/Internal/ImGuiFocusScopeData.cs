namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiFocusScopeData" />
[StructLayout(LayoutKind.Explicit, Size = 8)]
public struct ImGuiFocusScopeData
{
    /// <summary>
    /// Field <c>ID</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiID ID;

    /// <summary>
    /// Field <c>WindowID</c>.
    /// </summary>
    [FieldOffset(4)]
    public ImGuiID WindowID;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiFocusScopeData" /> struct.
    /// </summary>
    public ImGuiFocusScopeData()
    {
        // Both identifiers are 4 bytes at offsets 0 and 4, filling the declared Size of 8; zero is
        // the default value for each.
        ID = default;
        WindowID = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiFocusScopeData" />.
/// </summary>
public unsafe struct ImGuiFocusScopeDataPtr : INullable
{
    /// <summary>
    /// The wrapper stores only the address, so its lifetime depends on whoever allocated the native
    /// struct.
    /// </summary>
    private ImGuiFocusScopeData* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiFocusScopeDataPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiFocusScopeDataPtr(ImGuiFocusScopeData* ptr)
    {
        // Null is stored as given; IsNull is the only guard the wrapper offers.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiFocusScopeData* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiFocusScopeDataPtr(ImGuiFocusScopeData* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiFocusScopeData*(ImGuiFocusScopeDataPtr wrapper) => wrapper.Ptr;
}
