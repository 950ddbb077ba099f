namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventMouseWheel" />
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct ImGuiInputEventMouseWheel
{
    /// <summary>
    /// Field <c>WheelX</c>.
    /// </summary>
    [FieldOffset(0)]
    public float WheelX;

    /// <summary>
    /// Field <c>WheelY</c>.
    /// </summary>
    [FieldOffset(4)]
    public float WheelY;

    /// <summary>
    /// Field <c>MouseSource</c>.
    /// </summary>
    [FieldOffset(8)]
    public ImGuiMouseSource MouseSource;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMouseWheel" /> struct.
    /// </summary>
    public ImGuiInputEventMouseWheel()
    {
        // Both wheel axes start at zero and the source starts as Mouse; together they take 12
        // bytes with no padding.
        WheelX = 0f;
        WheelY = 0f;
        MouseSource = ImGuiMouseSource.Mouse;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventMouseWheel" />.
/// </summary>
public unsafe struct ImGuiInputEventMouseWheelPtr : INullable
{
    /// <summary>
    /// Only the address is kept, so copies share one native struct.
    /// </summary>
    private ImGuiInputEventMouseWheel* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventMouseWheelPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventMouseWheelPtr(ImGuiInputEventMouseWheel* ptr)
    {
        // Null is stored unchanged; IsNull reports it.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventMouseWheel* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMouseWheelPtr(ImGuiInputEventMouseWheel* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventMouseWheel*(ImGuiInputEventMouseWheelPtr wrapper) => wrapper.Ptr;
}
