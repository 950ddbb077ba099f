namespace Ellatix.ImPlotApi;

/// <summary>
/// An index into ImPlotStyle.Colors, passed across as a raw int.
/// </summary>
public enum ImPlotCol
{
}
