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
    /// The <c>EmptyString</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public fixed byte EmptyString[1];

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
        // Buf and EmptyString share offset 0, so EmptyString reads the first byte of the ImVector
        // header rather than any separate storage. The null check below covers only the wrapper's
        // own pointer; EmptyString dereferences Ptr without checking it, so IsNull should be
        // consulted first.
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
    public Span<byte> EmptyString => MemoryMarshal.CreateSpan(ref Ptr->EmptyString[0], 1);
}
