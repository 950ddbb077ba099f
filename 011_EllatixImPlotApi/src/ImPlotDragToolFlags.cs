/*
 * Drag-tool flags on bits 0–3; all four together equal 15.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotDragToolFlags
{
    None = 0,
    NoCursors = 1,
    NoFit = 2,
    NoInputs = 4,
    Delayed = 8,
}
