/*
 * Cdecl callback mapping a double and a user pointer to a double.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImPlotApi;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate double ImPlotTransform(double value, void* user_data);
