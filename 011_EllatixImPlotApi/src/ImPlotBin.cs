/*
 * Binning choices stored as negative constants, minus one through minus four; not flags.
 */
namespace Ellatix.ImPlotApi;

public enum ImPlotBin
{
    Sqrt = -1,
    Sturges = -2,
    Rice = -3,
    Scott = -4,
}
