using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.Pointers;
using ImVec4 = System.Numerics.Vector4;
using Ellatix.Numerics;

namespace Ellatix.ImPlotApi
{
    public abstract partial class ImPlot
    {
        /// <summary>
        /// Plots vertical infinite lines. Call just before EndPlot() to ensure labels are not obscured by plot elements.
        /// </summary>
        public static unsafe void PlotInfLines(ImString labelId, Ptr<ulong> values, int count, ImPlotInfLinesFlags flags = ImPlotInfLinesFlags.None, int offset = 0, int stride = sizeof(ulong))
        {
            // Only the label is pinned here. values is a raw pointer that the caller keeps valid
            // and unmoved until the call returns, covering count elements. Stride is in bytes, so
            // the default of 8 reads consecutive ulongs and 16 reads every second one. ImPlot
            // reads element i at (offset + i) % count, so with count 5 and offset 2 the order is
            // 2, 3, 4, 0, 1.
            fixed(byte* labelIdPtr = &labelId.GetPinnableReference())
                PInvoke.PlotInfLines_ulong(labelIdPtr, (ulong*)values, count, flags, offset, stride);
        }

        /// <summary>
        /// Plots vertical infinite lines. Call just before EndPlot() to ensure labels are not obscured by plot elements.
        /// </summary>
        public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<ulong> values, ImPlotInfLinesFlags flags = ImPlotInfLinesFlags.None, int offset = 0, int stride = sizeof(ulong))
        {
            // Pinning an empty span gives a null pointer, and values.Length then sends a count of
            // zero. Both pins end as soon as the native call returns, so the native side must not
            // keep either pointer. A label starting with "##" follows the Dear ImGui rule and is
            // left out of the legend.
            fixed(ulong* valuesPtr = &values.GetPinnableReference())
            fixed(byte* labelIdPtr = &labelId.GetPinnableReference())
                PInvoke.PlotInfLines_ulong(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<float> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // The cast from Ptr<byte>* to byte** holds only while Ptr<byte> is laid out as a
            // single native pointer. Each entry must point at zero-terminated text. The native
            // side reads one label per value, so labelIds needs at least count entries, and its
            // length is never compared with count.
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_float((byte**)labelIdsPtr, (float*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<float> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // The count comes from values.Length, so the labelIds span needs at least that many
            // entries. An empty values span pins to null with a count of zero. All pins, and the
            // reachability of fmt, only need to last until the native call returns.
            fixed(float* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_float((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<double> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // Doubles are handed straight through with no conversion. The caller keeps the buffer
            // alive and unmoved for count elements until the call returns.
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_double((byte**)labelIdsPtr, (double*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<double> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(double* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_double((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<sbyte> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // Signed bytes reach the native side unchanged. A negative value is summed into the
            // total like any other value, since nothing here checks the sign.
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_sbyte((byte**)labelIdsPtr, (sbyte*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<sbyte> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(sbyte* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_sbyte((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<byte> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // values is a byte buffer of slice sizes, not text, even though it shares the
            // Ptr<byte> type of the label entries. Keep the two arguments apart when editing the
            // call.
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_byte((byte**)labelIdsPtr, (byte*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<byte> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(byte* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_byte((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<short> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_short((byte**)labelIdsPtr, (short*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<short> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(short* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_short((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<ushort> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_ushort((byte**)labelIdsPtr, (ushort*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<ushort> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(ushort* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_ushort((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<int> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_int((byte**)labelIdsPtr, (int*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<int> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(int* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_int((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<uint> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_uint((byte**)labelIdsPtr, (uint*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<uint> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(uint* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_uint((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<long> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // Long values are converted to double by the library for angles and labels. Magnitudes
            // above 2^53 lose their lowest digits in that conversion.
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_long((byte**)labelIdsPtr, (long*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<long> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            fixed(long* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_long((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<ulong> values, int count, double x, double y, double radius, ImPlotFormatter text, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // Ulong values go through the same double conversion, so totals above 2^53 are not
            // exact. Slice proportions stay correct to double precision.
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_ulong((byte**)labelIdsPtr, (ulong*)values, count, x, y, radius, Marshal.GetFunctionPointerForDelegate(text), (void*)fmtData, angle0, flags);
            GC.KeepAlive(text);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<ulong> values, double x, double y, double radius, ImPlotFormatter fmt, Ptr fmtData = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // The pins and the delegate reachability rule are the same as in the other span
            // overloads. Only the element width passed to the native side differs.
            fixed(ulong* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_0_ulong((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, Marshal.GetFunctionPointerForDelegate(fmt), (void*)fmtData, angle0, flags);
            GC.KeepAlive(fmt);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<float> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // IsUnset tells an omitted argument apart from a supplied one, and only an omitted one
            // is replaced. This keeps the format used equal to the one the DefaultValue attribute
            // advertises. The u8 literal is stored with a zero byte after its four characters,
            // which printf-style reading needs. With "%.1f" a slice of 12.34 is labelled "12.3".
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_float((byte**)labelIdsPtr, (float*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<float> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // When values holds no elements this still substitutes the default format, and nothing
            // is drawn for a count of zero.
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            // The nesting order of these fixed statements does not matter. All three buffers stay
            // pinned for the whole call and are released together when it returns.
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(float* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_float((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<double> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // The default format is substituted before pinning, so the pinned pointer always
            // refers to the string that is actually used.
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_double((byte**)labelIdsPtr, (double*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<double> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // ImPlot scales the slices to a full circle when the values sum to more than 1 or the
            // Normalize flag is set. Otherwise each value is a fraction of a turn, so 0.25 and
            // 0.25 draw half a circle. With 1, 1 and 2 the slices cover a quarter, a quarter and a
            // half.
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            // angle0 of 90 degrees puts the start of the first slice at the top of the circle.
            // Later slices follow on from where the previous one ends.
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(double* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_double((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<sbyte> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            // Only the format and the labels are pinned here. values is the caller's raw pointer
            // and must cover count signed bytes.
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_sbyte((byte**)labelIdsPtr, (sbyte*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<sbyte> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(sbyte* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_sbyte((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<byte> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_byte((byte**)labelIdsPtr, (byte*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<byte> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(byte* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_byte((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<short> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_short((byte**)labelIdsPtr, (short*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<short> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(short* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_short((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<ushort> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_ushort((byte**)labelIdsPtr, (ushort*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<ushort> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(ushort* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_ushort((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<int> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // The format is applied to each value after ImPlot converts it to double, so an
            // integer 7 under "%.1f" is labelled "7.0". An integer conversion such as %d does not
            // match the argument that is actually passed.
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_int((byte**)labelIdsPtr, (int*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<int> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            // Integer values are not widened here. Each element type has its own native entry
            // point, which reads the buffer at that type's width.
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(int* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_int((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<uint> values, int count, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            // Unsigned ints above int.MaxValue are read correctly because the uint entry point is
            // used. No signed reinterpretation happens on this side.
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_uint((byte**)labelIdsPtr, (uint*)values, count, x, y, radius, labelFmtPtr, angle0, flags);
        }

        /// <summary>
        /// Plots a pie chart. Center and radius are in plot units. format is a printf-style string. Angles are in degrees by default.
        /// </summary>
        public static unsafe void PlotPieChart(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<uint> values, double x, double y, double radius, [DefaultValue("%.1f")] ImString labelFmt = default, double angle0 = 90, ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
        {
            if (labelFmt.IsUnset)
                labelFmt = (ImString)"%.1f"u8;
            fixed(byte* labelFmtPtr = &labelFmt.GetPinnableReference())
            fixed(uint* valuesPtr = &values.GetPinnableReference())
            fixed(Ptr<byte>* labelIdsPtr = &labelIds.GetPinnableReference())
                PInvoke.PlotPieChart_1_uint((byte**)labelIdsPtr, valuesPtr, values.Length, x, y, radius, labelFmtPtr, angle0, flags);
        }
    }
}
