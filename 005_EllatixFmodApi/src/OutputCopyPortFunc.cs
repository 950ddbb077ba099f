/*
 * Signature for pushing a raw mixer buffer to the port whose id OpenPort wrote through its portId
 * pointer.
 */
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputCopyPortFunc(
    OutputState* outputState,
    int portId,
    nint buffer,
    uint length
);
