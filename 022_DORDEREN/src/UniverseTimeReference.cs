/*
 * Reads a point in universe time from XML, either as an invariant-culture Int128 nanosecond string
 * or as legacy unit fields that add together. The nanosecond form wins when it parses; otherwise
 * the legacy fields are summed, and the conversion gives zero when none is set.
 */
using System.Xml.Serialization;
using static Ellatix.Localization.Localizer;

namespace DORDEREN;

public class UniverseTimeReference : IDataReference
{
    public const string NANOS_ATTRIBUTE = nameof(Nanos);

    [XmlAttribute(NANOS_ATTRIBUTE)]
    public string? Nanos;

    [XmlAttribute]
    public double Years = double.NaN;

    [XmlAttribute]
    public double Months = double.NaN;

    [XmlAttribute]
    public double Weeks = double.NaN;

    [XmlAttribute]
    public double Days = double.NaN;
    
    [XmlAttribute]
    public double Hours = double.NaN;

    [XmlAttribute]
    public double Minutes = double.NaN;

    [XmlAttribute]
    public double Seconds = double.NaN;

    public UniverseTimeReference() { }

    /// <summary>
    /// Stores the time as invariant nanosecond text, so a reference built from a UniverseTime takes
    /// the Nanos path.
    /// </summary>
    public UniverseTimeReference(UniverseTime time) => Nanos = time.Nanoseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool IsValid()
    {
        // A Nanos value that fails to parse makes the reference invalid even when legacy fields
        // are set, though the conversion still falls back to them.
        return Nanos is null
            ? !double.IsNaN(LegacyTotalSeconds())
            : System.Int128.TryParse(Nanos, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    public void OnDataLoad(Mod mod)
    { }

    public static implicit operator UniverseTime(UniverseTimeReference data) 
    {
        if (data.Nanos is not null && System.Int128.TryParse(data.Nanos, System.Globalization.CultureInfo.InvariantCulture, out var nanos))
        {
            return UniverseTime.FromNanoseconds(nanos);
        }

        var totalSeconds = data.LegacyTotalSeconds();
        return double.IsNaN(totalSeconds) ? UniverseTime.Zero : new UniverseTime(totalSeconds);
    }

    private double LegacyTotalSeconds()
    {
        // NaN marks an unset field; when all are unset this returns NaN, so absence stays distinct
        // from zero.
        if (double.IsNaN(Seconds) && double.IsNaN(Minutes) && double.IsNaN(Hours)
            && double.IsNaN(Days) && double.IsNaN(Weeks) && double.IsNaN(Months) && double.IsNaN(Years))
        {
            return double.NaN;
        }

        double totalSeconds = 0;
        if (!double.IsNaN(Years))
        {
            // Calendar units have fixed lengths; e.g. Days=1 and Hours=2 give 86400 + 7200 = 93600
            // seconds.
            totalSeconds += Years * 31536000.0; // 365 days
        }

        if (!double.IsNaN(Months))
        {
            totalSeconds += Months * 2592000.0; // 30 days
        }

        if (!double.IsNaN(Weeks))
        {
            totalSeconds += Weeks * 604800.0; // 7 days
        }

        if (!double.IsNaN(Days))
        {
            totalSeconds += Days * 86400.0; // 24 hours
        }

        if (!double.IsNaN(Hours))
        {
            totalSeconds += Hours * 3600.0; // 60 minutes
        }

        if (!double.IsNaN(Minutes))
        {
            totalSeconds += Minutes * 60.0; // 60 seconds
        }

        if (!double.IsNaN(Seconds))
        {
            totalSeconds += Seconds;
        }

        return totalSeconds;
    }
}
