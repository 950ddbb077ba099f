/*
 * Cdecl callback taking a double, a byte buffer, its size and a user pointer, returning int.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImPlotApi;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int ImPlotFormatter(double value, byte* buff, int size, void* user_data);
