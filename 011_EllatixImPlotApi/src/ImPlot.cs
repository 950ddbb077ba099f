/*
 * Exposes ImPlot's native plotting API to C# as static methods. Each method turns managed
 * arguments into the raw pointers and function pointers that the PInvoke entry points take, then
 * forwards the call. ImString and ReadOnlySpan arguments are pinned with fixed only while the
 * native call runs, so native code may not keep those addresses after it returns. Ptr arguments,
 * context handles and the opaque data values pass through without pinning. The class keeps no
 * state of its own: the current context and the begin, setup, plot and end sequence live in the
 * native library, and none of these wrappers checks that the calls arrive in that order.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Pointers;
using System.Runtime.InteropServices;

namespace Ellatix.ImPlotApi;

public abstract unsafe partial class ImPlot
{
    /// <summary>
    /// Returns the native handle unchanged and does not remember it anywhere, so pairing it with
    /// DestroyContext and selecting it with SetCurrentContext is left to the caller.
    /// </summary>
    public static ImPlotContextPtr CreateContext() => PInvoke.CreateContext();
    
    /// <summary>
    /// Calling this with no argument forwards the default ImPlotContextPtr value, not a handle
    /// stored by this class, because the class stores none.
    /// </summary>
    public static void DestroyContext(ImPlotContextPtr ctx = default) => PInvoke.DestroyContext(ctx);
    
    public static ImPlotContextPtr GetCurrentContext() => PInvoke.GetCurrentContext();
    
    public static void SetCurrentContext(ImPlotContextPtr ctx) => PInvoke.SetCurrentContext(ctx);
    
    /// <summary>
    /// Passes the handle from the Ellatix.ImGuiApi binding straight to the native ImPlot side, with
    /// no conversion or check here.
    /// </summary>
    public static void SetImGuiContext(ImGuiContextPtr ctx) => PInvoke.SetImGuiContext(ctx);
    
    /// <summary>
    /// The native result is returned as is. Callers pair a true result with EndPlot and place the
    /// Setup and Plot calls between the two.
    /// </summary>
    public static bool BeginPlot(
        ImString titleId, 
        in float2? size = null, 
        ImPlotFlags flags = ImPlotFlags.None)
    {
        // A null size becomes (-1, 0). Copying it into the local size0 puts it at a stack address
        // that cannot move, so &size0 needs no fixed block, unlike the in parameter in
        // BeginSubplots.
        float2 size0 = size ?? new float2(-1, 0);
        // The title pointer is valid only inside this block, so it lasts only for the single
        // native call below.
        fixed (byte* titleId0 = &titleId.GetPinnableReference())
        {
            return PInvoke.BeginPlot(titleId0, &size0, flags);
        }
    }
    
    public static void EndPlot() => PInvoke.EndPlot();
    
    /// <summary>
    /// rowRatios and colRatios default to empty spans. An empty ReadOnlySpan returns a null
    /// reference from GetPinnableReference, so those arguments reach native code as null pointers.
    /// Only pointers are passed, never lengths, so a non-empty rowRatios needs at least rows
    /// entries and a non-empty colRatios needs at least cols entries.
    /// </summary>
    public static bool BeginSubplots(
        ImString titleId, 
        int rows, 
        int cols, 
        in float2 size, 
        ImPlotSubplotFlags flags = ImPlotSubplotFlags.None, 
        ReadOnlySpan<float> rowRatios = default, 
        ReadOnlySpan<float> colRatios = default)
    {
        // size is an in parameter, which may refer to movable memory, so its address has to be
        // taken inside fixed. All four pins hold until BeginSubplots returns.
        fixed (float* colRatios0 = &colRatios.GetPinnableReference())
        fixed (float* rowRatios0 = &rowRatios.GetPinnableReference())
        fixed (float2* size0 = &size)
        fixed (byte* titleId0 = &titleId.GetPinnableReference())
        {
            return PInvoke.BeginSubplots(titleId0, rows, cols, size0, flags, rowRatios0, colRatios0);
        }
    }
    
    public static void EndSubplots() => PInvoke.EndSubplots();
    
    public static void SetupAxis(
        ImAxis axis, 
        ImString label = default, 
        ImPlotAxisFlags flags = ImPlotAxisFlags.None)
    {
        // The label pointer lasts only for this call. Any text the native side needs later has to
        // be copied on that side.
        fixed (byte* label0 = &label.GetPinnableReference())
        {
            PInvoke.SetupAxis(axis, label0, flags);
        }
    }
    
    /// <summary>
    /// cond defaults to ImPlotCond.Once here and in the other limit setters. The value is forwarded
    /// without interpretation.
    /// </summary>
    public static void SetupAxisLimits(
        ImAxis axis, 
        double vMin, 
        double vMax, 
        ImPlotCond cond = ImPlotCond.Once) => PInvoke.SetupAxisLimits(axis, vMin, vMax, cond);
    
    /// <summary>
    /// The Ptr&lt;double&gt; values are cast to raw double pointers with no pinning. They must
    /// already point at memory that does not move, such as native or pinned storage, and they must
    /// stay valid for as long as the link is in use.
    /// </summary>
    public static void SetupAxisLinks(
        ImAxis axis, 
        Ptr<double> linkMin, 
        Ptr<double> linkMax) => PInvoke.SetupAxisLinks(axis, (double*) linkMin, (double*) linkMax);
    
    public static void SetupAxisFormat(ImAxis axis, ImString text)
    {
        // The format string is pinned only for this call, the same as the labels elsewhere in this
        // class.
        fixed (byte* text0 = &text.GetPinnableReference())
        {
            PInvoke.SetupAxisFormat_0(axis, text0);
        }
    }
    
    /// <summary>
    /// Only a bare function pointer made from formatter crosses to native code. The caller must
    /// keep the delegate referenced for as long as native code may call through that pointer. data
    /// is forwarded untouched.
    /// </summary>
    public static void SetupAxisFormat(
        ImAxis axis, 
        ImPlotFormatter formatter, 
        Ptr data = default) 
        => PInvoke.SetupAxisFormat_1(axis, Marshal.GetFunctionPointerForDelegate(formatter), data);
    
    /// <summary>
    /// values.Length is the tick count that is sent, so a non-empty labels span needs at least that
    /// many entries. An empty labels span crosses as a null pointer.
    /// </summary>
    public static void SetupAxisTicks(
        ImAxis axis, 
        ReadOnlySpan<double> values, 
        ReadOnlySpan<Ptr<byte>> labels, 
        bool keepDefault = false)
    {
        fixed (Ptr<byte>* labels0 = &labels.GetPinnableReference())
        fixed (double* values0 = &values.GetPinnableReference())
        {
            // The cast from Ptr<byte>* to byte** reinterprets the pinned label array in place.
            // This relies on Ptr<byte> having the size and layout of a single pointer.
            PInvoke.SetupAxisTicks_0(axis, values0, values.Length, (byte**) labels0, keepDefault);
        }
    }
    
    /// <summary>
    /// The count here is nTicks, not a span length, and the length of labels is not forwarded. A
    /// non-empty labels span therefore needs at least nTicks entries: with nTicks 3, three label
    /// pointers are read.
    /// </summary>
    public static void SetupAxisTicks(
        ImAxis axis, 
        double vMin, 
        double vMax, 
        int nTicks, 
        ReadOnlySpan<Ptr<byte>> labels, 
        bool keepDefault = false)
    {
        fixed (Ptr<byte>* labels0 = &labels.GetPinnableReference())
        {
            PInvoke.SetupAxisTicks_1(axis, vMin, vMax, nTicks, (byte**) labels0, keepDefault);
        }
    }
    
    public static void SetupAxisScale(
        ImAxis axis, 
        ImPlotScale scale) => PInvoke.SetupAxisScale_0(axis, scale);
    
    /// <summary>
    /// Each transform becomes a function pointer from its own delegate, so the caller must keep
    /// both forward and inverse referenced while native code may call them. data travels alongside
    /// them unread.
    /// </summary>
    public static void SetupAxisScale(
        ImAxis axis, 
        ImPlotTransform forward, 
        ImPlotTransform inverse, 
        Ptr data = default) => PInvoke.SetupAxisScale_1(
            axis, 
            Marshal.GetFunctionPointerForDelegate(forward), 
            Marshal.GetFunctionPointerForDelegate(inverse), 
            data);
    
    public static void SetupAxisLimitsConstraints(
        ImAxis axis, 
        double vMin, 
        double vMax) => PInvoke.SetupAxisLimitsConstraints(axis, vMin, vMax);
    
    public static void SetupAxisZoomConstraints(
        ImAxis axis, 
        double zMin, 
        double zMax) => PInvoke.SetupAxisZoomConstraints(axis, zMin, zMax);
    
    /// <summary>
    /// Both labels are pinned in nested fixed blocks, so both pointers stay valid during the single
    /// SetupAxes call.
    /// </summary>
    public static void SetupAxes(
        ImString xLabel, 
        ImString yLabel, 
        ImPlotAxisFlags xFlags = ImPlotAxisFlags.None, 
        ImPlotAxisFlags yFlags = ImPlotAxisFlags.None)
    {
        fixed (byte* xLabel0 = &xLabel.GetPinnableReference())
        fixed (byte* yLabel0 = &yLabel.GetPinnableReference())
        {
            PInvoke.SetupAxes(xLabel0, yLabel0, xFlags, yFlags);
        }
    }
    
    /// <summary>
    /// In ImPlot the Setup calls go after a successful BeginPlot, while the SetNext calls further
    /// down are issued before BeginPlot. These wrappers forward either kind whenever they are
    /// called.
    /// </summary>
    public static void SetupAxesLimits(
        double xMin, 
        double xMax, 
        double yMin, 
        double yMax, 
        ImPlotCond cond = ImPlotCond.Once) 
        => PInvoke.SetupAxesLimits(xMin, xMax, yMin, yMax, cond);
    
    public static void SetupLegend(
        ImPlotLocation location, 
        ImPlotLegendFlags flags = ImPlotLegendFlags.None) => PInvoke.SetupLegend(location, flags);
    
    public static void SetupMouseText(
        ImPlotLocation location, 
        ImPlotMouseTextFlags flags = ImPlotMouseTextFlags.None) => PInvoke.SetupMouseText(location, flags);
    
    /// <summary>
    /// No wrapper here tracks whether setup has been finished. That state is held by the native
    /// context.
    /// </summary>
    public static void SetupFinish() => PInvoke.SetupFinish();
    
    /// <summary>
    /// This takes the same arguments as SetupAxisLimits but reaches a separate native entry point.
    /// </summary>
    public static void SetNextAxisLimits(
        ImAxis axis, 
        double vMin, 
        double vMax, 
        ImPlotCond cond = ImPlotCond.Once) => PInvoke.SetNextAxisLimits(axis, vMin, vMax, cond);
    
    /// <summary>
    /// The same unpinned raw-pointer rule as in SetupAxisLinks applies to linkMin and linkMax.
    /// </summary>
    public static void SetNextAxisLinks(
        ImAxis axis, 
        Ptr<double> linkMin, 
        Ptr<double> linkMax) => PInvoke.SetNextAxisLinks(axis, (double*) linkMin, (double*) linkMax);
    
    public static void SetNextAxisToFit(ImAxis axis) => PInvoke.SetNextAxisToFit(axis);
    
    public static void SetNextAxesLimits(
        double xMin, 
        double xMax, 
        double yMin, 
        double yMax, 
        ImPlotCond cond = ImPlotCond.Once) 
        => PInvoke.SetNextAxesLimits(xMin, xMax, yMin, yMax, cond);
    
    public static void SetNextAxesToFit() => PInvoke.SetNextAxesToFit();
    
    /// <summary>
    /// The Ptr overloads forward the caller's pointer and count without pinning, so the memory must
    /// stay in place and hold count readable elements at the given stride. stride is in bytes and
    /// defaults to the element size, which means contiguous data. With interleaved (x, y) float
    /// pairs, a stride of 8 reads only the x values.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<float> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(float) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_float(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The span form takes count from values.Length and pins the span for the call. In ImPlot the
    /// implicit x of point i is xstart + i * xscale, so xscale 0.5 and xstart 10 put the first
    /// three points at x = 10, 10.5 and 11.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<float> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(float) */)
    {
        // An empty span pins as a null pointer and sends a count of 0.
        fixed (float* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_float(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The native entry point is chosen by element type, so each numeric type gets its own Ptr and
    /// span overloads and nothing is converted to double here. Only the default stride changes, to
    /// 8.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<double> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(double) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_double(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// offset rotates where reading starts. ImPlot reads index (offset + i) % count, so with count
    /// 5 and offset 2 the values at indexes 2, 3, 4, 0 and 1 are drawn in that order. This lets a
    /// ring buffer be plotted without copying it.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<double> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(double) */)
    {
        fixed (double* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_double(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// One-byte element types default stride to 1. The caller's count still sets how many elements
    /// are read from values.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<sbyte> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(sbyte) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_sbyte(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<sbyte> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(sbyte) */)
    {
        // The sbyte data is pinned through its own sbyte pointer, separate from the byte pointer
        // pinned for the label.
        fixed (sbyte* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_sbyte(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<byte> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(byte) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_byte(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<byte> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(byte) */)
    {
        // values0 and labelId0 have the same type, byte*, so the compiler would not catch them
        // being passed to PlotLine_0_byte in the wrong order.
        fixed (byte* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_byte(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// short data uses a 2-byte default stride. A caller-supplied stride for this overload also
    /// counts bytes, not elements.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<short> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(short) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_short(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<short> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(short) */)
    {
        fixed (short* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_short(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<ushort> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(ushort) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_ushort(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// As with every span overload, the pin on values ends when the block closes, after the native
    /// call has returned.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<ushort> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(ushort) */)
    {
        fixed (ushort* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_ushort(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// int data defaults to a 4-byte stride, the same as float. A stride of 1 would step through
    /// single bytes and misread the values.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<int> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(int) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_int(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<int> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(int) */)
    {
        fixed (int* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_int(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<uint> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(uint) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_uint(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<uint> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(uint) */)
    {
        fixed (uint* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_uint(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<long> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(long) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_long(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The 8-byte default matches sizeof(long). A stride given in elements, such as 1, would
    /// misread the data.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<long> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(long) */)
    {
        fixed (long* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_long(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<ulong> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(ulong) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_ulong(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// This mirrors the long span overload, with ulong elements pinned and sent to
    /// PlotLine_0_ulong.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<ulong> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(ulong) */)
    {
        fixed (ulong* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_0_ulong(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The getter also crosses as a bare function pointer and is kept reachable until this call
    /// returns. count is the number of points requested from it, with indexes 0 to count
    /// - 1.
    /// </summary>
    public static void PlotLineG(ImString labelId, ImPlotGetter getter, Ptr data, int count, ImPlotLineFlags flags = ImPlotLineFlags.None)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            // data is not read here. It is forwarded with the getter's function pointer, and
            // ImPlot hands it back to the getter together with each point index.
            PInvoke.PlotLineG(labelId0, Marshal.GetFunctionPointerForDelegate(getter), data, count, flags);
            GC.KeepAlive(getter);
        }
    }
    
    /// <summary>
    /// The xs/ys forms take explicit x values in place of xscale and xstart. One offset and one
    /// stride apply to both arrays, so xs and ys must share the same element layout.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<float> xs, 
        Ptr<float> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(float) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_float(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<float> xs, 
        ReadOnlySpan<float> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(float) */)
    {
        // ys is pinned first and xs second. The nesting order does not matter, because all three
        // pins hold until the native call returns.
        fixed (float* ys0 = &ys.GetPinnableReference())
        fixed (float* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            // count comes from xs.Length only. ys is pinned, but its length is not sent, so ys
            // needs at least as many elements as xs: an xs of 4 elements draws 4 points and reads
            // 4 elements from ys.
            PInvoke.PlotLine_1_float(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The double pair overload forwards both pointers unpinned, so both arrays must stay in place
    /// and each must hold count elements at the given stride.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<double> xs, 
        Ptr<double> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(double) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_double(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<double> xs, 
        ReadOnlySpan<double> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(double) */)
    {
        fixed (double* ys0 = &ys.GetPinnableReference())
        fixed (double* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_double(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<sbyte> xs, 
        Ptr<sbyte> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(sbyte) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_sbyte(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<sbyte> xs, 
        ReadOnlySpan<sbyte> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(sbyte) */)
    {
        fixed (sbyte* ys0 = &ys.GetPinnableReference())
        fixed (sbyte* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_sbyte(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<byte> xs, 
        Ptr<byte> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(byte) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_byte(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<byte> xs, 
        ReadOnlySpan<byte> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 1 /* sizeof(byte) */)
    {
        // Three byte pointers are in play here. PlotLine_1_byte takes the label first, then xs,
        // then ys, and the types alone do not enforce that order.
        fixed (byte* ys0 = &ys.GetPinnableReference())
        fixed (byte* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_byte(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<short> xs, 
        Ptr<short> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(short) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_short(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<short> xs, 
        ReadOnlySpan<short> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(short) */)
    {
        fixed (short* ys0 = &ys.GetPinnableReference())
        fixed (short* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_short(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The ushort pair overload takes its count from the caller, and the same shared offset and
    /// stride apply to both arrays.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<ushort> xs, 
        Ptr<ushort> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(ushort) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_ushort(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<ushort> xs, 
        ReadOnlySpan<ushort> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 2 /* sizeof(ushort) */)
    {
        fixed (ushort* ys0 = &ys.GetPinnableReference())
        fixed (ushort* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_ushort(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<int> xs, 
        Ptr<int> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(int) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_int(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// As in the other pair span overloads, only xs.Length is sent, and ys has to hold at least
    /// that many ints.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<int> xs, 
        ReadOnlySpan<int> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(int) */)
    {
        fixed (int* ys0 = &ys.GetPinnableReference())
        fixed (int* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_int(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<uint> xs, 
        Ptr<uint> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(uint) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_uint(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<uint> xs, 
        ReadOnlySpan<uint> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(uint) */)
    {
        fixed (uint* ys0 = &ys.GetPinnableReference())
        fixed (uint* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_uint(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        Ptr<long> xs, 
        Ptr<long> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(long) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_long(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<long> xs, 
        ReadOnlySpan<long> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(long) */)
    {
        fixed (long* ys0 = &ys.GetPinnableReference())
        fixed (long* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_long(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The ulong pair overload follows the same pattern: the pointers are unpinned, the count is
    /// explicit and the default stride is 8 bytes.
    /// </summary>
    public static void PlotLine(
        ImString labelId, 
        Ptr<ulong> xs, 
        Ptr<ulong> ys, 
        int count, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(ulong) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_ulong(labelId0, xs, ys, count, flags, offset, stride);
        }
    }
    
    public static void PlotLine(
        ImString labelId, 
        ReadOnlySpan<ulong> xs, 
        ReadOnlySpan<ulong> ys, 
        ImPlotLineFlags flags = ImPlotLineFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(ulong) */)
    {
        fixed (ulong* ys0 = &ys.GetPinnableReference())
        fixed (ulong* xs0 = &xs.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotLine_1_ulong(labelId0, xs0, ys0, xs.Length, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// PlotScatter mirrors the single-array PlotLine forms, with ImPlotScatterFlags in place of
    /// line flags. The same rules for pinning, count, implicit x, offset and byte stride apply.
    /// </summary>
    public static void PlotScatter(
        ImString labelId, 
        Ptr<float> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotScatterFlags flags = ImPlotScatterFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(float) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotScatter_0_float(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
    
    public static void PlotScatter(
        ImString labelId, 
        ReadOnlySpan<float> values, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotScatterFlags flags = ImPlotScatterFlags.None, 
        int offset = 0, 
        int stride = 4 /* sizeof(float) */)
    {
        // The float span is pinned and its Length becomes the point count, exactly as in the
        // matching PlotLine overload.
        fixed (float* values0 = &values.GetPinnableReference())
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotScatter_0_float(labelId0, values0, values.Length, xscale, xstart, flags, offset, stride);
        }
    }
    
    /// <summary>
    /// The double Ptr overload forwards count and the 8-byte default stride unpinned. The caller's
    /// memory must therefore stay valid and in place for the call.
    /// </summary>
    public static void PlotScatter(
        ImString labelId, 
        Ptr<double> values, 
        int count, 
        double xscale = 1, 
        double xstart = 0, 
        ImPlotScatterFlags flags = ImPlotScatterFlags.None, 
        int offset = 0, 
        int stride = 8 /* sizeof(double) */)
    {
        fixed (byte* labelId0 = &labelId.GetPinnableReference())
        {
            PInvoke.PlotScatter_0_double(labelId0, values, count, xscale, xstart, flags, offset, stride);
        }
    }
}
