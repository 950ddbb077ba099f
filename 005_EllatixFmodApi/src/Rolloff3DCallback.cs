using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <param name="channelControl">The Channel or ChannelGroup object to operate on.</param>
/// <param name="distance">Distance from the listener in units, where 0.0 = min distance, 1.0 = max distance.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate float Rolloff3dCallback(
    ChannelControl channelControl,
    float distance
);
