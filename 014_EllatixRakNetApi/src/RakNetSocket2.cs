/*
 * Partial explicit-layout view of a native socket object; only fields at fixed byte offsets are
 * mapped, leaving the first eight bytes unnamed, and BoundAddress must fit before offset 40.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi
{
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct RakNetSocket2
    {
        [FieldOffset(8)]
        public RNS2EventHandler* EventHandler;
        [FieldOffset(16)]
        public RNS2Type SocketType;
        [FieldOffset(20)]
        public SystemAddress BoundAddress;
        [FieldOffset(40)]
        public uint UserConnectionSocketIndex;
    }
}
