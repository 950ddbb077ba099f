/*
 * Cdecl callback mapping an index and a user pointer to a double2.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.ImPlotApi;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate double2 ImPlotGetter(int idx, void* user_data);
