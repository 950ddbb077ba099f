/*
 * Item flags on bits 0 and 1, below the bit-10 flags of the other enums.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotItemFlags
{
    None = 0,
    NoLegend = 1 << 0,
    NoFit = 1 << 1
}
