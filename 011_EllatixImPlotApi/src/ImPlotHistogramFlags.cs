/*
 * Histogram flags on bits 10–14; Horizontal|Density equals 1024+4096=5120.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotHistogramFlags
{
    None = 0,
    Horizontal = 1 << 10,
    Cumulative = 1 << 11,
    Density = 1 << 12,
    NoOutliers = 1 << 13,
    ColMajor = 1 << 14,
}
