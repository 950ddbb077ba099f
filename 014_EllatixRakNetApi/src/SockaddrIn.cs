using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi;

/// <summary>
/// The IPv4 socket address as the native library lays it out (16 bytes; port and address in
/// network order).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct SockaddrIn
{
    public ushort SinFamily;
    public ushort SinPort;
    public InAddr SinAddr;
    public fixed byte SinZero[8];
}
