/*
 * Stairs flags; PreStep 1024 and Shaded 2048 are bits 10 and 11.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotStairsFlags
{
    None = 0,
    PreStep = 1024,
    Shaded = 2048,
}
