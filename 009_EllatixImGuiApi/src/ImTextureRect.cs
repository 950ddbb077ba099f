using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImTextureRect</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x8)]
public unsafe struct ImTextureRect
{
    /// <summary>
    /// The <c>x</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public ushort x;

    /// <summary>
    /// The <c>y</c> field.
    /// </summary>
    [FieldOffset(0x0002)]
    public ushort y;

    /// <summary>
    /// The <c>w</c> field.
    /// </summary>
    [FieldOffset(0x0004)]
    public ushort w;

    /// <summary>
    /// The <c>h</c> field.
    /// </summary>
    [FieldOffset(0x0006)]
    public ushort h;

    /// <summary>
    /// Creates a new instance of <see cref="ImTextureRect"/>.
    /// </summary>
    public ImTextureRect()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImTextureRect"/>.
/// </summary>
public unsafe struct ImTextureRectPtr(ImTextureRect* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImTextureRect* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // Only the address is checked. Each coordinate is an unsigned 16-bit value, so x, y, w and
        // h each range from 0 to 65535, and the whole rect fits in the 8 bytes embedded in
        // ImTextureData. x plus w can exceed 65535 in a wider type, so any arithmetic on them
        // should be done in int.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImTextureRect"/> to a <see cref="ImTextureRectPtr"/>.
    /// </summary>
    public static implicit operator ImTextureRectPtr(ImTextureRect* ptr) => new ImTextureRectPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImTextureRectPtr"/> to a <see cref="ImTextureRect"/>.
    /// </summary>
    public static implicit operator ImTextureRect*(ImTextureRectPtr wrapper) => wrapper.Ptr;

}
