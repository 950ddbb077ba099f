using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Memory alloc callback.
/// </summary>
/// <param name="size">Memory block size.</param>
/// <param name="align">Required alignment.</param>
/// <param name="file">Null terminated string for file name of caller, provided for debugging purpose.</param>
/// <param name="line">Integer for line number of caller, provided for debugging purpose.</param>
/// <returns>Pointer to the allocated memory (user-based).</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint OutputAllocFunc(
    uint size,
    uint align,
    byte* file,
    int line
);
