using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class RadiationDoseReference : ContextReference
{
    [XmlAttribute("Sv")]
    public double Sv = double.NaN;

    [XmlAttribute("mSv")]
    public double MilliSv = double.NaN;

    [XmlAttribute("uSv")]
    public double MicroSv = double.NaN;

    /// <summary>
    /// The resolved value in sieverts, set during data loading.
    /// </summary>
    [XmlIgnore]
    private double _value = double.NaN;

    /// <summary>
    /// Serialization hook for <see cref="Sv"/>.
    /// </summary>
    public bool ShouldSerializeSv() => !double.IsNaN(Sv);

    /// <summary>
    /// Serialization hook for <see cref="MilliSv"/>.
    /// </summary>
    public bool ShouldSerializeMilliSv() => !double.IsNaN(MilliSv);

    /// <summary>
    /// Serialization hook for <see cref="MicroSv"/>.
    /// </summary>
    public bool ShouldSerializeMicroSv() => !double.IsNaN(MicroSv);

    /// <summary>
    /// Converts to the resolved value, which stays NaN until data loading has run.
    /// </summary>
    public static implicit operator double(RadiationDoseReference r) => r._value;

    /// <summary>
    /// Aggregates dose values into <see cref="_value"/>; unspecified components are ignored.
    /// </summary>
    private void SetValue()
    {
        // With no unit given the value stays NaN, so IsValid reports false rather than a zero
        // dose.
        if (double.IsNaN(Sv) && double.IsNaN(MilliSv) && double.IsNaN(MicroSv))
        {
            _value = double.NaN;
            return;
        }

        // Every unit that is set is added, so 1 Sv together with 500 mSv resolves to 1.5 Sv.
        _value = 0;
        if (!double.IsNaN(Sv))
        {
            _value += Sv;
        }
        if (!double.IsNaN(MilliSv))
        {
            _value += MilliSv * 1e-3;
        }
        if (!double.IsNaN(MicroSv))
        {
            _value += MicroSv * 1e-6;
        }
    }

    public RadiationDoseReference() { }
    public RadiationDoseReference(Sieverts sieverts)
        : this(Mod.Empty, sieverts.Value())
    {
    }

    public RadiationDoseReference(double sieverts)
        : this(Mod.Empty, sieverts)
    {
    }

    /// <summary>
    /// Initializes the reference and resolves its value against the given mod context.
    /// </summary>
    public RadiationDoseReference(Mod mod, double sieverts)
    {
        // Only the sievert field is set; the other units stay NaN and add nothing.
        Sv = sieverts;
        OnDataLoad(mod);
    }


    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Returns the resolved dose as a <see cref="Sieverts"/>.
    /// </summary>
    public Sieverts InSieverts() => new(_value);

    /// <summary>
    /// NaN fails this comparison, so an unset dose is invalid, as is a negative one.
    /// </summary>
    public override bool IsValid() => _value >= 0;

    /// <summary>
    /// Formats a dose as millisieverts (mSv).
    /// </summary>
    public static ReadOnlySpan<char> ToMillisieverts(Sieverts sieverts, Span<char> buffer)
    {
        var sb = new Core.SpanBuilder(buffer);
        ToMillisieverts(sieverts, ref sb);
        return sb.Written;
    }

    /// <summary>
    /// Formats a dose with the largest SI unit that keeps its ordinary exponent within zero through three.
    /// </summary>
    public static ReadOnlySpan<char> ToNearest(Sieverts sieverts, Span<char> buffer)
    {
        var sb = new Core.SpanBuilder(buffer);
        ToNearest(sieverts, ref sb);
        return sb.Written;
    }

    /// <summary>
    /// Appends the largest SI unit whose ordinary exponent is between zero and three.
    /// </summary>
    public static void ToNearest(
        Sieverts dose,
        ref Core.SpanBuilder sb,
        bool fullUnitName = false,
        int significantFigures = 0
    )
    {
        double sv = dose.Value();
        double magnitude = Math.Abs(sv);
        // NaN is checked first because it would fail every range comparison below and be printed
        // as sieverts.
        if (double.IsNaN(magnitude))
        {
            sb.Append("NaN".AsSpan());
        }
        else if (magnitude <= double.Epsilon)
        {
            sb.Append((fullUnitName ? "0 sieverts" : "0 Sv").AsSpan());
        }
        else if (magnitude < 0.001)
        {
            AppendValue(sv * 1e6, significantFigures, ref sb);
            sb.Append((fullUnitName ? " microsieverts" : " µSv").AsSpan());
        }
        else if (magnitude < 1)
        {
            AppendValue(sv * 1e3, significantFigures, ref sb);
            sb.Append((fullUnitName ? " millisieverts" : " mSv").AsSpan());
        }
        else
        {
            AppendValue(sv, significantFigures, ref sb);
            sb.Append((fullUnitName ? " sieverts" : " Sv").AsSpan());
        }
    }

    private static void AppendValue(double value, int significantFigures, ref Core.SpanBuilder sb)
    {
        // With no figure count, two decimals are used; otherwise decimals = figures - 1 -
        // floor(log10|value|), so 250 with 3 figures gives F0 and 1.5 with 3 figures gives F2,
        // clamped to F0 through F12.
        int digits = significantFigures <= 0
            ? 2
            : Math.Clamp(significantFigures - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value))),
                0, FixedPointFormats.Length - 1);
        sb.Append(value, FixedPointFormats[digits].AsSpan());
    }

    private static readonly string[] FixedPointFormats =
    [
        "F0", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12"
    ];


    public static void ToMillisieverts(Sieverts dose, ref Core.SpanBuilder sb)
    {
        double sv = dose.Value();
        if (double.IsNaN(sv))
        {
            sb.Append("NaN".AsSpan());
            return;
        }

        const string fmt = "F3";
        sb.Append(sv * 1e3, fmt.AsSpan());
        sb.Append(" mSv".AsSpan());
    }

    protected override void Format(ref Core.SpanBuilder sb)
    {
        ToMillisieverts(InSieverts(), ref sb);
    }
}
