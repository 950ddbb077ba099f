using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Real = System.Single;
using Ellatix.ImGuiApi;
using System.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImPlotApi;

public unsafe abstract partial class ImPlot
{
    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<float> xs, System.ReadOnlySpan<float> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        // The spans stay pinned only until this block ends, so their addresses are valid for the
        // native call and nowhere else. An empty span pins to a null pointer, which is then passed
        // with a count of 0.
        fixed (float* ysPtr = &ys.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The point count comes from xs alone. ys must hold at least xs.Length elements
            // because its own length is never compared with it.
            PInvoke.PlotStairs_1_float(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<double> xs, Ptr<double> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        // Nothing here pins xs or ys. The caller must keep both buffers allocated and unmoved, and
        // holding count elements at the given stride, until this call returns.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_double(labelIdPtr, (double*)xs, (double*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<double> xs, System.ReadOnlySpan<double> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (double* ysPtr = &ys.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Stride is in bytes and defaults to sizeof(double), which means densely packed
            // values. Any other stride changes how far apart successive points are read.
            PInvoke.PlotStairs_1_double(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        // Offset sets which element is read first and wraps modulo count. With count 5 and offset
        // 2, points are read at indices 2, 3, 4, 0, 1, which lets a ring buffer be drawn without
        // reordering it.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_sbyte(labelIdPtr, (sbyte*)xs, (sbyte*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<sbyte> xs, System.ReadOnlySpan<sbyte> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        fixed (sbyte* ysPtr = &ys.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_sbyte(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        // For interleaved x,y byte pairs, point xs at the first byte and ys at the second and pass
        // stride 2. Each point is then read 2 bytes after the previous one.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_byte(labelIdPtr, (byte*)xs, (byte*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<byte> xs, System.ReadOnlySpan<byte> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* ysPtr = &ys.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_byte(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<short> xs, Ptr<short> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        // The default stride of 2 equals sizeof(short). Interleaved x,y pairs of shorts need
        // stride 4, with ys starting 2 bytes after xs.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_short(labelIdPtr, (short*)xs, (short*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<short> xs, System.ReadOnlySpan<short> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (short* ysPtr = &ys.GetPinnableReference())
        fixed (short* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_short(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_ushort(labelIdPtr, (ushort*)xs, (ushort*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<ushort> xs, System.ReadOnlySpan<ushort> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (ushort* ysPtr = &ys.GetPinnableReference())
        fixed (ushort* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_ushort(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        // With stride 4 and count n, the reads reach up to byte 4 * (n - 1) past each base
        // pointer. Both buffers must extend at least that far plus one element.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_int(labelIdPtr, (int*)xs, (int*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<int> xs, System.ReadOnlySpan<int> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (int* ysPtr = &ys.GetPinnableReference())
        fixed (int* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_int(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_uint(labelIdPtr, (uint*)xs, (uint*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<uint> xs, System.ReadOnlySpan<uint> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (uint* ysPtr = &ys.GetPinnableReference())
        fixed (uint* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_uint(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<long> xs, Ptr<long> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        // The native engine plots in double, so long values whose magnitude exceeds 2^53 may not
        // map to distinct positions.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_long(labelIdPtr, (long*)xs, (long*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<long> xs, System.ReadOnlySpan<long> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (long* ysPtr = &ys.GetPinnableReference())
        fixed (long* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_long(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        // ulong values above 2^53 lose the same precision once plotted as double.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotStairs_1_ulong(labelIdPtr, (ulong*)xs, (ulong*)ys, count, flags, offset, stride);
    }

    /// <summary>
    /// Plots a stairstep graph. The y value is continued constantly from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].
    /// </summary>
    public static void PlotStairs(ImString labelId, System.ReadOnlySpan<ulong> xs, System.ReadOnlySpan<ulong> ys, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (ulong* ysPtr = &ys.GetPinnableReference())
        fixed (ulong* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairs_1_ulong(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Points come from getter rather than from arrays. It is invoked for indices 0 to count - 1
    /// during this call. Because the getter maps each index itself, there is no offset or stride
    /// here.
    /// </summary>
    public static void PlotStairsG(ImString labelId, ImPlotGetter getter, Ptr data, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None)
    {
        // data is handed to getter unchanged as an opaque pointer. Its layout is whatever getter
        // expects.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotStairsG(labelIdPtr, Marshal.GetFunctionPointerForDelegate<ImPlotGetter>(getter), (void*)data, count, flags);
            System.GC.KeepAlive(getter);
        }
    }
}
