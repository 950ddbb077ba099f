using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImTextureRef</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x10)]
public unsafe struct ImTextureRef
{
    /// <summary>
    /// The <c>_TexData</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public ImTextureDataPtr _TexData;

    /// <summary>
    /// The <c>_TexID</c> field.
    /// </summary>
    [FieldOffset(0x0008)]
    public ImTextureID _TexID;

    /// <summary>
    /// Creates a new instance of <see cref="ImTextureRef"/>.
    /// </summary>
    public ImTextureRef()
    {
    }

    public ImTextureRef(ImTextureID texId)
    {
        _TexID = texId;
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImTextureRef"/>.
/// </summary>
public unsafe struct ImTextureRefPtr(ImTextureRef* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImTextureRef* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // Only the address is checked. _TexData is a pointer to native texture data, and _TexID is
        // a separate texture identifier. Which of the two applies depends on native rules not
        // shown here, so both fields are kept at their fixed offsets 0 and 8 within the 0x10 size.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImTextureRef"/> to a <see cref="ImTextureRefPtr"/>.
    /// </summary>
    public static implicit operator ImTextureRefPtr(ImTextureRef* ptr) => new ImTextureRefPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImTextureRefPtr"/> to a <see cref="ImTextureRef"/>.
    /// </summary>
    public static implicit operator ImTextureRef*(ImTextureRefPtr wrapper) => wrapper.Ptr;

}
