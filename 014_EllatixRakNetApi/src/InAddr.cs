/*
 * Sequential interop struct holding an IPv4 address as one union field.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct InAddr
    {
        public SUnInAddr SUn;
    }
}
