/*
 * Scatter flags; NoClip is 1024, the same bit 10 the other enums use.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotScatterFlags
{
    None = 0,
    NoClip = 1024,
}
