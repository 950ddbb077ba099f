/*
 * Extension methods on the range and rectangle pointer wrappers, plus a few shared constants. Each
 * method passes the wrapped pointer and its arguments straight to the matching ImPlot.PInvoke
 * entry point and returns that call's result unchanged. Overloads that take a double2 by readonly
 * reference pin it with fixed and pass its address. Scalar overloads pass their values directly.
 */
using System;
using System.Numerics;
using System.Runtime.Versioning;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi;

// Range
public static class ImPlotRangeExtensions
{
    /// <summary>
    /// The range is reached only through the wrapper's pointer, so these calls read the ImPlotRange
    /// memory it points at.
    /// </summary>
    public static unsafe bool Contains(this ImPlotRangePtr target, double value) => ImPlot.PInvoke.ImPlotRange_Contains(target, value);
    public static unsafe double Size(this ImPlotRangePtr target) => ImPlot.PInvoke.ImPlotRange_Size(target);
    public static unsafe double Clamp(this ImPlotRangePtr target, double value) => ImPlot.PInvoke.ImPlotRange_Clamp(target, value);
}

// Rect
public static class ImPlotRectExtensions
{
    /// <summary>
    /// p is an in reference, so fixed takes its address without copying it. The pin lasts only for
    /// the native call.
    /// </summary>
    public static unsafe bool Contains(this ImPlotRectPtr target, in double2 p)
    {
        fixed (double2* pPtr = &p)
        {
            return ImPlot.PInvoke.ImPlotRect_Contains_0(target, pPtr);
        }
    }

    public static unsafe bool Contains(this ImPlotRectPtr target, double x, double y) => ImPlot.PInvoke.ImPlotRect_Contains_1(target, x, y);
    public static unsafe double2 Size(this ImPlotRectPtr target) => ImPlot.PInvoke.ImPlotRect_Size(target);

    /// <summary>
    /// The point is pinned in the same way as in Contains, and the clamped result comes back as a
    /// new double2 value.
    /// </summary>
    public static unsafe double2 Clamp(this ImPlotRectPtr target, in double2 p)
    {
        fixed (double2* pPtr = &p)
        {
            return ImPlot.PInvoke.ImPlotRect_Clamp_0(target, pPtr);
        }
    }

    public static unsafe double2 Clamp(this ImPlotRectPtr target, double x, double y) => ImPlot.PInvoke.ImPlotRect_Clamp_1(target, x, y);
    public static unsafe double2 Min(this ImPlotRectPtr target) => ImPlot.PInvoke.ImPlotRect_Min(target);
    public static unsafe double2 Max(this ImPlotRectPtr target) => ImPlot.PInvoke.ImPlotRect_Max(target);
}

/// <summary>
/// Values shared by plotting calls; IMPLOT_VERSION names the ImPlot release this layout follows.
/// </summary>
public static class Constants
{
    public const string IMPLOT_VERSION = "0.17";
    public const int IMPLOT_AUTO = -1; // Flag value for "auto" for ImPlot types that do not leverage the ImPlotFlags_ enum convention (e.g. negative numbers). Usually used for per-axis automatic assignments, ImPlotMarker, ImPlotColormap, etc.
    public static readonly float4 IMPLOT_AUTO_COL = new float4(0, 0, 0, -1); // Special color used to instruct to use an automatic color
}
