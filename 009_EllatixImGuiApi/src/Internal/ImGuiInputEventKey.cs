namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventKey" />
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct ImGuiInputEventKey
{
    /// <summary>
    /// Field <c>Key</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiKey Key;

    /// <summary>
    /// Field <c>Down</c>.
    /// </summary>
    [FieldOffset(4)]
    public Bool8 Down;

    /// <summary>
    /// Field <c>AnalogValue</c>.
    /// </summary>
    [FieldOffset(8)]
    public float AnalogValue;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventKey" /> struct.
    /// </summary>
    public ImGuiInputEventKey()
    {
        // Down is one byte at offset 4, and three padding bytes keep the float at offset 8
        // aligned, giving 12 bytes in all. This matches the 12-byte payload slot in the input
        // event.
        Key = ImGuiKey.None;
        Down = default;
        AnalogValue = 0f;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventKey" />.
/// </summary>
public unsafe struct ImGuiInputEventKeyPtr : INullable
{
    /// <summary>
    /// Only the address is held; copies share one native struct.
    /// </summary>
    private ImGuiInputEventKey* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventKeyPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventKeyPtr(ImGuiInputEventKey* ptr)
    {
        // Null is kept as given; IsNull reports it.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventKey* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventKeyPtr(ImGuiInputEventKey* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventKey*(ImGuiInputEventKeyPtr wrapper) => wrapper.Ptr;
}
