/*
 * Bar flags; Horizontal is bit 10, value 1024, clear of bits 0–9.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotBarsFlags
{
    None = 0,
    Horizontal = 1 << 10,
}
