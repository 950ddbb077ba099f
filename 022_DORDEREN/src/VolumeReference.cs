/*
 * Holds a volume given as optional cubic-metre, cubic-centimetre and cubic-millimetre attributes
 * and folds them into one cubic-metre total, which callers read through InMetersCubed or an
 * implicit double conversion. NaN marks an unset attribute; the ShouldSerialize methods leave such
 * attributes out of the XML and SetValue skips them. Only OnDataLoad computes the total, so a
 * deserialised instance reads as NaN until it has run. ToNearest shows any cubic-metre value in a
 * litre-based unit that suits its size.
 */
using Core;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class VolumeReference : ContextReference
{

    [XmlAttribute("M3")]
    public double M3 = double.NaN;

    [XmlAttribute("Cm3")]
    public double Cm3 = double.NaN;

    [XmlAttribute("Mm3")]
    public double Mm3 = double.NaN;

    [XmlIgnore]
    private double _value = double.NaN;

    public bool ShouldSerializeM3() => !double.IsNaN(M3);
    public bool ShouldSerializeCm3() => !double.IsNaN(Cm3);
    public bool ShouldSerializeMm3() => !double.IsNaN(Mm3);

    public VolumeReference()
    {
    }

    public VolumeReference(double volumeM3) : this(Mod.Empty, volumeM3)
    {
    }

    public VolumeReference(Mod mod, double volumeM3)
    {
        M3 = volumeM3;
        OnDataLoad(mod);
    }

    public static implicit operator double(VolumeReference d) => d._value;

    private void SetValue()
    {
        if (double.IsNaN(M3) && double.IsNaN(Cm3) && double.IsNaN(Mm3))
        {
            _value = double.NaN;
            return;
        }

        // Example: M3 = 1 and Cm3 = 500 give 1 + 500 × 1e-6 = 1.0005 m³.
        _value = 0;

        if (!double.IsNaN(M3))
            _value += M3;

        if (!double.IsNaN(Cm3))
            _value += Cm3 * 1e-6;   // cubic centimeters → m³

        if (!double.IsNaN(Mm3))
            _value += Mm3 * 1e-9;   // cubic millimeters → m³
    }

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Always most appropriate
    /// </summary>
    public double InMetersCubed() => _value;

    /// <summary>
    /// Convert stored cubic meters into cubic centimeters.
    /// </summary>
    public double InCentimetersCubed() => _value * 1e6;

    public override bool IsValid() => !double.IsNaN(_value);

    public static ReadOnlySpan<char> ToNearest(double value, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(value, ref sb);
        return sb.Written;
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);

    public static void ToNearest(double metersCubed, ref SpanBuilder sb)
    {
        switch (metersCubed)
        {
            // Both infinities print Infinity. NaN is matched before the range cases, all of which
            // it would fail, so it never reaches the ML default.
            case double.PositiveInfinity: sb.Append("Infinity".AsSpan()); return;
            case double.NegativeInfinity: sb.Append("Infinity".AsSpan()); return;
            case double.NaN: sb.Append("NaN".AsSpan()); return;

            case < 0:
                sb.Append("Invalid".AsSpan());
                return;

            // Output is in litres although storage is in m³, with 1 m³ = 1000 L: 5e-7 m³ prints as
            // 500.00 µL, 2e-4 as 200.00 mL and 0.5 as 500.00 L.
            case <= double.Epsilon:
                sb.Append("0 L".AsSpan());
                return;

            case < 1e-6:
                sb.Append(metersCubed * 1e+9, "F2".AsSpan());
                sb.Append(" µL".AsSpan());
                return;

            case < 1e-3:
                sb.Append(metersCubed * 1e+6, "F2".AsSpan());
                sb.Append(" mL".AsSpan());
                return;

            case < 1.0:
                sb.Append(metersCubed * 1000.0, "F2".AsSpan());
                sb.Append(" L".AsSpan());
                return;

            // One cubic metre is one kilolitre, so this case multiplies by 1.0: 3 m³ prints as
            // 3.00 kL, and in the default case 2500 m³ prints as 2.50 ML.
            case < 1000.0:
                sb.Append(metersCubed * 1.0, "F2".AsSpan());
                sb.Append(" kL".AsSpan());
                return;

            default:
                sb.Append(metersCubed * 1e-3, "F2".AsSpan());
                sb.Append(" ML".AsSpan());
                return;
        }
    }
    public bool IsNaN() => double.IsNaN(_value);
}
