/*
 * Holds a temperature read from XML as a K or a C attribute, each NaN when absent. OnDataLoad
 * resolves them into one kelvin value, which IsValid checks, the double conversion returns and
 * Format prints through ToNearest.
 */
using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// A temperature in kelvin or degrees Celsius, resolved to kelvin.
/// </summary>
public class TemperatureReference : ContextReference
{
    private const double CELSIUS_TO_KELVIN = 273.15;

    /// <summary>
    /// NaN marks an attribute as unset, and the ShouldSerialize methods keep unset ones out of
    /// written XML.
    /// </summary>
    [XmlAttribute("K")] public double K = double.NaN;
    [XmlAttribute("C")] public double C = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    public bool ShouldSerializeK() => !double.IsNaN(K);
    public bool ShouldSerializeC() => !double.IsNaN(C);

    public TemperatureReference()
    {
    }

    /// <summary>
    /// Resolves at once with Mod.Empty, so a value built in code needs no separate load call.
    /// </summary>
    public TemperatureReference(double kelvin)
    {
        K = kelvin;
        OnDataLoad(Mod.Empty);
    }

    public static implicit operator double(TemperatureReference t) => t._value;

    /// <summary>
    /// Kelvin wins when both are set; Celsius is offset by 273.15, so C=25 gives 298.15 K.
    /// </summary>
    public sealed override void OnDataLoad(Mod mod)
        => _value = !double.IsNaN(K) ? K : !double.IsNaN(C) ? C + CELSIUS_TO_KELVIN : double.NaN;

    /// <summary>
    /// Celsius below -273.15 resolves to a negative kelvin value and fails here, as does a
    /// reference that was never loaded.
    /// </summary>
    public override bool IsValid() => !double.IsNaN(_value) && _value >= 0;

    public static void ToNearest(double kelvin, ref SpanBuilder sb)
    {
        switch (kelvin)
        {
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case < 0: sb.Append("Invalid".AsSpan()); return;
            // 300 K prints as "300.0 K"; from 10000 K upward the unit switches, so 12500 K prints
            // as "12.50 kK".
            case < 1e4: sb.Append(kelvin, "F1".AsSpan()); sb.Append(" K".AsSpan()); return;
            default: sb.Append(kelvin * 1e-3, "F2".AsSpan()); sb.Append(" kK".AsSpan()); return;
        }
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);
}
