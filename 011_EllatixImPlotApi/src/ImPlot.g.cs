using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;
using Ellatix.ImPlotApi;

namespace Ellatix.ImPlotApi;

public abstract unsafe partial class ImPlot
{
    public static void PlotScatter(ImString labelId, ReadOnlySpan<double> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (double* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_double(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<sbyte> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_sbyte(labelIdPtr, (sbyte*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<sbyte> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (sbyte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_sbyte(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<byte> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_byte(labelIdPtr, (byte*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<byte> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_byte(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<short> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_short(labelIdPtr, (short*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<short> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (short* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_short(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<ushort> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_ushort(labelIdPtr, (ushort*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<ushort> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (ushort* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_ushort(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<int> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_int(labelIdPtr, (int*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<int> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (int* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_int(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<uint> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_uint(labelIdPtr, (uint*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<uint> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (uint* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_uint(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<long> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_long(labelIdPtr, (long*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<long> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (long* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_long(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<ulong> values, int count, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_ulong(labelIdPtr, (ulong*)values, count, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<ulong> values, double xscale = 1, double xstart = 0, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (ulong* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_0_ulong(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<float> xs, Ptr<float> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_float(labelIdPtr, (float*)xs, (float*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<float> xs, ReadOnlySpan<float> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (float* ysPtr = &ys.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_float(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<double> xs, Ptr<double> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_double(labelIdPtr, (double*)xs, (double*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<double> xs, ReadOnlySpan<double> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (double* ysPtr = &ys.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_double(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_sbyte(labelIdPtr, (sbyte*)xs, (sbyte*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<sbyte> xs, ReadOnlySpan<sbyte> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (sbyte* ysPtr = &ys.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_sbyte(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_byte(labelIdPtr, (byte*)xs, (byte*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<byte> xs, ReadOnlySpan<byte> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* ysPtr = &ys.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_byte(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<short> xs, Ptr<short> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_short(labelIdPtr, (short*)xs, (short*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<short> xs, ReadOnlySpan<short> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (short* ysPtr = &ys.GetPinnableReference())
        fixed (short* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_short(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_ushort(labelIdPtr, (ushort*)xs, (ushort*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<ushort> xs, ReadOnlySpan<ushort> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 2)
    {
        fixed (ushort* ysPtr = &ys.GetPinnableReference())
        fixed (ushort* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_ushort(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_int(labelIdPtr, (int*)xs, (int*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<int> xs, ReadOnlySpan<int> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (int* ysPtr = &ys.GetPinnableReference())
        fixed (int* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_int(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_uint(labelIdPtr, (uint*)xs, (uint*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<uint> xs, ReadOnlySpan<uint> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 4)
    {
        fixed (uint* ysPtr = &ys.GetPinnableReference())
        fixed (uint* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_uint(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<long> xs, Ptr<long> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_long(labelIdPtr, (long*)xs, (long*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<long> xs, ReadOnlySpan<long> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (long* ysPtr = &ys.GetPinnableReference())
        fixed (long* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_long(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_ulong(labelIdPtr, (ulong*)xs, (ulong*)ys, count, flags, offset, stride);
    }

    public static void PlotScatter(ImString labelId, ReadOnlySpan<ulong> xs, ReadOnlySpan<ulong> ys, ImPlotScatterFlags flags = ImPlotScatterFlags.None, int offset = 0, int stride = 8)
    {
        fixed (ulong* ysPtr = &ys.GetPinnableReference())
        fixed (ulong* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotScatter_1_ulong(labelIdPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots a standard 2D scatter plot. Default marker is <see cref="ImPlotMarker.Circle"/>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="getter">Function that accepts the following arguments <c>(void* data, int idx)</c> and returns an <see cref="ImPlotPoint"/>.</param>
    /// <param name="data">Passed as the first argument to getter function.</param>
    /// <param name="count">Number of points that will be read.</param>
    /// <param name="flags">Optional per-item flags for this point bin.</param>
    public static void PlotScatterG(ImString labelId, ImPlotGetter getter, Ptr data, int count, ImPlotScatterFlags flags = ImPlotScatterFlags.None)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotScatterG(labelIdPtr, Marshal.GetFunctionPointerForDelegate(getter), (void*)data, count, flags);
            GC.KeepAlive(getter);
        }
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<float> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (float* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_float(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="float" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<float> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_float(labelIdPtr, (float*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<double> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (double* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_double(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="double" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<double> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_double(labelIdPtr, (double*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<sbyte> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        fixed (sbyte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_sbyte(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="sbyte" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<sbyte> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_sbyte(labelIdPtr, (sbyte*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<byte> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_byte(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="byte" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<byte> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_byte(labelIdPtr, (byte*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<short> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (short* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_short(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="short" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<short> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_short(labelIdPtr, (short*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<ushort> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (ushort* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_ushort(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="ushort" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<ushort> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 2)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_ushort(labelIdPtr, (ushort*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<int> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (int* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_int(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="int" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<int> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_int(labelIdPtr, (int*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<uint> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (uint* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_uint(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="uint" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<uint> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_uint(labelIdPtr, (uint*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<long> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (long* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_long(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="long" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<long> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_long(labelIdPtr, (long*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Span of values to read.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, ReadOnlySpan<ulong> values, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (ulong* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_ulong(labelIdPtr, valuesPtr, values.Length, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [<c>x[i]</c>, <c>x[i+1]</c>) has the value <c>y[i]</c>.</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="values">Pointer to <paramref name="count"/> contiguous values of type <see langword="ulong" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="values"/> pointer.</param>
    /// <param name="xscale">X axis scaling/step.</param>
    /// <param name="xstart">X axis starting/minimum value.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<ulong> values, int count, double xscale = 1, double xstart = 0, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 8)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_0_ulong(labelIdPtr, (ulong*)values, count, xscale, xstart, flags, offset, stride);
    }

    /// <summary>Plots a a stair-step graph. The y value is continued constantly to the right from every x position, i.e. the interval [x[i], x[i+1]) has the value y[i].</summary>
    /// <param name="labelId">Title ID of the plot.</param>
    /// <param name="xs">Pointer to a contiguous buffer of x values of type <see langword="float" />.</param>
    /// <param name="ys">Pointer to a contiguous buffer of y values of type <see langword="float" />.</param>
    /// <param name="count">Number of values to read from the <paramref name="xs"/> and <paramref name="ys"/> pointer.</param>
    /// <param name="flags">Optional flags.</param>
    /// <param name="offset">Offset into data array.</param>
    /// <param name="stride">Stride (in bytes) between data.</param>
    public static void PlotStairs(ImString labelId, Ptr<float> xs, Ptr<float> ys, int count, ImPlotStairsFlags flags = ImPlotStairsFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        PInvoke.PlotStairs_1_float(labelIdPtr, (float*)xs, (float*)ys, count, flags, offset, stride);
    }
}
