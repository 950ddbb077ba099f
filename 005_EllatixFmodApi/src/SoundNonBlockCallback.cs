using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Used by Sound::lock to perform thread safe commands
/// </summary>
/// <param name="sound">The Sound object to operate on.</param>
/// <param name="result">The FMOD_RESULT enum to operate on.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result SoundNonBlockCallback(
    Sound sound,
    Result result
);
