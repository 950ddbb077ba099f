/*
 * Stores a pressure value read from XML as Pa, KPa, MPa, Bar and Atm attributes and combines them
 * into a single value in pascals, using the conversion constants. It works like PowerReference:
 * every attribute starts as NaN and unset attributes are not written back. The value is computed
 * in OnDataLoad and stays NaN until then. Unlike PowerReference, a negative total is invalid and
 * is formatted as "Invalid".
 */
using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// A pressure given in any of its units, resolved to pascals.
/// </summary>
public class PressureReference : ContextReference
{
    /// <summary>
    /// NaN means the attribute was not given.
    /// </summary>
    [XmlAttribute("Pa")] public double Pa = double.NaN;
    [XmlAttribute("KPa")] public double KPa = double.NaN;
    [XmlAttribute("MPa")] public double MPa = double.NaN;
    [XmlAttribute("Bar")] public double Bar = double.NaN;
    [XmlAttribute("Atm")] public double Atm = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    public bool ShouldSerializePa() => !double.IsNaN(Pa);
    public bool ShouldSerializeKPa() => !double.IsNaN(KPa);
    public bool ShouldSerializeMPa() => !double.IsNaN(MPa);
    public bool ShouldSerializeBar() => !double.IsNaN(Bar);
    public bool ShouldSerializeAtm() => !double.IsNaN(Atm);

    public PressureReference()
    {
    }

    public PressureReference(double pascals)
    {
        Pa = pascals;
        // The value is computed here because a reference built in code does not go through data
        // loading.
        OnDataLoad(Mod.Empty);
    }

    /// <summary>
    /// Returns the value in pascals, which is NaN until OnDataLoad has run.
    /// </summary>
    public static implicit operator double(PressureReference p) => p._value;

    /// <summary>
    /// Set units add up, e.g. Bar=1 and KPa=1 give 101000 Pa. With none set the value is NaN.
    /// </summary>
    private void SetValue()
    {
        if (double.IsNaN(Pa) && double.IsNaN(KPa) && double.IsNaN(MPa) && double.IsNaN(Bar) && double.IsNaN(Atm))
        {
            _value = double.NaN;
            return;
        }

        _value = 0;
        if (!double.IsNaN(Pa))
            _value += Pa;
        if (!double.IsNaN(KPa))
            _value += KPa * Constants.KILOPASCAL_TO_PASCAL;
        if (!double.IsNaN(MPa))
            _value += MPa * Constants.MEGAPASCAL_TO_PASCAL;
        if (!double.IsNaN(Bar))
            _value += Bar * Constants.BAR_TO_PASCAL;
        if (!double.IsNaN(Atm))
            _value += Atm * Constants.STANDARD_ATMOSPHERE_TO_PASCAL;
    }

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Both NaN and negative pressures are invalid. Zero is valid.
    /// </summary>
    public override bool IsValid() => !double.IsNaN(_value) && _value >= 0;

    public static void ToNearest(double pascals, ref SpanBuilder sb)
    {
        // The cases are checked in order. NaN is handled first because it fails every relational
        // pattern. Positive infinity is also handled early, since otherwise it would reach the GPa
        // branch. Negative infinity is caught by "< 0".
        switch (pascals)
        {
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case double.PositiveInfinity: sb.Append("Infinity".AsSpan()); return;
            case < 0: sb.Append("Invalid".AsSpan()); return;
            // For example, 250000 falls to the next case and prints "250.00 kPa".
            case < 1e3: sb.Append(pascals, "F2".AsSpan()); sb.Append(" Pa".AsSpan()); return;
            case < 1e6: sb.Append(pascals * 1e-3, "F2".AsSpan()); sb.Append(" kPa".AsSpan()); return;
            case < 1e9: sb.Append(pascals * 1e-6, "F2".AsSpan()); sb.Append(" MPa".AsSpan()); return;
            default: sb.Append(pascals * 1e-9, "F2".AsSpan()); sb.Append(" GPa".AsSpan()); return;
        }
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);
}
