/*
 * Stores a power value read from XML as separate W, KW, MW and GW attributes and combines them
 * into a single value in watts. Every attribute starts as NaN, meaning unset. Unset attributes are
 * left out when the object is serialised again. The value is only computed in OnDataLoad, so it
 * stays NaN until that runs. It can be read as a double or formatted in the nearest unit.
 */
using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// A power given in watts or its multiples, resolved to watts.
/// </summary>
public class PowerReference : ContextReference
{
    /// <summary>
    /// NaN means the attribute was not given, and every attribute starts out unset.
    /// </summary>
    [XmlAttribute("W")] public double W = double.NaN;
    [XmlAttribute("KW")] public double KW = double.NaN;
    [XmlAttribute("MW")] public double MW = double.NaN;
    [XmlAttribute("GW")] public double GW = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    /// <summary>
    /// XmlSerializer calls ShouldSerialize methods named after a member, so unset attributes are
    /// not written.
    /// </summary>
    public bool ShouldSerializeW() => !double.IsNaN(W);
    public bool ShouldSerializeKW() => !double.IsNaN(KW);
    public bool ShouldSerializeMW() => !double.IsNaN(MW);
    public bool ShouldSerializeGW() => !double.IsNaN(GW);

    public PowerReference()
    {
    }

    public PowerReference(double watts)
    {
        W = watts;
        // The value is computed here because a reference built in code never goes through data
        // loading. Without this call the value would stay NaN.
        OnDataLoad(Mod.Empty);
    }

    /// <summary>
    /// Returns the value in watts, which is NaN if OnDataLoad has not run.
    /// </summary>
    public static implicit operator double(PowerReference p) => p._value;

    /// <summary>
    /// Set units add up, e.g. KW=1 and W=500 give 1500 W. With none set the value is NaN.
    /// </summary>
    private void SetValue()
    {
        if (double.IsNaN(W) && double.IsNaN(KW) && double.IsNaN(MW) && double.IsNaN(GW))
        {
            _value = double.NaN;
            return;
        }

        _value = 0;
        if (!double.IsNaN(W))
            _value += W;
        if (!double.IsNaN(KW))
            _value += KW * 1e3;
        if (!double.IsNaN(MW))
            _value += MW * 1e6;
        if (!double.IsNaN(GW))
            _value += GW * 1e9;
    }

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Only an unset value is invalid. A negative or zero power passes.
    /// </summary>
    public override bool IsValid() => !double.IsNaN(_value);

    public static void ToNearest(double watts, ref SpanBuilder sb)
    {
        // The unit is chosen from the absolute value, but the signed number is printed. For
        // example, -2500 gives "-2.50 kW" and 1500 gives "1.50 kW".
        switch (Math.Abs(watts))
        {
            // The constant pattern double.NaN matches NaN, which the relational cases below would
            // never match.
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case < 1e3: sb.Append(watts, "F2".AsSpan()); sb.Append(" W".AsSpan()); return;
            case < 1e6: sb.Append(watts * 1e-3, "F2".AsSpan()); sb.Append(" kW".AsSpan()); return;
            case < 1e9: sb.Append(watts * 1e-6, "F2".AsSpan()); sb.Append(" MW".AsSpan()); return;
            case < 1e12: sb.Append(watts * 1e-9, "F2".AsSpan()); sb.Append(" GW".AsSpan()); return;
            // Anything from 1e12 up, including infinity, is shown in TW.
            default: sb.Append(watts * 1e-12, "F2".AsSpan()); sb.Append(" TW".AsSpan()); return;
        }
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);
}
