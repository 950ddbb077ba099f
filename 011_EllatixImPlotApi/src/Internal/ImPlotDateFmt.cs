/*
 * Exclusive choices 0–5 with None as zero; not a flags enum.
 */
namespace Ellatix.ImPlotApi.Internal;

public enum ImPlotDateFmt
{
    None = 0,
    DayMo = 1,
    DayMoYr = 2,
    MoYr = 3,
    Mo = 4,
    Yr = 5
}
