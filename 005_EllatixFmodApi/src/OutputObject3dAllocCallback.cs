using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Output plugin callback. A device has been allocated for 3D information.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="object3d">Handle for 3D object that can be used in other object3d callbacks.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputObject3dAllocCallback(
    OutputState* outputState,
    nint* object3d
);
