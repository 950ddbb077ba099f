/*
 * Colormap-scale flags on bits 0–2, so Opposite|Invert equals 6.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotColormapScaleFlags
{
    None = 0,
    NoLabel = 1,
    Opposite = 2,
    Invert = 4,
}
