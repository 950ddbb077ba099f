using System.Runtime.CompilerServices;
using Real = System.Single;
using Ellatix.ImGuiApi;
using System.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImPlotApi;

public unsafe abstract partial class ImPlot
{
    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<float> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // In the single-array form, the x of value i is xstart + i * xscale. With xstart 10 and
        // xscale 0.5, value 4 sits at x = 12. With xscale 0, every point lands at xstart and the
        // fill has no width. The fill spans from each value to yref, and the default 0 shades
        // against the line y = 0.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_float(labelIdPtr, (float*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<float> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // The pin lasts only for this block. An empty span yields a null pointer together with a
        // count of 0.
        fixed (float* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Every element becomes one point because the count is values.Length. Its x comes only
            // from its index, xstart and xscale.
            PInvoke.PlotShaded_0_float(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<double> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        // The caller owns this buffer and must keep it valid for count elements at the given
        // stride until the call returns. Nothing is pinned here.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_double(labelIdPtr, (double*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<double> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        fixed (double* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // yref is a double for every element type. A fractional reference such as 0.5
            // therefore works even when the values are integers.
            PInvoke.PlotShaded_0_double(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<sbyte> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        // Offset wraps modulo count. With count 4 and offset 1, values are read in the order 1, 2,
        // 3, 0, but x positions still follow the drawing order i = 0 to 3.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_sbyte(labelIdPtr, (sbyte*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<sbyte> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        fixed (sbyte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The default stride of 1 is sizeof(sbyte). A larger stride skips bytes between
            // samples, so stride 3 reads every third byte.
            PInvoke.PlotShaded_0_sbyte(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<byte> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        // Byte values lie in 0 to 255, so with the default yref of 0 every region sits on or above
        // the reference line.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_byte(labelIdPtr, (byte*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<byte> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_0_byte(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<short> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        // Shorts below yref shade the region beneath the reference and those above shade the
        // region over it. A series that crosses yref is filled on both sides.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_short(labelIdPtr, (short*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<short> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        fixed (short* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_0_short(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<ushort> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        // ushort values are never negative. A yref above the data fills the area from the values
        // up to the reference.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_ushort(labelIdPtr, (ushort*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<ushort> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        fixed (ushort* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_0_ushort(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<int> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // For int data laid out as records, pass the record size in bytes as stride. For example,
        // a record of two ints uses stride 8, with values pointing at the chosen field.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_int(labelIdPtr, (int*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<int> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        fixed (int* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The count is values.Length even when a non-default stride is given. The stride then
            // governs how far apart those count reads fall.
            PInvoke.PlotShaded_0_int(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<uint> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_uint(labelIdPtr, (uint*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<uint> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        fixed (uint* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_0_uint(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<long> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        // The native engine plots in double, so long values beyond 2^53 in magnitude may share a
        // position.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_long(labelIdPtr, (long*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<long> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        fixed (long* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_0_long(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<ulong> values, int count, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        // ulong values above 2^53 lose precision the same way once converted for plotting.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_0_ulong(labelIdPtr, (ulong*)values, count, yref, xscale, xstart, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between the values and a horizontal reference at yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<ulong> values, double yref = 0, double xscale = 1, double xstart = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        fixed (ulong* valuesPtr = &values.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_0_ulong(labelIdPtr, valuesPtr, values.Length, yref, xscale, xstart, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<float> xs, Ptr<float> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // In the two-array form, xs supplies each x directly, so there is no xscale or xstart.
        // yref still forms the other edge of the fill.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_float(labelIdPtr, (float*)xs, (float*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<float> xs, System.ReadOnlySpan<float> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // ys is pinned first and xs second. The order has no effect because both stay pinned for
        // the whole block.
        fixed (float* ysPtr = &ys.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The count is xs.Length only. ys must hold at least that many elements, since the
            // span lengths are never compared.
            PInvoke.PlotShaded_1_float(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<double> xs, Ptr<double> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        // The caller must keep xs and ys valid for count elements each until the call returns.
        // Nothing is pinned for them here.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_double(labelIdPtr, (double*)xs, (double*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<double> xs, System.ReadOnlySpan<double> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 8)
    {
        fixed (double* ysPtr = &ys.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // Stride and offset apply to xs and ys alike. Both arrays must share one layout, and
            // offset rotates them together so each x stays paired with its y.
            PInvoke.PlotShaded_1_double(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        // For interleaved x,y sbyte pairs, point xs at byte 0 and ys at byte 1 with stride 2.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_sbyte(labelIdPtr, (sbyte*)xs, (sbyte*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<sbyte> xs, System.ReadOnlySpan<sbyte> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        fixed (sbyte* ysPtr = &ys.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_1_sbyte(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        // Byte coordinates lie in 0 to 255. A yref outside that range still works because the
        // reference is a double.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_byte(labelIdPtr, (byte*)xs, (byte*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<byte> xs, System.ReadOnlySpan<byte> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 1)
    {
        fixed (byte* ysPtr = &ys.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_1_byte(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<short> xs, Ptr<short> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        // Interleaved short pairs need stride 4, with ys starting 2 bytes after xs.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_short(labelIdPtr, (short*)xs, (short*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<short> xs, System.ReadOnlySpan<short> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        fixed (short* ysPtr = &ys.GetPinnableReference())
        fixed (short* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // The count is xs.Length. A shorter ys span is not detected on this side.
            PInvoke.PlotShaded_1_short(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        // The default stride of 2 equals sizeof(ushort), meaning densely packed values in both
        // buffers.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_ushort(labelIdPtr, (ushort*)xs, (ushort*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<ushort> xs, System.ReadOnlySpan<ushort> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 2)
    {
        fixed (ushort* ysPtr = &ys.GetPinnableReference())
        fixed (ushort* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_1_ushort(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // Interleaved int pairs need stride 8. With count n, reads reach byte 8 * (n - 1) past
        // each base pointer.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_int(labelIdPtr, (int*)xs, (int*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<int> xs, System.ReadOnlySpan<int> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        fixed (int* ysPtr = &ys.GetPinnableReference())
        fixed (int* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            // As in the other span forms, an empty xs pins to null and passes a count of 0.
            PInvoke.PlotShaded_1_int(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        // uint values are never negative, so with the default yref of 0 the fill always lies on or
        // above the reference line.
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            PInvoke.PlotShaded_1_uint(labelIdPtr, (uint*)xs, (uint*)ys, count, yref, flags, offset, stride);
    }

    /// <summary>
    /// Plots a shaded (filled) region between two lines, or a line and a horizontal reference. Set y_ref to +/-INFINITY for infinite fill extents.
    /// </summary>
    public static void PlotShaded(ImString labelId, System.ReadOnlySpan<uint> xs, System.ReadOnlySpan<uint> ys, double yref = 0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0, int stride = 4)
    {
        fixed (uint* ysPtr = &ys.GetPinnableReference())
        fixed (uint* xsPtr = &xs.GetPinnableReference())
        fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotShaded_1_uint(labelIdPtr, xsPtr, ysPtr, xs.Length, yref, flags, offset, stride);
        }
    }
}
