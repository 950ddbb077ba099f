namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventMouseButton" />
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct ImGuiInputEventMouseButton
{
    /// <summary>
    /// Field <c>Button</c>.
    /// </summary>
    [FieldOffset(0)]
    public int Button;

    /// <summary>
    /// Field <c>Down</c>.
    /// </summary>
    [FieldOffset(4)]
    public Bool8 Down;

    /// <summary>
    /// Field <c>MouseSource</c>.
    /// </summary>
    [FieldOffset(8)]
    public ImGuiMouseSource MouseSource;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMouseButton" /> struct.
    /// </summary>
    public ImGuiInputEventMouseButton()
    {
        // MouseSource starts as Mouse rather than as zero-initialised memory, so this constructor
        // can differ from default. Down at offset 4 is followed by three padding bytes before
        // offset 8.
        Button = 0;
        Down = default;
        MouseSource = ImGuiMouseSource.Mouse;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventMouseButton" />.
/// </summary>
public unsafe struct ImGuiInputEventMouseButtonPtr : INullable
{
    /// <summary>
    /// Only the address is held, and the wrapper does not free it.
    /// </summary>
    private ImGuiInputEventMouseButton* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMouseButtonPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventMouseButtonPtr(ImGuiInputEventMouseButton* ptr)
    {
        // A null pointer is stored without any check.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventMouseButton* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMouseButtonPtr(ImGuiInputEventMouseButton* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMouseButton*(ImGuiInputEventMouseButtonPtr wrapper) => wrapper.Ptr;
}
