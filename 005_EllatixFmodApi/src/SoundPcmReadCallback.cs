using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// User callback for reading.
/// </summary>
/// <param name="sound">The Sound object to operate on.</param>
/// <param name="data">Pointer to a buffer of what is to be read</param>
/// <param name="dataLen">Length in bytes of the chunk of data to be read.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result SoundPcmReadCallback(
    Sound sound,
    nint data,
    uint dataLen
);
