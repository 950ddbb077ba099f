/*
 * Queries the native library for its socket-address layout once, in the static constructor, and
 * caches the result in Layout.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi;

public static partial class SockAddrUtility
{
    [LibraryImport("RakNetDLL", EntryPoint = "InteropUtilitySockAddrLayout")]
    public static partial SockAddrLayout GetSockAddrLayout();

    static SockAddrUtility()
    {
        Layout = GetSockAddrLayout();
    }

    public static SockAddrLayout Layout { get; }

    public enum SockAddrLayout : byte
    {
        Bsd = 0,
        WinSock2 = 1,
        /// <summary>
        /// Linux shares value 1 with WinSock2, so comparing Layout cannot tell the two apart.
        /// </summary>
        Linux = 1
    }
}
