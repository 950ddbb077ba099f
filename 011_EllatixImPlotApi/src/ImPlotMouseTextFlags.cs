/*
 * Mouse-text flags on bits 0–2; all three together equal 7.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotMouseTextFlags
{
    None = 0,
    NoAuxAxes = 1,
    NoFormat = 2,
    ShowAlways = 4,
}
