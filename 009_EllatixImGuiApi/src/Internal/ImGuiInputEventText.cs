namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEventText" />
[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct ImGuiInputEventText
{
    /// <summary>
    /// Field <c>Char</c>.
    /// </summary>
    [FieldOffset(0)]
    public uint Char;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventText" /> struct.
    /// </summary>
    public ImGuiInputEventText()
    {
        // Char is an unsigned 32-bit value, so a character above the 16-bit range fits without
        // truncation. Its 4 bytes match the declared Size.
        Char = 0u;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEventText" />.
/// </summary>
public unsafe struct ImGuiInputEventTextPtr : INullable
{
    /// <summary>
    /// The wrapper never owns or frees the memory it points to.
    /// </summary>
    private ImGuiInputEventText* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventTextPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventTextPtr(ImGuiInputEventText* ptr)
    {
        // A null pointer is accepted without any check.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEventText* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventTextPtr(ImGuiInputEventText* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventText*(ImGuiInputEventTextPtr wrapper) => wrapper.Ptr;
}
