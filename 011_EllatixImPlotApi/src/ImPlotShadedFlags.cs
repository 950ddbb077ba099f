/*
 * Flags type naming only None; no nonzero bit is defined.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotShadedFlags
{
    None = 0,
}
