using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi;

/// <summary>
/// Explicit-layout view of four IPv4 address bytes as single octets at offsets zero to three.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SUnBSUnInAddr
{
    [FieldOffset(0)]
    public byte SB1;
    [FieldOffset(1)]
    public byte SB2;
    [FieldOffset(2)]
    public byte SB3;
    [FieldOffset(3)]
    public byte SB4;
}
