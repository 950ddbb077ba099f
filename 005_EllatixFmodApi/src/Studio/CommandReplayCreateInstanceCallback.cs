using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Called when an event is about to be created.
///
/// Return an instance if you would like to create the event yourself, return FMOD_OK but do not set instance to leave it to the default behavior of creating a new instance of the event in the replay. Alternatively you may return an error code to cause this CommandReplay::createInstance command to fail with the same error.
/// If this callback is not set then an instance of the event will be created with _EventDescription::createInstance_.
/// </summary>
/// <param name="replay">Pointer to the CommandReplay that is executing the command.</param>
/// <param name="commandIndex">Index of the CommandReplay::createInstance command.</param>
/// <param name="eventDescription">EventDescription of the instance about to be created.</param>
/// <param name="instance">Pointer to receive an EventInstance pointer.</param>
/// <param name="userData">User data set with CommandReplay::setUserData.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CommandReplayCreateInstanceCallback(
    CommandReplay replay,
    int commandIndex,
    EventDescription eventDescription,
    EventInstance* instance,
    nint userData
);
