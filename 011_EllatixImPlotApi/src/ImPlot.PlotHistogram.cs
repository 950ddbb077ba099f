/*
 * Forwards one- and two-dimensional histogram requests to the typed native ImPlot functions
 * reached through PInvoke, and returns whatever double the native call yields without changing it.
 * Element types come either as a Ptr overload, which casts to a raw pointer and takes the caller's
 * count, or as a ReadOnlySpan overload, which uses the span's Length as the count. Most types have
 * both. The label bytes and any span data are pinned with fixed only for the one native call.
 * Bins, bar scale, range and flags are not checked or altered on the managed side; the element
 * type alone decides which PInvoke entry point runs.
 */
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

#pragma warning disable CA2101 // Specify marshalling for P/Invoke string arguments

namespace Ellatix.ImPlotApi;

public unsafe abstract partial class ImPlot
{
    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<float> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins the float span and the label bytes, and uses values.Length as the count, so a span
        // of 5 floats sends count 5. An empty span pins to a null pointer and sends count 0. The
        // pins end when the return statement finishes, so these pointers are valid only while
        // PlotHistogram_float runs.
        fixed (float* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_float(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<double> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Only the label is pinned here. values is cast straight to double* and count is taken as
        // given. Nothing compares count with the memory behind values, so the caller must keep at
        // least count readable doubles there, in place, for the length of the call.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_double(label_idPtr, (double*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<double> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Uses the same native entry as the Ptr<double> overload, but the count comes from
        // values.Length, so this overload cannot claim more elements than the span holds. A span
        // of 1000 doubles sends count 1000. The bins default of -2 is forwarded as is.
        fixed (double* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_double(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<sbyte> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // PlotHistogram_sbyte reads one signed byte per element, in the range -128 to 127. With
        // count 10 it reads exactly 10 bytes starting at values.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_sbyte(label_idPtr, (sbyte*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<sbyte> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // The span's element type picks the sbyte entry point at compile time. The caller never
        // converts values to another numeric type; the native side gets the raw signed bytes.
        fixed (sbyte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_sbyte(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<byte> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Unsigned bytes, range 0 to 255, are forwarded with the caller's count. Count 256 covers
        // 256 bytes starting at values, and the caller must keep them readable for the call.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_byte(label_idPtr, (byte*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<byte> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // The byte span and the label are pinned as separate fixed pointers. The label is passed
        // first and the data second, with values.Length as the count.
        fixed (byte* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_byte(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<short> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Each short is 2 bytes, so count 10 makes the native side read 20 bytes starting at
        // values. count counts elements, not bytes.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_short(label_idPtr, (short*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<short> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // values.Length counts shorts, not bytes, so a span over 40 bytes of short data sends
        // count 20 to PlotHistogram_short.
        fixed (short* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_short(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<ushort> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // ushort values range from 0 to 65535. The cast to ushort* keeps the element width at 2
        // bytes, so count 100 covers 200 bytes.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_ushort(label_idPtr, (ushort*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<ushort> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins the ushort span for the call. An empty span gives a null valuesPtr with count 0,
        // and that pair reaches the native function as is.
        fixed (ushort* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_ushort(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<int> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // int elements are 4 bytes each, so count 8 covers 32 bytes at values. barScale defaults
        // to 1 and is passed through unchanged.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_int(label_idPtr, (int*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<int> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Span count comes from Length. A span of 3 ints sends count 3 and a valuesPtr to the
        // first of them.
        fixed (int* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_int(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<uint> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // The cast to uint* selects the unsigned 4-byte reading, so values of 0 to 4294967295 are
        // taken as given, with no sign.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_uint(label_idPtr, (uint*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<uint> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins the uint span and forwards the returned double unchanged, so the caller receives
        // exactly what PlotHistogram_uint returns.
        fixed (uint* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_uint(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<long> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // long elements are 8 bytes, so count 4 covers 32 bytes of memory starting at values.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_long(label_idPtr, (long*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<long> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins the long span. With values.Length as the count, a slice such as data[2..6] sends
        // count 4 and a pointer to data[2].
        fixed (long* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_long(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, Ptr<ulong> values, int count, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // The ulong pointer overload is forwarded with the caller's count. Values above
        // long.MaxValue stay unsigned, because PlotHistogram_ulong receives a ulong pointer.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_ulong(label_idPtr, (ulong*)values, count, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot.</summary>
    public static double PlotHistogram(ImString labelId, ReadOnlySpan<ulong> values, int bins = -2, double barScale = 1, ImPlotRange range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // ulong span overload. The fixed pointer addresses the span's first element, so slicing
        // the span changes both the start address and the count.
        fixed (ulong* valuesPtr = &values.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram_ulong(label_idPtr, valuesPtr, values.Length, bins, barScale, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<float> xs, Ptr<float> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // The two-dimensional form passes both xs and ys as raw pointers that share one count.
        // Each must hold at least count readable floats, and pair i is xs[i], ys[i]. xBins and
        // yBins travel separately, and range is an ImPlotRect, not the ImPlotRange of the
        // one-dimensional form.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_float(label_idPtr, (float*)xs, (float*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<float> xs, ReadOnlySpan<float> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Only xs.Length becomes the count; ys.Length is never read, so ys must hold at least as
        // many elements as xs. With 50 of each, count is 50. All three pins hold until the return
        // completes.
        fixed (float* ysPtr = &ys.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_float(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<double> xs, Ptr<double> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Uses the double variant of the 2D call. xs and ys are cast without pinning, so the
        // caller keeps both buffers readable, with count elements each, for the call.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_double(label_idPtr, (double*)xs, (double*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<double> xs, ReadOnlySpan<double> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins ys, xs and the label in nested fixed statements that all cover the single return,
        // so all three pointers are valid together while PlotHistogram2D_double runs.
        fixed (double* ysPtr = &ys.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_double(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Both coordinate arrays are read as signed single bytes, so count 16 covers 16 bytes in
        // xs and 16 bytes in ys.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_sbyte(label_idPtr, (sbyte*)xs, (sbyte*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<sbyte> xs, ReadOnlySpan<sbyte> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // sbyte span pair. If xs is empty, xsPtr is null and count is 0, whatever ys holds.
        fixed (sbyte* ysPtr = &ys.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_sbyte(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Unsigned byte coordinates go through with the caller's count. xBins and yBins keep their
        // -2 defaults unless the caller sets them.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_byte(label_idPtr, (byte*)xs, (byte*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<byte> xs, ReadOnlySpan<byte> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins two byte spans plus the label, which is also bytes. The three pointers stay
        // distinct, and the count comes from xs alone.
        fixed (byte* ysPtr = &ys.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_byte(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<short> xs, Ptr<short> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // short coordinates are 2 bytes each. With count 10, the native call reads 20 bytes from
        // xs and 20 from ys.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_short(label_idPtr, (short*)xs, (short*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<short> xs, ReadOnlySpan<short> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Pins the short span pair. For xs of length 7 and ys of length 9, count is 7, so the last
        // two ys elements are not passed on as data.
        fixed (short* ysPtr = &ys.GetPinnableReference())
        fixed (short* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_short(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // ushort coordinates in the range 0 to 65535 are forwarded with the caller's count and the
        // flags unchanged.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_ushort(label_idPtr, (ushort*)xs, (ushort*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<ushort> xs, ReadOnlySpan<ushort> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // ushort span pair, with the count taken from xs.Length. The returned double passes
        // straight back to the caller.
        fixed (ushort* ysPtr = &ys.GetPinnableReference())
        fixed (ushort* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_ushort(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // int coordinates are 4 bytes each. The caller supplies count, and nothing here compares
        // it with the memory behind xs or ys.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_int(label_idPtr, (int*)xs, (int*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<int> xs, ReadOnlySpan<int> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // int span pair. Pins last only for the return statement, so neither pointer is valid
        // outside this call.
        fixed (int* ysPtr = &ys.GetPinnableReference())
        fixed (int* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_int(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // uint coordinates are read unsigned, so large values are not treated as negative on the
        // native side.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_uint(label_idPtr, (uint*)xs, (uint*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<uint> xs, ReadOnlySpan<uint> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // uint span pair, with xs.Length as the shared count and range passed by value unchanged.
        fixed (uint* ysPtr = &ys.GetPinnableReference())
        fixed (uint* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_uint(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<long> xs, Ptr<long> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // long coordinates are 8 bytes each, so count 4 covers 32 bytes in each of xs and ys.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_long(label_idPtr, (long*)xs, (long*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<long> xs, ReadOnlySpan<long> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // long span pair. Slicing both spans the same way keeps the pairs aligned, because xs[i]
        // and ys[i] are read together.
        fixed (long* ysPtr = &ys.GetPinnableReference())
        fixed (long* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_long(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, int count, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // ulong coordinates are forwarded with the caller's count and read unsigned by
        // PlotHistogram2D_ulong.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_ulong(label_idPtr, (ulong*)xs, (ulong*)ys, count, xBins, yBins, range, flags);
    }

    /// <summary>Histogram plot for two-dimensional data.</summary>
    public static double PlotHistogram2D(ImString labelId, ReadOnlySpan<ulong> xs, ReadOnlySpan<ulong> ys, int xBins = -2, int yBins = -2, ImPlotRect range = default, ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // The ulong span pair ends the set. The count is xs.Length, and the double from
        // PlotHistogram2D_ulong is returned unchanged.
        fixed (ulong* ysPtr = &ys.GetPinnableReference())
        fixed (ulong* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            return PInvoke.PlotHistogram2D_ulong(label_idPtr, xsPtr, ysPtr, xs.Length, xBins, yBins, range, flags);
    }
}
