namespace Ellatix.ImPlotApi;

/// <summary>
/// CanvasOnly is NoTitle, NoLegend, NoMouseText, NoMenus and NoBoxSelect together.
/// </summary>
[Flags]
public enum ImPlotFlags
{
    None = 0,
    NoTitle = 1 << 0,
    NoMouseText = 1 << 2,
    NoInputs = 1 << 3,
    CanvasOnly = (1 << 0) | (1 << 1) | (1 << 2) | (1 << 4) | (1 << 5),
}
