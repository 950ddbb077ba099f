using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Inform output when the hardware device list has changed.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputDeviceListChangedCallback(
    OutputState* outputState
);
