using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Informs FMOD to tell the user to reset the output.
/// This callback must be called from the mix thread.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputRequestResetFunc(
    OutputState* outputState
);
