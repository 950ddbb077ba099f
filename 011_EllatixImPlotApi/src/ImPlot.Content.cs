/*
 * Wraps ImPlot's native pie chart, heatmap and histogram drawing calls for managed callers. Each
 * method fills in defaults that C# cannot write as constant parameter values, pins its strings and
 * spans with fixed, and forwards raw pointers to a PInvoke entry chosen by element type. Most
 * element types come in pairs: one overload takes a Ptr<T> with an explicit count or shape, the
 * other takes a ReadOnlySpan<T>. The histogram has only a Ptr<float> form. The methods shown keep
 * no state of their own; every call is a direct forwarder, so any validation happens on the native
 * side.
 */
using System.ComponentModel;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImPlotApi;

public abstract partial class ImPlot
{
    /// <summary>
    /// Draws a pie chart from long values behind a Ptr&lt;long&gt;. count alone tells the native
    /// side how many slices to read, because the length of labelIds is not passed on. labelIds
    /// therefore needs at least count entries.
    /// </summary>
    public static unsafe void PlotPieChart(
        ReadOnlySpan<Ptr<byte>> labelIds,
        Ptr<long> values,
        int count,
        double x,
        double y,
        double radius,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        double angle0 = 90,
        ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
    {
        // A C# optional parameter can only default to a constant, so the ImString parameter
        // defaults to its unset value and is swapped here for the UTF-8 literal "%.1f". The
        // DefaultValue attribute only records that effective default for tooling and changes
        // nothing at run time. An explicit format from the caller is kept as given.
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        // Pinning stops the GC from moving the format and the label array while native code holds
        // their addresses. The pointers are valid only inside these fixed blocks, so the native
        // call has to stay within them.
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (Ptr<byte>* labelIds1 = &labelIds.GetPinnableReference())
        {
            // values is converted straight to a raw pointer without pinning, unlike the strings.
            // Whatever it addresses must stay in place and hold count longs for the duration of
            // this call.
            PInvoke.PlotPieChart_1_long(
                (byte**)labelIds1,
                (long*)values,
                count,
                x,
                y,
                radius,
                labelFmt1,
                angle0,
                flags);
        }
    }

    /// <summary>
    /// Span form of the long pie chart. The slice count comes from values.Length instead of from
    /// the caller. For example, a span of 4 longs sends count 4, so labelIds must then hold at
    /// least 4 label pointers.
    /// </summary>
    public static unsafe void PlotPieChart(
        ReadOnlySpan<Ptr<byte>> labelIds,
        ReadOnlySpan<long> values,
        double x,
        double y,
        double radius,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        double angle0 = 90,
        ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
    {
        // The same default is repeated in every overload instead of being shared. Changing the
        // default format means editing each method in this file.
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        // Three pins here: the format, the values span and the label span. An empty values span
        // pins as a null pointer and is sent with a count of zero. The cast below treats each
        // Ptr<byte> element as a raw byte pointer, so the label span reaches native code as an
        // array of string pointers.
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (long* values1 = &values.GetPinnableReference())
        fixed (Ptr<byte>* labelIds1 = &labelIds.GetPinnableReference())
        {
            // The pointer and the count both come from the same span, so they cannot disagree here
            // as they can in the Ptr overload.
            PInvoke.PlotPieChart_1_long(
                (byte**)labelIds1,
                values1,
                values.Length,
                x,
                y,
                radius,
                labelFmt1,
                angle0,
                flags);
        }
    }

    /// <summary>
    /// Unsigned 64-bit twin of the Ptr&lt;long&gt; overload. It differs only in routing to
    /// PlotPieChart_1_ulong, and has the same rule that labelIds must cover count entries.
    /// </summary>
    public static unsafe void PlotPieChart(
        ReadOnlySpan<Ptr<byte>> labelIds,
        Ptr<ulong> values,
        int count,
        double x,
        double y,
        double radius,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        double angle0 = 90,
        ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (Ptr<byte>* labelIds1 = &labelIds.GetPinnableReference())
        {
            // The element type is carried by the choice of entry point. A pointer cast alone
            // carries no type across the boundary, so routing a ulong buffer to the long entry
            // would make values above long.MaxValue read as negative.
            PInvoke.PlotPieChart_1_ulong(
                (byte**)labelIds1,
                (ulong*)values,
                count,
                x,
                y,
                radius,
                labelFmt1,
                angle0,
                flags);
        }
    }

    /// <summary>
    /// Span form of the ulong pie chart; the slice count is values.Length, exactly as in the long
    /// span overload.
    /// </summary>
    public static unsafe void PlotPieChart(
        ReadOnlySpan<Ptr<byte>> labelIds,
        ReadOnlySpan<ulong> values,
        double x,
        double y,
        double radius,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        double angle0 = 90,
        ImPlotPieChartFlags flags = ImPlotPieChartFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        // Pins format, values and labels together; an empty span yields a null pointer with a
        // count of zero.
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (ulong* values1 = &values.GetPinnableReference())
        fixed (Ptr<byte>* labelIds1 = &labelIds.GetPinnableReference())
        {
            PInvoke.PlotPieChart_1_ulong(
                (byte**)labelIds1,
                values1,
                values.Length,
                x,
                y,
                radius,
                labelFmt1,
                angle0,
                flags);
        }
    }

    /// <summary>
    /// Draws a heatmap from float cells behind a raw pointer. The grid shape travels only as rows
    /// and cols, so with rows 3 and cols 4 the native side expects 12 floats behind values.
    /// scaleMin and scaleMax are forwarded exactly as given, both defaulting to 0.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<float> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        // Same unset-format substitution as the pie charts: an ImString parameter cannot default
        // to the "%.1f" literal, so it is filled in here.
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        // An omitted boundsMin becomes the origin and an omitted boundsMax becomes (1, 1). If a
        // caller gives only boundsMax = (10, 5), the grid spans from (0, 0) to (10, 5).
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        // The nullable arguments are resolved into plain double2 locals because the native call
        // wants addresses. A stack local's address can be taken directly with &, with no fixed
        // block.
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        // Only the two strings need pinning; values is already a raw pointer and the bounds live
        // on the stack.
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            // &boundsMinValue and &boundsMaxValue point into this method's stack frame. They stay
            // valid only until it returns.
            PInvoke.PlotHeatmap_float(
                labelId1,
                (float*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the float heatmap. Unlike the pie chart spans, the shape still comes from rows
    /// and cols and values.Length is never passed on. The span's length does not limit what the
    /// native side reads, so rows × cols has to fit inside it.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<float> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        // An empty values span pins as a null pointer; rows and cols are still sent as given.
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (float* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            // Only the source of values1 differs from the pointer overload; bounds, format and
            // flags take the same path.
            PInvoke.PlotHeatmap_float(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Double-precision counterpart of the Ptr&lt;float&gt; heatmap, routed to PlotHeatmap_double.
    /// The defaults and the bounds handling are identical.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<double> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            // The cast to double* must match the entry point; handing float data through this
            // overload would make native code read cells at twice the width.
            PInvoke.PlotHeatmap_double(
                labelId1,
                (double*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the double heatmap; rows × cols must fit within values because only the shape
    /// is sent.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<double> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (double* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_double(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Signed 8-bit cells. The scale limits stay doubles whatever the cell type, so scaleMin -128
    /// and scaleMax 127 cover every sbyte value.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<sbyte> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            // PlotHeatmap_sbyte is what marks these bytes as signed. Through the byte overload, a
            // stored -1 would arrive as 255.
            PInvoke.PlotHeatmap_sbyte(
                labelId1,
                (sbyte*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the sbyte heatmap, with the same rows × cols sizing rule as the other spans.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<sbyte> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (sbyte* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_sbyte(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Here Ptr&lt;byte&gt; holds cell data, not text. Unlike labelId, values is neither pinned nor
    /// treated as a string, and it goes to PlotHeatmap_byte.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<byte> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_byte(
                labelId1,
                (byte*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Both values and labelId pin as byte* in this overload. Swapping them in the call below would
    /// still compile, so their order matters.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<byte> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            // labelId1 comes first and values1 second, matching the order every other heatmap
            // overload uses.
            PInvoke.PlotHeatmap_byte(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// 16-bit signed cells, otherwise identical to the other pointer heatmaps; the native side
    /// reads rows × cols shorts.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<short> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_short(
                labelId1,
                (short*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the short heatmap; an empty span pins as null.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<short> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (short* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_short(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Unsigned 16-bit cells; scaleMin 0 and scaleMax 65535 span every ushort value.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<ushort> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_ushort(
                labelId1,
                (ushort*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the ushort heatmap, sized by rows and cols rather than by the span length.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<ushort> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (ushort* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_ushort(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// 32-bit signed cells; every int is exactly representable in the double scale limits.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<int> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_int(
                labelId1,
                (int*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the int heatmap, with the same pinning order: format, values, then label.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<int> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (int* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_int(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// 32-bit unsigned cells routed to PlotHeatmap_uint; uint.MaxValue, 4294967295, fits exactly in
    /// a double scale limit.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<uint> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_uint(
                labelId1,
                (uint*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the uint heatmap; rows × cols must fit within values.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<uint> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (uint* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_uint(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// 64-bit signed cells. The double scale limits hold integers exactly only up to 2^53, so a
    /// limit such as 9007199254740993 cannot be given exactly.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<long> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_long(
                labelId1,
                (long*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the long heatmap; cell data is read at full 64-bit width, and only the scale
    /// limits are doubles.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<long> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (long* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_long(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// 64-bit unsigned cells routed to PlotHeatmap_ulong, with the same 2^53 precision limit on
    /// scaleMin and scaleMax.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        Ptr<ulong> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_ulong(
                labelId1,
                (ulong*)values,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Span form of the ulong heatmap and the last heatmap pair. Its defaults and pinning match
    /// every other overload above.
    /// </summary>
    public static unsafe void PlotHeatmap(
        ImString labelId,
        ReadOnlySpan<ulong> values,
        int rows,
        int cols,
        double scaleMin = 0,
        double scaleMax = 0,
        [DefaultValue("%.1f")] ImString labelFmt = default,
        in double2? boundsMin = null,
        in double2? boundsMax = null,
        ImPlotHeatmapFlags flags = ImPlotHeatmapFlags.None)
    {
        labelFmt = labelFmt.IsUnset ? "%.1f"u8 : labelFmt;
        double2 boundsMinValue = boundsMin ?? new double2(0, 0);
        double2 boundsMaxValue = boundsMax ?? new double2(1, 1);
        fixed (byte* labelFmt1 = &labelFmt.GetPinnableReference())
        fixed (ulong* values1 = &values.GetPinnableReference())
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotHeatmap_ulong(
                labelId1,
                values1,
                rows,
                cols,
                scaleMin,
                scaleMax,
                labelFmt1,
                &boundsMinValue,
                &boundsMaxValue,
                flags);
        }
    }

    /// <summary>
    /// Histogram over count floats behind a raw pointer, and the only method here that returns a
    /// value: the double from the native call. It takes no format string, so no default needs
    /// filling in. bins defaults to -2 and barScale to 1.0, and both are forwarded unchanged.
    /// </summary>
    public static unsafe double PlotHistogram(
        ImString labelId,
        Ptr<float> values,
        int count,
        int bins = -2,
        double barScale = 1.0,
        ImPlotRange range = default,
        ImPlotHistogramFlags flags = ImPlotHistogramFlags.None)
    {
        // Only labelId needs pinning. values is already a pointer, and range and flags are passed
        // by value.
        fixed (byte* labelId1 = &labelId.GetPinnableReference())
        {
            // range goes across as an ImPlotRange struct by value, so a caller that omits it sends
            // default(ImPlotRange) as is.
            return PInvoke.PlotHistogram_float(
                labelId1,
                (float*)values,
                count,
                bins,
                barScale,
                range,
                flags);
        }
    }
}
