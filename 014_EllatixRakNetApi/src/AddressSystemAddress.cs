/*
 * Explicit-layout wrapper that places an IPv4 socket address at offset zero.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi
{
    [StructLayout(LayoutKind.Explicit)]
    public struct AddressSystemAddress
    {
        [FieldOffset(0)]
        public SockaddrIn Addr4;
    }
}
