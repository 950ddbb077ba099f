namespace Ellatix.ImPlotApi.Internal;

/// <summary>
/// A time-of-day format, passed across as a raw int.
/// </summary>
public enum ImPlotTimeFmt
{
}
