/*
 * Represents a duration loaded from XML as any mix of years, months, weeks, days, hours, minutes
 * and seconds, and formats durations for display. OnDataLoad calls Populate, which sums the set
 * fields into one cached second count and then rewrites the fields as a normalized breakdown. The
 * conversions, IsValid and Format read only that cache. The static ToNearest, ToBreakdown and
 * ToSeconds helpers work on raw seconds or UniverseTime values and write into caller-supplied
 * spans or a SpanBuilder; of these, only AllocateNearestString produces a string.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN;
#nullable enable

[XmlRoot("TimeSpan")]
public class TimeSpanReference : ContextReference
{
    private const double SecondsPerWeek = Constants.WEEK_TO_SECOND;
    private const double SecondsPerDay = Constants.DAY_TO_SECOND;
    private const double SecondsPerHour = Constants.HOUR_TO_SECOND;
    private const double SecondsPerMinute = Constants.MINUTE_TO_SECOND;

    public TimeSpanReference() { }
    public TimeSpanReference(Mod mod, double seconds)
    {
        Seconds = seconds;
        OnDataLoad(mod);
    }
    public TimeSpanReference(double seconds)
    {
        Seconds = seconds;
        OnDataLoad(Mod.Empty);
    }
    [XmlIgnore]
    private double _value = double.NaN;
    /// <summary>
    /// Each unit attribute is NaN when absent; GetTotalSeconds skips the NaN fields and adds the
    /// rest.
    /// </summary>
    [XmlAttribute("Years")]
    public double Years = double.NaN;
    [XmlAttribute("Months")]
    public double Months = double.NaN;
    [XmlAttribute("Weeks")]
    public double Weeks = double.NaN;
    [XmlAttribute("Days")]
    public double Days = double.NaN;
    [XmlAttribute("Hours")]
    public double Hours = double.NaN;
    [XmlAttribute("Minutes")]
    public double Minutes = double.NaN;
    [XmlAttribute("Seconds")]
    public double Seconds = double.NaN;
    
    public void Populate()
    {
        var seconds = GetTotalSeconds();
        // When every unit field is NaN, Populate returns early and leaves both the cache and the
        // fields unchanged.
        if (double.IsNaN(seconds))
        {
            return;
        }
        _value = seconds;
        // The breakdown uses a 365-day year (31536000 s) and a 30-day month (2592000 s). For
        // 40,000,000 s, Years = 1 and 8,464,000 s remain; Months = 3 and 688,000 s remain; Weeks =
        // 1, and so on down to minutes.
        var remaining = seconds;
        Years = Math.Floor(remaining * (1.0 / 31536000));
        remaining -= Years * 31536000.0;
        Months = Math.Floor(remaining * (1.0 / 2592000));
        remaining -= Months * 2592000.0;
        Weeks = Math.Floor(remaining * (1.0 / 604800));
        remaining -= Weeks * SecondsPerWeek;
        Days = Math.Floor(remaining * (1.0 / 86400));
        remaining -= Days * SecondsPerDay;
        Hours = Math.Floor(remaining * (1.0 / 3600));
        remaining -= Hours * SecondsPerHour;
        Minutes = Math.Floor(remaining * (1.0 / 60));
        remaining -= Minutes * SecondsPerMinute;
        // Seconds keeps whatever is left over, including any fraction.
        Seconds = remaining;
    }
    
    public static TimeSpanReference FromEpoch(UniverseTime seconds)
    {
        return new TimeSpanReference(Mod.Empty, seconds.Seconds());
    }
    public static TimeSpanReference FromSeconds(double seconds)
    {
        return new TimeSpanReference(Mod.Empty, seconds);
    }
    /// <summary>
    /// Returns the cached total, which is NaN when nothing was set.
    /// </summary>
    public static implicit operator double(TimeSpanReference reference)
    {
        return reference._value;
    }
    public override void OnDataLoad(Mod mod)
    {
        Populate();
    }
    public double GetSeconds()
    {
        return _value;
    }
    public override bool IsValid()
    {
        return !double.IsNaN(_value);
    }

    public static void ToNearest(UniverseTime simTime, ref SpanBuilder sb)
    {
        ToNearest(simTime.Seconds(), ref sb);
    }
    
    /// <summary>
    /// Chooses the unit from the magnitude but formats the signed value, so -90 prints as -90
    /// seconds. The bands are: under 1 s, milliseconds; under 180 s, seconds; under 3 hours,
    /// minutes; under 3 days, hours; under three 365-day years, days; up to 1000 such years, years;
    /// beyond that, millennia. For example, 5000 s falls in the minute band and prints 83.33
    /// minutes.
    /// </summary>
    public static void ToNearest(double value, ref SpanBuilder sb)
    {
        if (double.IsNaN(value))
        {
            sb.Append("NaN");
            return;
        }

        var absValue = Math.Abs(value);
        switch (absValue)
        {
            // Only zero or the smallest positive double reaches this case, and it prints 0 with no
            // unit.
            case <= double.Epsilon:
                sb.Append("0");
                return;
            case < 1:
                // The int cast truncates toward zero, so 0.2507 s prints 250 milliseconds.
                sb.Append((int)(value * 1000));
                sb.Append(" milliseconds");
                return;
            case < 180.0:
                sb.Append(value, "0.##");
                sb.Append(" seconds");
                return;
            case < 10800.0:
                sb.Append(value * (1.0 / 60), "0.##");
                sb.Append(" minutes");
                return;
            case < 259200.0:
                sb.Append(value * (1.0 / 3600), "0.##");
                sb.Append(" hours");
                return;
            case < 94608000.0:
                sb.Append(value * (1.0 / 86400), "0.##");
                sb.Append(" days");
                return;
            case <= 31536000000.0:
                sb.Append(value * (1.0 / 31536000), "0.##");
                sb.Append(" years");
                return;
            default:
                sb.Append(value * (1.0 / 31536000000.0), "0.##");
                sb.Append(" millennia");
                break;
        }
    }

    public static ReadOnlySpan<char> ToNearest(UniverseTime simTime, Span<char> buffer)
    {
        return ToNearest(simTime.Seconds(), buffer);
    }

    public static ReadOnlySpan<char> ToNearest(double value, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(value, ref sb);
        return sb.Written;
    }
    
    public static Span<char> ToBreakdown(UniverseTime value, Span<char> buffer)
    {
        return ToBreakdown(value.Seconds(), buffer);
    }
    
    public static Span<char> ToBreakdown(double value, Span<char> buffer)
    {
        if (double.IsNaN(value))
        {
            var len = Math.Min("NaN".Length, buffer.Length);
            "NaN".AsSpan(0, len).CopyTo(buffer);
            return buffer[..len];
        }

        // Negative input is clamped to 0, and fractions are rounded up to whole seconds before
        // splitting. For example, 90061.2 becomes 90062, written as 1d 1h 1m 2s. Weeks and months
        // are not used, so 40 days prints 40d.
        var totalSeconds = (long)Math.Ceiling(value < 0 ? 0 : value);

        const long year = 31536000;
        const long day  = 86400;
        const long hour = 3600;
        const long minute = 60;

        var y = totalSeconds / year;
        totalSeconds %= year;
        var d = totalSeconds / day;
        totalSeconds %= day;
        var h = totalSeconds / hour;
        totalSeconds %= hour;
        var m = totalSeconds / minute;
        var s = totalSeconds % minute;

        var pos = 0;
        WriteUnit(buffer, ref pos, y, 'y');
        WriteUnit(buffer, ref pos, d, 'd');
        WriteUnit(buffer, ref pos, h, 'h');
        WriteUnit(buffer, ref pos, m, 'm');
        WriteUnit(buffer, ref pos, s, 's');
        // Every unit was zero, so this writes 0s rather than returning an empty span.
        if (pos == 0)
        {
            WriteUnit(buffer, ref pos, 0, 's', force: true);
        }
        return buffer[..pos];
    }

    public static void ToNearest(TimeUnit unit, UniverseTime value, ref SpanBuilder sb)
    {
        ToNearest(unit, value.Seconds(), ref sb);
    }
    
    public static void ToNearest(TimeUnit unit, double value, ref SpanBuilder sb)
    {
        if (double.IsNaN(value))
        {
            sb.Append("NaN");
            return;
        }

        // The caller fixes the unit here instead of the magnitude choosing it. Any unit not
        // listed, including Seconds, prints raw seconds. Weeks, months and years use 7, 30 and 365
        // days.
        var (converted, suffix) = unit switch
        {
            TimeUnit.Minutes => (value * (1.0 / 60), " minutes"),
            TimeUnit.Hours => (value * (1.0 / 3600), " hours"),
            TimeUnit.Days => (value * (1.0 / 86400), " days"),
            TimeUnit.Weeks => (value * (1.0 / 604800), " weeks"),
            TimeUnit.Months => (value * (1.0 / 2592000), " months"),
            TimeUnit.Years => (value * (1.0 / 31536000), " years"),
            _ => (value, " seconds"),
        };
        sb.Append(converted, "0.##");
        sb.Append(suffix);
    }

    public static ReadOnlySpan<char> ToNearest(TimeUnit unit, UniverseTime value, Span<char> buffer)
    {
        return ToNearest(unit, value.Seconds(), buffer);
    }
    public static ReadOnlySpan<char> ToNearest(TimeUnit unit, double value, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(unit, value, ref sb);
        return sb.Written;
    }

    /// <summary>
    /// Allocates the buffer on the stack, so only the final string is allocated on the heap;
    /// bufferSize must stay small enough for stackalloc.
    /// </summary>
    public static string AllocateNearestString(TimeUnit unit, double value, int bufferSize = 128)
    {
        Span<char> buffer = stackalloc char[bufferSize];
        return ToNearest(unit, value, buffer).ToString();
    }

    /// <summary>
    /// Formats the cached total using the magnitude-based bands.
    /// </summary>
    protected override void Format(ref SpanBuilder sb)
    {
        ToNearest(_value, ref sb);
    }
    private double GetTotalSeconds()
    {
        if (double.IsNaN(Seconds) &&
            double.IsNaN(Minutes) &&
            double.IsNaN(Hours) &&
            double.IsNaN(Days) &&
            double.IsNaN(Weeks) &&
            double.IsNaN(Months) &&
            double.IsNaN(Years))
        {
            return double.NaN;
        }

        double seconds = 0;
        if (!double.IsNaN(Years))
            seconds += Years * 31536000.0;
        if (!double.IsNaN(Months))
            seconds += Months * 2592000.0;
        if (!double.IsNaN(Weeks))
            seconds += Weeks * SecondsPerWeek;
        if (!double.IsNaN(Days))
            seconds += Days * SecondsPerDay;
        if (!double.IsNaN(Hours))
            seconds += Hours * SecondsPerHour;
        if (!double.IsNaN(Minutes))
            seconds += Minutes * SecondsPerMinute;
        if (!double.IsNaN(Seconds))
            seconds += Seconds;
        return seconds;
    }
    /// <summary>
    /// TimeSpan.FromSeconds throws on NaN, so check IsValid before converting an unset reference.
    /// </summary>
    public static implicit operator TimeSpan(TimeSpanReference reference)
    {
        return TimeSpan.FromSeconds(reference._value);
    }
    public static TimeSpanReference From(UniverseTime epoch) => FromSeconds(epoch.Seconds());

    /// <summary>
    /// Multiplies by the unit's length in seconds, so 2 Days gives 172800. Units that are not
    /// listed pass through unchanged.
    /// </summary>
    public static double ToSeconds(double value, TimeUnit unit)
    {
        return unit switch
        {
            TimeUnit.Seconds => value,
            TimeUnit.Minutes => value * 60.0,
            TimeUnit.Hours => value * 3600.0,
            TimeUnit.Days => value * 86400.0,
            TimeUnit.Weeks => value * 604800.0,
            TimeUnit.Months => value * 2592000.0,
            TimeUnit.Years => value * 31536000.0,
            _ => value
        };
    }

    /// <summary>
    /// Appends a number and a one-letter unit, with a space before it unless it comes first. Zero
    /// or negative amounts are skipped unless force is set. Writes stop at the end of the buffer: a
    /// number that does not fit adds no digits, though the space and the unit may still be written.
    /// </summary>
    internal static void WriteUnit(Span<char> buffer, ref int pos, long amount, char unit, bool force = false)
    {
        if (amount <= 0 && !force) return;
        
        // Insert space if not at the start
        if (pos > 0 && pos < buffer.Length) buffer[pos++] = ' ';
        
        // Write Number
        amount.TryFormat(buffer.Slice(pos), out var written);
        pos += written;
        
        // Write Unit
        if (pos < buffer.Length) buffer[pos++] = unit;
    }
}
