/*
 * Heatmap flags; ColMajor is bit 10, value 1024.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotHeatmapFlags
{
    None = 0,
    ColMajor = 1 << 10,
}
