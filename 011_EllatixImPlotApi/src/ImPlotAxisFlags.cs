namespace Ellatix.ImPlotApi;

/// <summary>
/// NoDecorations is NoLabel, NoGridLines, NoTickMarks and NoTickLabels together (bits 0 to 3).
/// </summary>
[Flags]
public enum ImPlotAxisFlags
{
    None = 0,
    NoGridLines = 1 << 1,
    NoDecorations = (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3),
    AutoFit = 1 << 11,
}
