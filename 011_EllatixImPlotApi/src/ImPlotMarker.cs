namespace Ellatix.ImPlotApi;

/// <summary>
/// None draws no marker; the shapes count up from Circle.
/// </summary>
public enum ImPlotMarker
{
    None = -1,
    Circle = 0,
}
