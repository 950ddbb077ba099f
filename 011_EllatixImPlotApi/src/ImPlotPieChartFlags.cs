/*
 * Pie-chart flags written as decimal 1024, 2048 and 4096, which are bits 10–12.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotPieChartFlags
{
    None = 0,
    Normalize = 1024,
    IgnoreHidden = 2048,
    Exploding = 4096,
}
