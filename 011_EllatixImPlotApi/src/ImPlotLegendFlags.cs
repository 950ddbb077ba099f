namespace Ellatix.ImPlotApi;

/// <summary>
/// Outside puts the legend beside the plot area instead of over it; Horizontal lays its entries out
/// in a row.
/// </summary>
[Flags]
public enum ImPlotLegendFlags
{
    None = 0,
    Outside = 1 << 4,
    Horizontal = 1 << 5,
}
