/*
 * Error-bar flags; Horizontal is bit 10, value 1024.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotErrorBarsFlags
{
    None = 0,
    Horizontal = 1 << 10,
}
