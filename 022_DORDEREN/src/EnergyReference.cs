/*
 * Reads an energy authored as up to five unit attributes. On data load it sums the set units into
 * joules and exposes the result through an implicit double conversion. Two formatters pick a
 * display unit by magnitude. ToNearest steps through J, kJ, MJ and GJ. ToNearestElectrical first
 * converts to watt-hours, then steps through Wh, kWh and MWh.
 */
using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// An energy given in joules or watt-hours, resolved to joules.
/// </summary>
public class EnergyReference : ContextReference
{
    [XmlAttribute("J")] public double J = double.NaN;
    [XmlAttribute("KJ")] public double KJ = double.NaN;
    [XmlAttribute("MJ")] public double MJ = double.NaN;
    [XmlAttribute("Wh")] public double Wh = double.NaN;
    [XmlAttribute("KWh")] public double KWh = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    /// <summary>
    /// XmlSerializer uses these to omit attributes left at NaN.
    /// </summary>
    public bool ShouldSerializeJ() => !double.IsNaN(J);
    public bool ShouldSerializeKJ() => !double.IsNaN(KJ);
    public bool ShouldSerializeMJ() => !double.IsNaN(MJ);
    public bool ShouldSerializeWh() => !double.IsNaN(Wh);
    public bool ShouldSerializeKWh() => !double.IsNaN(KWh);

    public EnergyReference()
    {
    }

    public EnergyReference(double joules)
    {
        J = joules;
        // Resolved at once, so instances built in code hold a value without a data load.
        OnDataLoad(Mod.Empty);
    }

    public EnergyReference(Joules joules) : this(joules.Value())
    {
    }

    public static implicit operator double(EnergyReference e) => e._value;

    /// <summary>
    /// Set units add up, e.g. KWh=1 and J=400 give 3600400 J. With none set the value is NaN.
    /// </summary>
    private void SetValue()
    {
        if (double.IsNaN(J) && double.IsNaN(KJ) && double.IsNaN(MJ) && double.IsNaN(Wh) && double.IsNaN(KWh))
        {
            _value = double.NaN;
            return;
        }

        // Starting from zero lets each set unit add its share; unset units stay NaN and are
        // skipped.
        _value = 0;
        if (!double.IsNaN(J))
            _value += J;
        if (!double.IsNaN(KJ))
            _value += KJ * 1e3;
        if (!double.IsNaN(MJ))
            _value += MJ * 1e6;
        if (!double.IsNaN(Wh))
            _value += Wh * Constants.WATTHOUR_TO_JOULE;
        if (!double.IsNaN(KWh))
            _value += KWh * Constants.KILOWATTHOUR_TO_JOULE;
    }

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Zero energy counts as valid, unlike negative or unset values.
    /// </summary>
    public override bool IsValid() => !double.IsNaN(_value) && _value >= 0;

    public static void ToNearest(double joules, ref SpanBuilder sb)
    {
        // The magnitude picks the unit but the signed value is printed, so -2500 J shows as -2.50
        // kJ.
        switch (Math.Abs(joules))
        {
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case < 1e3: sb.Append(joules, "F2".AsSpan()); sb.Append(" J".AsSpan()); return;
            case < 1e6: sb.Append(joules * 1e-3, "F2".AsSpan()); sb.Append(" kJ".AsSpan()); return;
            case < 1e9: sb.Append(joules * 1e-6, "F2".AsSpan()); sb.Append(" MJ".AsSpan()); return;
            default: sb.Append(joules * 1e-9, "F2".AsSpan()); sb.Append(" GJ".AsSpan()); return;
        }
    }

    /// <summary>
    /// Stored electrical energy reads in watt-hours: 7200 J prints as 2.00 Wh.
    /// </summary>
    public static void ToNearestElectrical(Joules joules, ref SpanBuilder sb)
    {
        double wattHours = joules.Value() * Constants.JOULE_TO_WATTHOUR;
        switch (Math.Abs(wattHours))
        {
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            // Thresholds here are in watt-hours, so 1e6 Wh and above prints in MWh.
            case < 1e3: sb.Append(wattHours, "F2".AsSpan()); sb.Append(" Wh".AsSpan()); return;
            case < 1e6: sb.Append(wattHours * 1e-3, "F2".AsSpan()); sb.Append(" kWh".AsSpan()); return;
            default: sb.Append(wattHours * 1e-6, "F2".AsSpan()); sb.Append(" MWh".AsSpan()); return;
        }
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);
}
