using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiTextBuffer</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x10)]
public unsafe struct ImGuiTextBuffer
{
    /// <summary>
    /// The <c>Buf</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public ImVector<byte> Buf;

    /// <summary>
    /// The static <c>EmptyString</c> field: shared by all buffers, not part of the native layout.
    /// </summary>
    public static readonly byte[] EmptyString = new byte[1];

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiTextBuffer"/>.
    /// </summary>
    public ImGuiTextBuffer()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImGuiTextBuffer"/>.
/// </summary>
public unsafe struct ImGuiTextBufferPtr(ImGuiTextBuffer* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImGuiTextBuffer* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // The null check below covers only the wrapper's own pointer.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImGuiTextBuffer"/> to a <see cref="ImGuiTextBufferPtr"/>.
    /// </summary>
    public static implicit operator ImGuiTextBufferPtr(ImGuiTextBuffer* ptr) => new ImGuiTextBufferPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImGuiTextBufferPtr"/> to a <see cref="ImGuiTextBuffer"/>.
    /// </summary>
    public static implicit operator ImGuiTextBuffer*(ImGuiTextBufferPtr wrapper) => wrapper.Ptr;

    /// <summary>
    /// See <see cref="ImGuiTextBuffer.EmptyString"/>.
    /// <remarks>This is an empty string.</remarks>
    /// </summary>
    public Span<byte> EmptyString => ImGuiTextBuffer.EmptyString;
}
