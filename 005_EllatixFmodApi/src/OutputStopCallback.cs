using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Stops sound engine from being active.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputStopCallback(
    OutputState* outputState
);
