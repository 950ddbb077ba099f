/*
 * Exclusive scale kinds 0–3 with Linear as the zero default; not flags.
 */
namespace Ellatix.ImPlotApi;

public enum ImPlotScale
{
    Linear = 0,
    Time = 1,
    Log10 = 2,
    SymLog = 3,
}
