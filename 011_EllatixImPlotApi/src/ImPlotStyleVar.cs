namespace Ellatix.ImPlotApi;

/// <summary>
/// The index of the ImPlotStyle field a PushStyleVar changes, in the order of the fields.
/// </summary>
public enum ImPlotStyleVar
{
    PlotPadding = 17,
    LabelPadding = 18,
    LegendPadding = 19,
    LegendInnerPadding = 20,
    MousePosPadding = 22,
    FitPadding = 24,
    PlotMinSize = 26,
}
