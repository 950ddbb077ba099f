using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// This callback should free all memory allocated in FmodOutputInitCallback and release the hardware.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputCloseCallback(
    OutputState* outputState
);
