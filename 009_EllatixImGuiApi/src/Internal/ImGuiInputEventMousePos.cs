namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventMousePos" />
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct ImGuiInputEventMousePos
{
    /// <summary>
    /// Field <c>PosX</c>.
    /// </summary>
    [FieldOffset(0)]
    public float PosX;

    /// <summary>
    /// Field <c>PosY</c>.
    /// </summary>
    [FieldOffset(4)]
    public float PosY;

    /// <summary>
    /// Field <c>MouseSource</c>.
    /// </summary>
    [FieldOffset(8)]
    public ImGuiMouseSource MouseSource;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMousePos" /> struct.
    /// </summary>
    public ImGuiInputEventMousePos()
    {
        // The layout of two 4-byte floats and a 4-byte source adds up to 12 bytes, matching the
        // other mouse payloads. MouseSource starts as Mouse rather than default.
        PosX = 0f;
        PosY = 0f;
        MouseSource = ImGuiMouseSource.Mouse;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventMousePos" />.
/// </summary>
public unsafe struct ImGuiInputEventMousePosPtr : INullable
{
    /// <summary>
    /// Copies of the wrapper alias the same native position.
    /// </summary>
    private ImGuiInputEventMousePos* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMousePosPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventMousePosPtr(ImGuiInputEventMousePos* ptr)
    {
        // Null is accepted; check IsNull first.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventMousePos* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMousePosPtr(ImGuiInputEventMousePos* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMousePos*(ImGuiInputEventMousePosPtr wrapper) => wrapper.Ptr;
}
