using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi;

/// <summary>
/// Same layout as the native address: 20 bytes, which RakNetSocket2's offsets rely on.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SystemAddress
{
    public AddressSystemAddress Address;
    public ushort DebugPort;
    public ushort SystemIndex;
}
