using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Event callback for all types that specify FMOD_STUDIO_EVENT_CALLBACK_TYPE.
/// </summary>
/// <param name="type">Type of this callback.</param>
/// <param name="eventDescription">Event that generated the callback.</param>
/// <param name="parameters">Callback data, varies depending on type. Refer to FMOD_STUDIO_EVENT_CALLBACK_TYPE.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result EventCallback(
    EventCallbackType type,
    EventInstance eventDescription,
    nint parameters
);
