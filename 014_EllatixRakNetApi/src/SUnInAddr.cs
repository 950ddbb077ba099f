/*
 * Union that overlays the same four address bytes as four octets, as two 16-bit words, or as one
 * 32-bit value.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi
{
    [StructLayout(LayoutKind.Explicit)]
    public struct SUnInAddr
    {
        [FieldOffset(0)]
        public SUnBSUnInAddr SUnB;
        [FieldOffset(0)]
        public SUnWSUnInAddr SUnW;
        [FieldOffset(0)]
        public uint SAddr;
    }
}
