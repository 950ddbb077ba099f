namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventAppFocused" />
[StructLayout(LayoutKind.Explicit, Size = 1)]
public struct ImGuiInputEventAppFocused
{
    /// <summary>
    /// Field <c>Focused</c>.
    /// </summary>
    [FieldOffset(0)]
    public Bool8 Focused;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventAppFocused" /> struct.
    /// </summary>
    public ImGuiInputEventAppFocused()
    {
        // The struct holds a single byte, so Size is 1. It sits inside the input event union at
        // offset 12, and the bytes after it in that slot belong to other payloads.
        Focused = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventAppFocused" />.
/// </summary>
public unsafe struct ImGuiInputEventAppFocusedPtr : INullable
{
    /// <summary>
    /// Only the address is stored; the wrapper does not own the memory it points to.
    /// </summary>
    private ImGuiInputEventAppFocused* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventAppFocusedPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventAppFocusedPtr(ImGuiInputEventAppFocused* ptr)
    {
        // Null passes through unchecked here.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventAppFocused* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventAppFocusedPtr(ImGuiInputEventAppFocused* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventAppFocused*(ImGuiInputEventAppFocusedPtr wrapper) => wrapper.Ptr;
}
