using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Ellatix.RakNetApi;

/// <summary>
/// Where a peer binds its socket. An empty host address binds to every local address, and port 0
/// lets the system pick one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct SocketDescriptor
{
    public ushort Port;
    /// <summary>
    /// Null-terminated; longer host addresses are cut to 31 bytes.
    /// </summary>
    public fixed byte HostAddress[32];
    public short SocketFamily;

    public SocketDescriptor(string hostAddress, ushort port, AddressFamily socketFamily) : this(socketFamily)
    {
        Port = port;
        fixed (byte* host = HostAddress)
            Encoding.UTF8.GetBytes(hostAddress.AsSpan(0, Math.Min(hostAddress.Length, 31)), new Span<byte>(host, 31));
    }

    public SocketDescriptor(AddressFamily socketFamily)
    {
        SocketFamily = (short)socketFamily;
    }
}
