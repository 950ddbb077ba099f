/*
 * Explicit-layout view of four address bytes as two 16-bit words.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi;

[StructLayout(LayoutKind.Explicit)]
public struct SUnWSUnInAddr
{
    [FieldOffset(0)]
    public ushort SW1;
    [FieldOffset(2)]
    public ushort SW2;
}
