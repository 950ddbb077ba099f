using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Forces the output state to become active in the system.
///
/// The user may allocate memory here.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputStartCallback(
    OutputState* outputState
);
