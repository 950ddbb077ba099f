using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Maximum number of 3D objects for output.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="maxHardwareobjects">Maximum number of 3D objects for output.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputObject3dGetInfoCallback(
    OutputState* outputState,
    int* maxHardwareobjects
);
