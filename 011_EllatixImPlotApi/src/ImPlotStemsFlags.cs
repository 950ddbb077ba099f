/*
 * Stems flags; Horizontal equals 1024, bit 10, like the Bars Horizontal flag.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotStemsFlags
{
    None = 0,
    Horizontal = 1024,
}
