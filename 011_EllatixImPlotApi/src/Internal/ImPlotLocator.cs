/*
 * Cdecl callback receiving ticker and range pointers, a pixel extent, the vertical Bool8, and a
 * formatter passed as a raw nint with its data.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.ImPlotApi.Internal;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void ImPlotLocator(ImPlotTicker* ticker, ImPlotRange* range, float pixels, Bool8 vertical, nint formatter, void* formatter_data);
