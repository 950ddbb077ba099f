using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// A structure that defines a piece of tag data.
///</summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
public unsafe struct Tag
{
    /// <summary>
    /// Two 4-byte enums are followed by 8-byte pointers at 8 and 16, then DataLen at 24 and Updated
    /// at 28, giving a total of 32.
    /// </summary>
    [FieldOffset(0)]
    public TagType Type;       /* The type of data that this tag contains  */
    [FieldOffset(4)]
    public TagDataType DataType;   /* Literal type of the data this tag contains */
    [FieldOffset(8)]
    public byte* Name;       /* Name of this tag i.e. "TITLE", "ARTIST" etc */
    /// <summary>
    /// Data points into memory owned by the engine. Read it using DataLen and interpret it
    /// according to DataType.
    /// </summary>
    [FieldOffset(16)]
    public nint Data;       /* Pointer to the tag data - its format is determined by the datatype member */
    [FieldOffset(24)]
    public uint DataLen;    /* Length of the data contained in this tag */
    /// <summary>
    /// Updated is a 4-byte bool, not a .NET bool, so that the 32-byte layout holds.
    /// </summary>
    [FieldOffset(28)]
    public Bool32 Updated;    /* True if this tag has been updated since last being accessed with Sound::getTag */
}
