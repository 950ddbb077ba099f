using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Structure describing a runtime parameter.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
public unsafe struct ParameterDescription
{
    /// <summary>
    /// The explicit offsets are for x64 only. The x86 offsets in the comments would need a separate
    /// layout.
    /// </summary>
    [FieldOffset(0)]
    public byte* Name;     /* at offset 0 in x64, offset 0 in x86*/
    /// <summary>
    /// This relies on ParameterId being two ints, or 8 bytes.
    /// </summary>
    [FieldOffset(8)]
    public ParameterId Id;     /* at offset 8 in x64, offset 4 in x86*/
    [FieldOffset(16)]
    public float Minimum;  /* at offset 16 in x64, offset 12 in x86*/
    [FieldOffset(20)]
    public float Maximum;  /* at offset 20 in x64, offset 16 in x86*/
    [FieldOffset(24)]
    public float DefaultValue; /* at offset 24 in x64, offset 20 in x86*/
    [FieldOffset(28)]
    public ParameterType Type;     /* at offset 28 in x64, offset 24 in x86*/
    [FieldOffset(32)]
    public ParameterFlags Flags;   /* at offset 32 in x64, offset 28 in x86*/
    /// <summary>
    /// The Guid is 16 bytes at offset 36, which ends at 52; the size of 56 includes 4 bytes of
    /// padding.
    /// </summary>
    [FieldOffset(36)]
    public Guid Guid; /* at offset 36 in x64, offset 32 in x86*/
}
