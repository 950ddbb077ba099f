/*
 * Exclusive choices 0–2, not flags; None is the zero default.
 */
namespace Ellatix.ImPlotApi;

public enum ImPlotCond
{
    None = 0,
    Always = 1,
    Once = 2,
}
