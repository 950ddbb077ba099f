using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Free resources allocated by FmodOutputOpenPortCallback.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="portId">Unique identifier for the output port.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputClosePortCallback(
    OutputState* outputState,
    int portId
);
