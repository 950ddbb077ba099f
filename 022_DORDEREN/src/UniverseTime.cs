using System;
using System.Globalization;

namespace DORDEREN;

/// <summary>
/// A time in the universe, or a span between two, counted in whole nanoseconds so that long
/// spans keep sub-second steps exact. The two ends of the range are BeginningOfTime and
/// EndOfTime ("never"); sums that would pass them stay there (saturated), and a saturated value
/// reads back as an infinite number of seconds.
/// </summary>
public readonly struct UniverseTime : IEquatable<UniverseTime>, IComparable<UniverseTime>
{
    private const double NANOSECONDS_PER_SECOND = 1e9;

    public static readonly UniverseTime Zero = default;

    public static readonly UniverseTime EndOfTime = new(Int128.MaxValue);

    /// <summary>
    /// The negation of EndOfTime, so NegativeValue maps the two ends onto each other.
    /// </summary>
    public static readonly UniverseTime BeginningOfTime = new(-Int128.MaxValue);

    public readonly Int128 Nanoseconds;

    private UniverseTime(Int128 nanoseconds) => Nanoseconds = Int128.Clamp(nanoseconds, -Int128.MaxValue, Int128.MaxValue);

    /// <summary>
    /// Infinite seconds give the matching end of time; NaN gives zero, as a time is never NaN.
    /// </summary>
    public UniverseTime(double seconds)
    {
        if (double.IsNaN(seconds))
            Nanoseconds = Int128.Zero;
        else if (seconds >= (double)Int128.MaxValue / NANOSECONDS_PER_SECOND)
            Nanoseconds = Int128.MaxValue;
        else if (seconds <= -(double)Int128.MaxValue / NANOSECONDS_PER_SECOND)
            Nanoseconds = -Int128.MaxValue;
        else
            Nanoseconds = (Int128)Math.Round(seconds * NANOSECONDS_PER_SECOND);
    }

    public static UniverseTime FromNanoseconds(Int128 nanoseconds) => new(nanoseconds);

    public double Seconds()
    {
        if (Nanoseconds == Int128.MaxValue)
            return double.PositiveInfinity;
        if (Nanoseconds == -Int128.MaxValue)
            return double.NegativeInfinity;
        // Whole seconds and the remainder apart, so times far from zero keep their fraction.
        var (whole, rest) = Int128.DivRem(Nanoseconds, 1_000_000_000);
        return (double)whole + (double)rest / NANOSECONDS_PER_SECOND;
    }

    public bool IsSaturated() => Nanoseconds == Int128.MaxValue || Nanoseconds == -Int128.MaxValue;

    public bool IsEndOfTime() => Nanoseconds == Int128.MaxValue;

    public UniverseTime NegativeValue => new(-Nanoseconds);

    public static UniverseTime Min(UniverseTime a, UniverseTime b) => a.Nanoseconds <= b.Nanoseconds ? a : b;

    public static UniverseTime Max(UniverseTime a, UniverseTime b) => a.Nanoseconds >= b.Nanoseconds ? a : b;

    /// <summary>
    /// A saturated left side stays as it is; a saturated right side wins otherwise.
    /// </summary>
    public static UniverseTime operator +(UniverseTime a, UniverseTime b)
    {
        if (a.IsSaturated())
            return a;
        if (b.IsSaturated())
            return b;
        // Both lie within ±Int128.MaxValue, so only a sum of like signs can overflow.
        if (b.Nanoseconds > 0 && a.Nanoseconds > Int128.MaxValue - b.Nanoseconds)
            return EndOfTime;
        if (b.Nanoseconds < 0 && a.Nanoseconds < -Int128.MaxValue - b.Nanoseconds)
            return BeginningOfTime;
        return new(a.Nanoseconds + b.Nanoseconds);
    }

    public static UniverseTime operator -(UniverseTime a, UniverseTime b) => a + b.NegativeValue;

    public static UniverseTime operator -(UniverseTime a) => a.NegativeValue;

    public static UniverseTime operator +(UniverseTime a, double seconds) => a + new UniverseTime(seconds);

    public static UniverseTime operator -(UniverseTime a, double seconds) => a + new UniverseTime(-seconds);

    public static UniverseTime operator +(double seconds, UniverseTime a) => new UniverseTime(seconds) + a;

    public static UniverseTime operator -(double seconds, UniverseTime a) => new UniverseTime(seconds) - a;

    public static UniverseTime operator *(UniverseTime a, long factor) => factor * a;

    public static UniverseTime operator *(long factor, UniverseTime a)
    {
        if (factor == 0)
            return Zero;
        if (a.IsSaturated())
            return factor > 0 ? a : a.NegativeValue;
        var product = (double)factor * (double)a.Nanoseconds;
        if (Math.Abs(product) >= (double)Int128.MaxValue)
            return product > 0 ? EndOfTime : BeginningOfTime;
        return new(a.Nanoseconds * factor);
    }

    /// <summary>
    /// Exact to the nanosecond, rounding toward zero. A saturated time stays at its end (or the
    /// other end for a negative divisor).
    /// </summary>
    public static UniverseTime operator /(UniverseTime a, long divisor)
        => a.IsSaturated() ? (divisor < 0 ? a.NegativeValue : a) : new(a.Nanoseconds / divisor);

    /// <summary>
    /// The remainder takes the sign of the left side, as for integers. A saturated left side stays
    /// as it is.
    /// </summary>
    public static UniverseTime operator %(UniverseTime a, UniverseTime b)
        => a.IsSaturated() ? a : new(a.Nanoseconds % b.Nanoseconds);

    public static bool operator ==(UniverseTime a, UniverseTime b) => a.Nanoseconds == b.Nanoseconds;
    public static bool operator !=(UniverseTime a, UniverseTime b) => a.Nanoseconds != b.Nanoseconds;
    public static bool operator <(UniverseTime a, UniverseTime b) => a.Nanoseconds < b.Nanoseconds;
    public static bool operator >(UniverseTime a, UniverseTime b) => a.Nanoseconds > b.Nanoseconds;
    public static bool operator <=(UniverseTime a, UniverseTime b) => a.Nanoseconds <= b.Nanoseconds;
    public static bool operator >=(UniverseTime a, UniverseTime b) => a.Nanoseconds >= b.Nanoseconds;

    public static bool operator <(UniverseTime a, double seconds) => a.Seconds() < seconds;
    public static bool operator >(UniverseTime a, double seconds) => a.Seconds() > seconds;
    public static bool operator <=(UniverseTime a, double seconds) => a.Seconds() <= seconds;
    public static bool operator >=(UniverseTime a, double seconds) => a.Seconds() >= seconds;

    public bool Equals(UniverseTime other) => Nanoseconds == other.Nanoseconds;

    public override bool Equals(object? obj) => obj is UniverseTime other && Equals(other);

    public override int GetHashCode() => Nanoseconds.GetHashCode();

    public int CompareTo(UniverseTime other) => Nanoseconds.CompareTo(other.Nanoseconds);

    public override string ToString() => Seconds().ToString(CultureInfo.InvariantCulture);
}
