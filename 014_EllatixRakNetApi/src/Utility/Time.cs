/*
 * Clock helpers built on Stopwatch ticks that give millisecond timestamps and seconds.
 */
using System.Diagnostics;

namespace Ellatix.RakNetApi.Utility;

public static class Time
{
    private const double RakNetTimeUnits = 1000;

    public static long RakNetTimeMs()
    {
        // Computed in double, so multiplying ticks by 1000 cannot overflow; for example, 2,500,000
        // ticks at 1,000,000 Hz give 2500 ms.
        return (long)(Stopwatch.GetTimestamp() * RakNetTimeUnits / Stopwatch.Frequency);
    }

    public static double SecondsFromRakNetTimestamp(long rakNetTimestamp)
    {
        return rakNetTimestamp / RakNetTimeUnits;
    }

    public static double TimestampNowSeconds()
    {
        return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    }
}
