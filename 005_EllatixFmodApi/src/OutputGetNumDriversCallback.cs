using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Return the number of devices available for enumeration.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="numDrivers">Number of audio devices/drivers present.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputGetNumDriversCallback(
    OutputState* outputState,
    int* numDrivers
);
