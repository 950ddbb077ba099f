/*
 * Flags with Horizontal at bit 10, value 1024.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotInfLinesFlags
{
    None = 0,
    Horizontal = 1 << 10,
}
