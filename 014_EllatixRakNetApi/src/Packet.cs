/*
 * Sequential interop view of a packet: the sender's address and GUID, its byte and bit sizes, and
 * an unmanaged pointer to its data.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct Packet
    {
        public SystemAddress SystemAddress;
        public RakNetGUID Guid;
        public uint Length;
        public uint BitSize;
        public byte* Data;
        public Bool8 DeleteData;
        public Bool8 WasGeneratedLocally;
    }
}
