using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Output plugin callback. The 3D position and priority for a 3D object between alloc and free.
///
/// An FMOD output plugin which supports the 3D API (FMOD_OUTPUT_METHOD_3D) must also support this callback.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="object3d">Handle for 3D object previously used in object3d callbacks.</param>
/// <param name="info">Structure for passing 3D information to the output.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputObject3dUpdateCallback(
    OutputState* outputState,
    nint object3d,
    OutputObject3dInfo* info
);
