/*
 * Native free callback that sits beside Alloc in OutputState, taking the pointer plus the caller's
 * file name and line.
 */
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void OutputFreeFunc(
    nint ptr,
    byte* file,
    int line
);
