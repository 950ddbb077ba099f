namespace Ellatix.ImPlotApi.Internal;

/// <summary>
/// A time step (microsecond up to year), passed across as a raw int.
/// </summary>
public enum ImPlotTimeUnit
{
}
