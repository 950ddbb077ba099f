using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Executed once per System::Update on the mix thread.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>Result indicating whether the update was successful.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputUpdateCallback(
    OutputState* outputState
);
