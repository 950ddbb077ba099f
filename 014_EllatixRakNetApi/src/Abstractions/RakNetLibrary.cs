using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi.Abstractions;

public static partial class RakNetLibrary
{
    /// <summary>
    /// Each call makes a new native peer; dispose it once done.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static partial RakPeerInstance CreateInstance();
}
