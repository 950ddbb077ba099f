namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiKeyOwnerData" />
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct ImGuiKeyOwnerData
{
    /// <summary>
    /// Field <c>OwnerCurr</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiID OwnerCurr;

    /// <summary>
    /// Field <c>OwnerNext</c>.
    /// </summary>
    [FieldOffset(4)]
    public ImGuiID OwnerNext;

    /// <summary>
    /// Field <c>LockThisFrame</c>.
    /// </summary>
    [FieldOffset(8)]
    public Bool8 LockThisFrame;

    /// <summary>
    /// Field <c>LockUntilRelease</c>.
    /// </summary>
    [FieldOffset(9)]
    public Bool8 LockUntilRelease;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiKeyOwnerData" /> struct.
    /// </summary>
    public ImGuiKeyOwnerData()
    {
        // The current and next owners are separate 4-byte IDs, and the two lock flags occupy bytes
        // 8 and 9. The last two bytes are padding up to 12.
        OwnerCurr = default;
        OwnerNext = default;
        LockThisFrame = default;
        LockUntilRelease = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiKeyOwnerData" />.
/// </summary>
public unsafe struct ImGuiKeyOwnerDataPtr : INullable
{
    /// <summary>
    /// Only the address is stored, and the wrapper never frees it.
    /// </summary>
    private ImGuiKeyOwnerData* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiKeyOwnerDataPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiKeyOwnerDataPtr(ImGuiKeyOwnerData* ptr)
    {
        // Null passes through unchecked.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiKeyOwnerData* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiKeyOwnerDataPtr(ImGuiKeyOwnerData* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiKeyOwnerData*(ImGuiKeyOwnerDataPtr wrapper) => wrapper.Ptr;
}
