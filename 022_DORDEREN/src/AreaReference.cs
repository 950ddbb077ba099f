/*
 * Holds an area read from XML as up to four optional unit attributes and folds them into one
 * square-metre value, which callers read through InMetersSquared or an implicit double conversion.
 * NaN marks an unset attribute: the ShouldSerialize methods leave such attributes out of the XML,
 * and SetValue adds only the set ones after scaling each to m². The total is computed only by
 * OnDataLoad, which the value constructors call themselves; a deserialised instance reads as NaN
 * until it is called. ToNearest turns any square-metre figure into text in the unit that suits its
 * size.
 */
using Core;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class AreaReference : ContextReference
{
    [XmlAttribute("Km2")]
    public double Km2 = double.NaN;

    [XmlAttribute("M2")]
    public double M2 = double.NaN;

    [XmlAttribute("Cm2")]
    public double Cm2 = double.NaN;

    [XmlAttribute("Mm2")]
    public double Mm2 = double.NaN;

    /// <summary>
    /// Cached sum in m², NaN until OnDataLoad has run or when every unit field is NaN; IsValid,
    /// IsNaN, InMetersSquared and the implicit conversion all read this rather than the fields.
    /// </summary>
    [XmlIgnore] private double _value = double.NaN;

    public bool ShouldSerializeKm2() => !double.IsNaN(Km2);
    public bool ShouldSerializeM2() => !double.IsNaN(M2);
    public bool ShouldSerializeCm2() => !double.IsNaN(Cm2);
    public bool ShouldSerializeMm2() => !double.IsNaN(Mm2);

    public AreaReference()
    {
    }

    public AreaReference(double areaM2) : this(Mod.Empty, areaM2)
    {
    }

    public AreaReference(Mod mod, double areaM2)
    {
        M2 = areaM2;
        OnDataLoad(mod);
    }

    public static implicit operator double(AreaReference d) => d._value;

    private void SetValue()
    {
        if (double.IsNaN(Mm2) && double.IsNaN(Cm2) && double.IsNaN(M2) && double.IsNaN(Km2))
        {
            _value = double.NaN;
            return;
        }

        // Start from zero so that the set fields add up: M2 = 2 and Cm2 = 5000 give 2 + 5000 ×
        // 1e-4 = 2.5 m².
        _value = 0;

        if (!double.IsNaN(Mm2))
            _value += Mm2 * 1e-6;

        if (!double.IsNaN(Cm2))
            _value += Cm2 * 1e-4;

        if (!double.IsNaN(M2))
            _value += M2;

        if (!double.IsNaN(Km2))
            _value += Km2 * 1e6;
    }

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Always most appropiate
    /// </summary>
    public double InMetersSquared() => _value;

    public override bool IsValid() => !double.IsNaN(_value);

    public static void ToNearest(double metersSquared, ref SpanBuilder sb)
    {
        switch (metersSquared)
        {
            // Both infinities print the same text. NaN is caught by its constant pattern before
            // the range cases, all of which NaN would fail, so it never reaches the km² default.
            case double.PositiveInfinity: sb.Append("Infinity".AsSpan()); return;
            case double.NegativeInfinity: sb.Append("Infinity".AsSpan()); return;
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case < 0: sb.Append("Invalid".AsSpan()); return;
            // Zero, and any positive value no larger than double.Epsilon, prints as plain 0 m².
            // Each later case takes values below its bound, so 5e-5 gives 50.00 mm², 0.25 gives
            // 2500.00 cm² and 2.5e6 gives 2.50 km².
            case <= double.Epsilon: sb.Append("0 m²".AsSpan()); return;
            case < 1e-4: sb.Append(metersSquared * 1e+6, "F2".AsSpan()); sb.Append(" mm²".AsSpan()); return;
            case < 1.0: sb.Append(metersSquared * 1e+4, "F2".AsSpan()); sb.Append(" cm²".AsSpan()); return;
            case < 1e+6: sb.Append(metersSquared, "F2".AsSpan()); sb.Append(" m²".AsSpan()); return;
            default: sb.Append(metersSquared * 1e-6, "F2".AsSpan()); sb.Append(" km²".AsSpan()); return;
        };
    }

    public static ReadOnlySpan<char> ToNearest(double value, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(value, ref sb);
        return sb.Written;
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);

    public bool IsNaN() => double.IsNaN(_value);
}
