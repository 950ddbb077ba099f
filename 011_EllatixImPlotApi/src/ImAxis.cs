namespace Ellatix.ImPlotApi;

/// <summary>
/// The axes are numbered X1, X2, X3, Y1, Y2, Y3 as in the native plot; Auto picks the axis last
/// set with SetAxis or SetAxes.
/// </summary>
public enum ImAxis
{
    Auto = -1,
    X1 = 0,
    Y1 = 3,
}
