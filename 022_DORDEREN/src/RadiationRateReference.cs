using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class RadiationRateReference : ContextReference
{
    [XmlAttribute("SvPerHour")]
    public double SvPerHour = double.NaN;

    [XmlAttribute("mSvPerHour")]
    public double MilliSvPerHour = double.NaN;

    [XmlAttribute("uSvPerHour")]
    public double MicroSvPerHour = double.NaN;

    [XmlAttribute("mSvPerDay")]
    public double MilliSvPerDay = double.NaN;

    [XmlAttribute("mSvPerYear")]
    public double MilliSvPerYear = double.NaN;

    /// <summary>
    /// Serialization hook for <see cref="SvPerHour"/>.
    /// </summary>
    public bool ShouldSerializeSvPerHour() => !double.IsNaN(SvPerHour);

    /// <summary>
    /// Serialization hook for <see cref="MilliSvPerHour"/>.
    /// </summary>
    public bool ShouldSerializeMilliSvPerHour() => !double.IsNaN(MilliSvPerHour);

    /// <summary>
    /// Serialization hook for <see cref="MicroSvPerHour"/>.
    /// </summary>
    public bool ShouldSerializeMicroSvPerHour() => !double.IsNaN(MicroSvPerHour);

    /// <summary>
    /// Serialization hook for <see cref="MilliSvPerDay"/>.
    /// </summary>
    public bool ShouldSerializeMilliSvPerDay() => !double.IsNaN(MilliSvPerDay);

    /// <summary>
    /// Serialization hook for <see cref="MilliSvPerYear"/>.
    /// </summary>
    public bool ShouldSerializeMilliSvPerYear() => !double.IsNaN(MilliSvPerYear);

    /// <summary>
    /// The resolved value in sieverts per second, set during data loading.
    /// </summary>
    [XmlIgnore]
    private double _value = double.NaN;

    /// <summary>
    /// Converts to the resolved rate in sieverts per second, which is NaN until data loading has
    /// run.
    /// </summary>
    public static implicit operator double(RadiationRateReference r) => r._value;

    /// <summary>
    /// Aggregates dose-rate values into <see cref="_value"/> in sieverts per second;
    /// unspecified components are ignored.
    /// </summary>
    private void SetValue()
    {
        const double secondsPerDay = 86400;
        // A year is taken as 365 days of 86400 seconds.
        const double secondsPerYear = 3.1536e7;
        // With no unit given the rate stays NaN, so IsValid reports false.
        if (
            double.IsNaN(SvPerHour) &&
            double.IsNaN(MilliSvPerHour) &&
            double.IsNaN(MicroSvPerHour) &&
            double.IsNaN(MilliSvPerDay) &&
            double.IsNaN(MilliSvPerYear)
        )
        {
            _value = double.NaN;
            return;
        }

        // All set units are summed after conversion to Sv/s; 3.6 mSv/h adds 1e-6 Sv/s.
        _value = 0;
        if (!double.IsNaN(SvPerHour))
        {
            _value += SvPerHour / 3600;
        }
        if (!double.IsNaN(MilliSvPerHour))
        {
            _value += MilliSvPerHour * 1e-3 / 3600;
        }
        if (!double.IsNaN(MicroSvPerHour))
        {
            _value += MicroSvPerHour * 1e-6 / 3600;
        }
        if (!double.IsNaN(MilliSvPerDay))
        {
            _value += MilliSvPerDay * 1e-3 / secondsPerDay;
        }
        if (!double.IsNaN(MilliSvPerYear))
        {
            _value += MilliSvPerYear * 1e-3 / secondsPerYear;
        }
    }

    public RadiationRateReference() { }
    public RadiationRateReference(SievertsPerSecond rate)
        : this(Mod.Empty, rate.Value())
    {
    }

    public RadiationRateReference(double sievertsPerSecond)
        : this(Mod.Empty, sievertsPerSecond)
    {
    }

    /// <summary>
    /// Initializes the reference and resolves its value against the given mod context.
    /// </summary>
    public RadiationRateReference(Mod mod, double sievertsPerSecond)
    {
        // The per-second rate is stored as Sv per hour because that is the unit field that gets
        // serialized; loading divides it back by 3600.
        SvPerHour = sievertsPerSecond * 3600;
        OnDataLoad(mod);
    }

    /// <summary>
    /// Creates a resolved reference from a dose rate in millisieverts per hour.
    /// </summary>
    public static RadiationRateReference FromMilliSievertsPerHour(double milliSievertsPerHour)
    {
        var reference = new RadiationRateReference
        {
            MilliSvPerHour = milliSievertsPerHour,
        };

        // Object initializers run after the constructor, so the value is resolved only once the
        // field has been set.
        reference.OnDataLoad(Mod.Empty);
        return reference;
    }

    /// <summary>
    /// Creates a resolved reference from a dose rate in millisieverts per day.
    /// </summary>
    public static RadiationRateReference FromMilliSievertsPerDay(double milliSievertsPerDay)
    {
        var reference = new RadiationRateReference
        {
            MilliSvPerDay = milliSievertsPerDay,
        };

        reference.OnDataLoad(Mod.Empty);
        return reference;
    }
    

    /// <summary>
    /// Resolves the configured dose-rate components into sieverts per second.
    /// </summary>
    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Returns the resolved dose rate as a <see cref="SievertsPerSecond"/>.
    /// </summary>
    public SievertsPerSecond InSievertsPerSecond() => new(_value);

    /// <summary>
    /// NaN fails this comparison, so an unset rate is invalid, as is a negative one.
    /// </summary>
    public override bool IsValid() => _value >= 0;

    /// <summary>
    /// Appends the largest SI dose unit whose hourly magnitude normally has exponent zero through three.
    /// </summary>
    public static void ToNearest(
        SievertsPerSecond rate,
        ref Core.SpanBuilder sb,
        bool fullUnitName = false,
        int significantFigures = 0)
    {
        // The dose over one hour is formatted and then given a per-hour suffix, so 1e-6 Sv/s reads
        // 3.6 mSv/h.
        RadiationDoseReference.ToNearest(rate.Integrate(3600), ref sb, fullUnitName, significantFigures);
        sb.Append((fullUnitName ? " per hour" : "/h").AsSpan());
    }

    /// <summary>
    /// Appends the dose rate as millisieverts per hour.
    /// </summary>
    public static void ToMillisieverts(SievertsPerSecond rate, ref Core.SpanBuilder sb)
    {
        RadiationDoseReference.ToMillisieverts(rate.Integrate(3600), ref sb);
        sb.Append("/h".AsSpan());
    }

    /// <summary>
    /// Formats the rate as millisieverts per hour (mSv/h).
    /// </summary>
    public static ReadOnlySpan<char> ToMillisieverts(SievertsPerSecond rate, Span<char> buffer)
    {
        var sb = new Core.SpanBuilder(buffer);
        ToMillisieverts(rate, ref sb);
        return sb.Written;
    }

    protected override void Format(ref Core.SpanBuilder sb)
    {
        ToMillisieverts(InSievertsPerSecond(), ref sb);
    }
}
