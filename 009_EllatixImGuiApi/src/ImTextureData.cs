using Ellatix.Pointers;
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImTextureData</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x58)]
public unsafe struct ImTextureData
{
    /// <summary>
    /// The <c>UniqueID</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public int UniqueID;

    /// <summary>
    /// The <c>Status</c> field.
    /// </summary>
    [FieldOffset(0x0004)]
    public ImTextureStatus Status;

    /// <summary>
    /// The <c>BackendUserData</c> field.
    /// </summary>
    [FieldOffset(0x0008)]
    public nint BackendUserData;

    /// <summary>
    /// The <c>TexID</c> field.
    /// </summary>
    [FieldOffset(0x0010)]
    public ImTextureID TexID;

    /// <summary>
    /// The <c>Format</c> field.
    /// </summary>
    [FieldOffset(0x0018)]
    public ImTextureFormat Format;

    /// <summary>
    /// The <c>Width</c> field.
    /// </summary>
    [FieldOffset(0x001C)]
    public int Width;

    /// <summary>
    /// The <c>Height</c> field.
    /// </summary>
    [FieldOffset(0x0020)]
    public int Height;

    /// <summary>
    /// The <c>BytesPerPixel</c> field.
    /// </summary>
    [FieldOffset(0x0024)]
    public int BytesPerPixel;

    /// <summary>
    /// The <c>Pixels</c> field.
    /// </summary>
    [FieldOffset(0x0028)]
    public Ptr<byte> Pixels;

    /// <summary>
    /// The <c>UsedRect</c> field.
    /// </summary>
    [FieldOffset(0x0030)]
    public ImTextureRect UsedRect;

    /// <summary>
    /// The <c>UpdateRect</c> field.
    /// </summary>
    [FieldOffset(0x0038)]
    public ImTextureRect UpdateRect;

    /// <summary>
    /// The <c>Updates</c> field.
    /// </summary>
    [FieldOffset(0x0040)]
    public ImVector<ImTextureRect> Updates;

    /// <summary>
    /// The <c>UnusedFrames</c> field.
    /// </summary>
    [FieldOffset(0x0050)]
    public int UnusedFrames;

    /// <summary>
    /// The <c>RefCount</c> field.
    /// </summary>
    [FieldOffset(0x0054)]
    public ushort RefCount;

    /// <summary>
    /// The <c>UseColors</c> field.
    /// </summary>
    [FieldOffset(0x0056)]
    public Bool8 UseColors;

    /// <summary>
    /// The <c>WantDestroyNextFrame</c> field.
    /// </summary>
    [FieldOffset(0x0057)]
    public Bool8 WantDestroyNextFrame;

    /// <summary>
    /// Creates a new instance of <see cref="ImTextureData"/>.
    /// </summary>
    public ImTextureData()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImTextureData"/>.
/// </summary>
public unsafe partial struct ImTextureDataPtr(ImTextureData* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImTextureData* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // Only the address is checked; the wrapper does not change RefCount, so holding it does
        // not keep the texture alive. Pixels points to pixel data outside this struct, and its
        // byte size follows from Width, Height and BytesPerPixel. For example, 64 by 32 pixels at
        // 4 bytes each is 8192 bytes. RefCount is 16-bit and sits at 0x54, ahead of the two Bool8
        // flags in the 0x58-byte layout.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImTextureData"/> to a <see cref="ImTextureDataPtr"/>.
    /// </summary>
    public static implicit operator ImTextureDataPtr(ImTextureData* ptr) => new ImTextureDataPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImTextureDataPtr"/> to a <see cref="ImTextureData"/>.
    /// </summary>
    public static implicit operator ImTextureData*(ImTextureDataPtr wrapper) => wrapper.Ptr;

}
