using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// User callback for seeking.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result SoundPcmSetPosCallback(
    Sound sound,
    int subSound,
    uint position,
    TimeUnit postYpe
);
