using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Called when command replay is about to advance to the next frame.
/// </summary>
/// <param name="replay">Pointer to the CommandReplay that is executing the command.</param>
/// <param name="commandIndex">Index of the command that advanced the frame.</param>
/// <param name="currentTime">Current playback time of the command replay.</param>
/// <param name="userData">User data set with CommandReplay::setUserData.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result CommandReplayFrameCallback(
    CommandReplay replay,
    int commandIndex,
    float currentTime,
    nint userData
);
