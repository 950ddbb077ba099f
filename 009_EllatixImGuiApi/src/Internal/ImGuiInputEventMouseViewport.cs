namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventMouseViewport" />
[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct ImGuiInputEventMouseViewport
{
    /// <summary>
    /// Field <c>HoveredViewportID</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiID HoveredViewportID;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMouseViewport" /> struct.
    /// </summary>
    public ImGuiInputEventMouseViewport()
    {
        // A single 4-byte ID makes up the whole payload, so it is the smallest member sharing
        // offset 12 in the input event.
        HoveredViewportID = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventMouseViewport" />.
/// </summary>
public unsafe struct ImGuiInputEventMouseViewportPtr : INullable
{
    /// <summary>
    /// The wrapper stores only the address and never owns the memory.
    /// </summary>
    private ImGuiInputEventMouseViewport* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMouseViewportPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventMouseViewportPtr(ImGuiInputEventMouseViewport* ptr)
    {
        // A null pointer passes through here unchecked.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventMouseViewport* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMouseViewportPtr(ImGuiInputEventMouseViewport* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMouseViewport*(ImGuiInputEventMouseViewportPtr wrapper) => wrapper.Ptr;
}
