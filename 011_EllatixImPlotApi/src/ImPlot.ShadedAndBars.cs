/*
 * Wraps native ImPlot shaded-region and bar-plotting calls for many numeric element types, pinning
 * managed inputs and passing them to PInvoke. Most element types get a pair of overloads. The
 * Ptr<T> form takes an explicit count and pins only the label, so the caller must keep the data
 * memory in place. The ReadOnlySpan<T> form pins every span for the call and takes the count from
 * the length of xs or values. No state is kept between calls: each overload makes one native call
 * inside a fixed block, so the pinned addresses are valid only until that call returns.
 * PlotShadedG instead passes two function pointers made from delegates, which are kept alive until
 * the call returns.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Pointers;

namespace Ellatix.ImPlotApi;

public abstract partial class ImPlot
{
    /// <summary>
    /// Shades the area between ys and the horizontal line at yref, for long data read through raw
    /// pointers. The count is passed on as given and is not checked against the memory behind xs or
    /// ys. The default stride, sizeof(ulong), is 8 bytes, the same as sizeof(long), so consecutive
    /// longs are read back to back.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<long> xs, 
        Ptr<long> ys, 
        int count,
        double yref = 0.0f, 
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ulong)) 
    {
        // Only the label is pinned here, because xs and ys are not managed references. The memory
        // they point to must stay valid and unmoved until the native call returns. The pin covers
        // the first byte of the label, from ImString.GetPinnableReference, which gives native code
        // a stable pointer to the label bytes.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The explicit casts turn each Ptr<long> into the long* the native signature expects.
            // yref is a double, so the 0.0f default widens to exactly 0.0.
            PInvoke.PlotShaded_1_long(labelIdPtr, (long*) xs, (long*) ys, count, yref, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form of the long overload above. The count comes from xs.Length alone and ys.Length is
    /// never read, so the caller must keep ys at least as long as xs.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<long> xs, 
        ReadOnlySpan<long> ys, 
        double yref = 0.0f, 
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ulong))
    {
        // Pinning each span stops the garbage collector from moving the backing memory while
        // native code reads it. An empty span gives a null pointer here, and for xs that pairs
        // with a count of 0.
        fixed (long* ysPtr = &ys.GetPinnableReference())
        fixed (long* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Example: xs and ys of 100 longs each, with the default 8-byte stride, send count 100
            // and a tightly packed read. Offset and stride are passed through unchanged.
            PInvoke.PlotShaded_1_long(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Same shape as the long pointer overload, but for unsigned 64-bit data routed to the ulong
    /// native entry point. The caller owns the pointed-to memory and its lifetime.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<ulong> xs, 
        Ptr<ulong> ys, 
        int count,
        double yref = 0.0f, 
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ulong)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Count, yref, flags, offset and stride go to the native call exactly as received.
            // Nothing is validated on the managed side, so every range rule is left to the native
            // side.
            PInvoke.PlotShaded_1_ulong(labelIdPtr, (ulong*) xs, (ulong*) ys, count, yref, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for ulong data. xs.Length sets the point count, so with 3 elements in xs and 5 in
    /// ys, native code is given count 3.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<ulong> xs, 
        ReadOnlySpan<ulong> ys, 
        double yref = 0.0f, 
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ulong))
    {
        // The order of the fixed statements does not matter. All three pins last until the shared
        // block closes, which happens after the native call.
        fixed (ulong* ysPtr = &ys.GetPinnableReference())
        fixed (ulong* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_1_ulong(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }
        
    /// <summary>
    /// Fills the region between two curves, ys1 and ys2, both sampled at the same xs, for float
    /// data behind raw pointers. There is no yref parameter, because the second series gives the
    /// other edge.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<float> xs, 
        Ptr<float> ys1, 
        Ptr<float> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(float)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The default stride of 4 bytes equals sizeof(float), which reads a tightly packed
            // array. A caller reading every other float of an interleaved buffer would pass 8
            // instead.
            PInvoke.PlotShaded_2_float(labelIdPtr, (float*) xs, (float*) ys1, (float*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for float. xs, ys1 and ys2 are pinned together, and xs.Length is the count for all
    /// three series, so ys1 and ys2 need at least that many elements.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<float> xs, 
        ReadOnlySpan<float> ys1, 
        ReadOnlySpan<float> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(float))
    {
        fixed (float* ys2Ptr = &ys2.GetPinnableReference())
        fixed (float* ys1Ptr = &ys1.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Example: three spans of 50 floats, with offset 0 and stride 4, send count 50 and
            // three pointers to their first elements.
            PInvoke.PlotShaded_2_float(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Double version of the two-curve pointer overload. The default stride is 8 bytes, one double.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<double> xs, 
        Ptr<double> ys1, 
        Ptr<double> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(double)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // flags is an ImPlotShadedFlags value passed straight through. The None default adds
            // no options.
            PInvoke.PlotShaded_2_double(labelIdPtr, (double*) xs, (double*) ys1, (double*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for two double curves. Pinning lets a managed double[] reach native code in place,
    /// without copying it to unmanaged memory first.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<double> xs, 
        ReadOnlySpan<double> ys1, 
        ReadOnlySpan<double> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(double))
    {
        fixed (double* ys2Ptr = &ys2.GetPinnableReference())
        fixed (double* ys1Ptr = &ys1.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Only xs.Length feeds the count here. Trimming xs with Slice is enough to plot a
            // prefix of all three series.
            PInvoke.PlotShaded_2_double(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// sbyte version: each value is one signed byte from -128 to 127, and the default 1-byte stride
    /// reads consecutive bytes.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<sbyte> xs, 
        Ptr<sbyte> ys1, 
        Ptr<sbyte> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(sbyte)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_sbyte(labelIdPtr, (sbyte*) xs, (sbyte*) ys1, (sbyte*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for sbyte. A span over 10 sbytes gives count 10 with stride 1.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<sbyte> xs, 
        ReadOnlySpan<sbyte> ys1, 
        ReadOnlySpan<sbyte> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(sbyte))
    {
        fixed (sbyte* ys2Ptr = &ys2.GetPinnableReference())
        fixed (sbyte* ys1Ptr = &ys1.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_sbyte(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// byte version, for values 0 to 255. The label pointer and the data pointers all have type
    /// byte*, so only the argument order keeps them apart in the call.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<byte> xs, 
        Ptr<byte> ys1, 
        Ptr<byte> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(byte)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // labelIdPtr, xs, ys1 and ys2 are all byte* here, so swapping any two would still
            // compile. Keep this order in line with the native signature.
            PInvoke.PlotShaded_2_byte(labelIdPtr, (byte*) xs, (byte*) ys1, (byte*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for byte data. The four fixed pointers below all share type byte*, so only their
    /// names tell the label from the data.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<byte> xs, 
        ReadOnlySpan<byte> ys1, 
        ReadOnlySpan<byte> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(byte))
    {
        fixed (byte* ys2Ptr = &ys2.GetPinnableReference())
        fixed (byte* ys1Ptr = &ys1.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_byte(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// short version: 16-bit signed values, with a default stride of 2 bytes.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<short> xs, 
        Ptr<short> ys1, 
        Ptr<short> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(short)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Example: with x, y1, y2 stored as interleaved short triples, the three pointers
            // would start one element apart and use stride 6.
            PInvoke.PlotShaded_2_short(labelIdPtr, (short*) xs, (short*) ys1, (short*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for short. Count comes from xs.Length, as in the other span overloads.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<short> xs, 
        ReadOnlySpan<short> ys1, 
        ReadOnlySpan<short> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(short))
    {
        fixed (short* ys2Ptr = &ys2.GetPinnableReference())
        fixed (short* ys1Ptr = &ys1.GetPinnableReference())
        fixed (short* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_short(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// ushort version, for values 0 to 65535, with a default stride of 2 bytes.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<ushort> xs, 
        Ptr<ushort> ys1, 
        Ptr<ushort> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ushort)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_ushort(labelIdPtr, (ushort*) xs, (ushort*) ys1, (ushort*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for ushort. All three spans are pinned for the single native call and released
    /// when the block closes.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<ushort> xs, 
        ReadOnlySpan<ushort> ys1, 
        ReadOnlySpan<ushort> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ushort))
    {
        fixed (ushort* ys2Ptr = &ys2.GetPinnableReference())
        fixed (ushort* ys1Ptr = &ys1.GetPinnableReference())
        fixed (ushort* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_ushort(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// int version, with a default stride of 4 bytes. The Ptr&lt;int&gt; arguments are not pinned,
    /// unlike the label.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<int> xs, 
        Ptr<int> ys1, 
        Ptr<int> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(int)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_int(labelIdPtr, (int*) xs, (int*) ys1, (int*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for int. A span of 1,000 ints gives count 1000, and the pinned pointers stay fixed
    /// until the call returns.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<int> xs, 
        ReadOnlySpan<int> ys1, 
        ReadOnlySpan<int> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(int))
    {
        fixed (int* ys2Ptr = &ys2.GetPinnableReference())
        fixed (int* ys1Ptr = &ys1.GetPinnableReference())
        fixed (int* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_int(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// uint version, with a default stride of 4 bytes, sizeof(uint).
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<uint> xs, 
        Ptr<uint> ys1, 
        Ptr<uint> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(uint)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_uint(labelIdPtr, (uint*) xs, (uint*) ys1, (uint*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for uint. ys1 and ys2 are expected to be at least as long as xs.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<uint> xs, 
        ReadOnlySpan<uint> ys1, 
        ReadOnlySpan<uint> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(uint))
    {
        fixed (uint* ys2Ptr = &ys2.GetPinnableReference())
        fixed (uint* ys1Ptr = &ys1.GetPinnableReference())
        fixed (uint* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_uint(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// long two-curve version. The default stride here is sizeof(long), also 8 bytes.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<long> xs, 
        Ptr<long> ys1, 
        Ptr<long> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(long)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_long(labelIdPtr, (long*) xs, (long*) ys1, (long*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for long two-curve data, with count taken from xs.Length.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<long> xs, 
        ReadOnlySpan<long> ys1, 
        ReadOnlySpan<long> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(long))
    {
        fixed (long* ys2Ptr = &ys2.GetPinnableReference())
        fixed (long* ys1Ptr = &ys1.GetPinnableReference())
        fixed (long* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_long(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// ulong two-curve version over raw pointers, with a default stride of 8 bytes.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        Ptr<ulong> xs, 
        Ptr<ulong> ys1, 
        Ptr<ulong> ys2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ulong)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_ulong(labelIdPtr, (ulong*) xs, (ulong*) ys1, (ulong*) ys2, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for ulong: xs, ys1 and ys2 are pinned together.
    /// </summary>
    public static unsafe void PlotShaded(
        ImString labelId, 
        ReadOnlySpan<ulong> xs, 
        ReadOnlySpan<ulong> ys1, 
        ReadOnlySpan<ulong> ys2,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None,
        int offset = 0,
        int stride = sizeof(ulong))
    {
        fixed (ulong* ys2Ptr = &ys2.GetPinnableReference())
        fixed (ulong* ys1Ptr = &ys1.GetPinnableReference())
        fixed (ulong* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_2_ulong(labelIdPtr, xsPtr, ys1Ptr, ys2Ptr, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Shades between two curves whose points come from callbacks rather than arrays. Each getter
    /// becomes a native function pointer, passed together with its own data pointer, and count is
    /// passed on unchanged.
    /// </summary>
    public static unsafe void PlotShadedG(
        ImString labelId, 
        ImPlotGetter getter1, Ptr data1, 
        ImPlotGetter getter2, Ptr data2, 
        int count,
        ImPlotShadedFlags flags = ImPlotShadedFlags.None) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // GetFunctionPointerForDelegate makes a native-callable thunk for each delegate, and
            // the thunk stays usable only while that delegate object is alive. data1 and data2 are
            // cast to void* and passed on without being pinned or read here.
            PInvoke.PlotShadedG(labelIdPtr, 
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(getter1), (void*) data1,
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(getter2), (void*) data2,
                count, 
                flags);
            // The KeepAlive calls come after the native call so the garbage collector cannot
            // reclaim getter1 or getter2 while native code may still call them. Without these
            // calls, nothing would reference the delegates once their function pointers were
            // taken, and a collection during the call could leave native code calling freed
            // thunks.
            GC.KeepAlive(getter1);
            // Both getters need this, because either one could be the delegate that gets
            // collected.
            GC.KeepAlive(getter2);
        }
    }
    
    /// <summary>
    /// Draws one bar per value, for float data behind a raw pointer. No x values are passed:
    /// barSize and shift are the only placement inputs given to native code.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<float> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(float)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Count, barSize, shift, flags, offset and stride go straight to the native call, with
            // no checks on the managed side.
            PInvoke.PlotBars_0_float(labelIdPtr, (float*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for float bars. A span of 12 floats gives count 12 with stride 4.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<float> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(float))
    {
        fixed (float* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_float(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// double bars over a raw pointer, with a default stride of 8 bytes.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<double> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(double)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_double(labelIdPtr, (double*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for double bars. The values are pinned, not copied, for the duration of the call.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<double> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(double))
    {
        fixed (double* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_double(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// sbyte bars, one signed byte per value, with a default stride of 1.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<sbyte> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(sbyte)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_sbyte(labelIdPtr, (sbyte*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for sbyte bars, with count taken from values.Length.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<sbyte> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(sbyte))
    {
        fixed (sbyte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_sbyte(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// byte bars. The label pointer and the values pointer are both byte*, so only their order in
    /// the call keeps them apart.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<byte> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(byte)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_byte(labelIdPtr, (byte*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for byte bars. Both fixed pointers below are byte*, the label and the data alike.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<byte> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(byte))
    {
        fixed (byte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_byte(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// short bars, with a default stride of 2 bytes.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<short> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(short)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_short(labelIdPtr, (short*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for short bars. An empty span passes a null pointer with count 0.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<short> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(short))
    {
        fixed (short* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_short(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// ushort bars, with a default stride of 2 bytes, sizeof(ushort).
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<ushort> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(ushort)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_ushort(labelIdPtr, (ushort*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for ushort bars, pinned for the single native call.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<ushort> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(ushort))
    {
        fixed (ushort* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_ushort(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// int bars over a raw pointer, with a default stride of 4 bytes.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<int> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(int)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_int(labelIdPtr, (int*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for int bars. Example: 7 ints give count 7 and stride 4.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<int> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(int))
    {
        fixed (int* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_int(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// uint bars, with a default stride of 4 bytes.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<uint> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(uint)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_uint(labelIdPtr, (uint*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for uint bars, with count taken from values.Length.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<uint> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(uint))
    {
        fixed (uint* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_uint(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// long bars over a raw pointer, with a default stride of 8 bytes.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<long> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(long)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_long(labelIdPtr, (long*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for long bars.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<long> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(long))
    {
        fixed (long* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_long(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// ulong bars, with a default stride of 8 bytes, sizeof(ulong).
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<ulong> values,
        int count,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(ulong)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_ulong(labelIdPtr, (ulong*) values, count, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for ulong bars, which pins the values and the label.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<ulong> values,
        double barSize = 0.67,
        double shift = 0,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(ulong))
    {
        fixed (ulong* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_0_ulong(labelIdPtr, valuesPtr, values.Length, barSize, shift, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Bars at explicit positions: xs gives where each bar sits and ys gives its value. barSize has
    /// no default here, and there is no shift parameter.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<float> xs, 
        Ptr<float> ys,
        int count,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(float)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_float(labelIdPtr, (float*) xs, (float*) ys, count, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for float bars at explicit positions. The count comes from xs.Length, so ys needs
    /// at least that many elements.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<float> xs, 
        ReadOnlySpan<float> ys,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(float))
    {
        fixed (float* ysPtr = &ys.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_float(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// double bars at explicit positions over raw pointers, with a default stride of 8 bytes.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<double> xs, 
        Ptr<double> ys,
        int count,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(double)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_double(labelIdPtr, (double*) xs, (double*) ys, count, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for double bars at explicit positions. xs and ys are pinned together for the call.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<double> xs, 
        ReadOnlySpan<double> ys,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(double))
    {
        fixed (double* ysPtr = &ys.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_double(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// sbyte bars at explicit positions, with a default stride of 1 byte.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<sbyte> xs, 
        Ptr<sbyte> ys,
        int count,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(sbyte)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_sbyte(labelIdPtr, (sbyte*) xs, (sbyte*) ys, count, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for sbyte position/value pairs, with count taken from xs.Length.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<sbyte> xs, 
        ReadOnlySpan<sbyte> ys,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(sbyte))
    {
        fixed (sbyte* ysPtr = &ys.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_sbyte(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// byte bars at explicit positions. Label, xs and ys are all byte*, so argument order is the
    /// only guard against mixing them up.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<byte> xs, 
        Ptr<byte> ys,
        int count,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(byte)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_byte(labelIdPtr, (byte*) xs, (byte*) ys, count, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// Span form for byte position/value pairs. All three fixed pointers share type byte*.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        ReadOnlySpan<byte> xs, 
        ReadOnlySpan<byte> ys,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(byte))
    {
        fixed (byte* ysPtr = &ys.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_byte(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// short bars at explicit positions over raw pointers, with a default stride of 2 bytes. The
    /// caller keeps xs and ys valid through the call.
    /// </summary>
    public static unsafe void PlotBars(
        ImString labelId, 
        Ptr<short> xs, 
        Ptr<short> ys,
        int count,
        double barSize,
        ImPlotBarsFlags flags = ImPlotBarsFlags.None,
        int offset = 0,
        int stride = sizeof(short)) 
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotBars_1_short(labelIdPtr, (short*) xs, (short*) ys, count, barSize, flags, offset, stride);
        }
    }
}
