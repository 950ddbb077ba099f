using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Return opaque handle for advanced programmers that want to bypass fmod.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="handle">Opaque handle.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputGetHandleCallback(
    OutputState* outputState,
    nint* handle
);
