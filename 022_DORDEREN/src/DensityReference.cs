/*
 * Reads a density authored as XML attributes in either or both of two units and resolves it to one
 * kg/m³ value, which the implicit double conversion returns. ToNearest formats a value for display
 * with two decimals.
 */
using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// A density in kilograms per cubic meter or grams per cubic centimeter, resolved to kg/m³.
/// </summary>
public class DensityReference : ContextReference
{
    [XmlAttribute("KgM3")] public double KgM3 = double.NaN;
    [XmlAttribute("GCm3")] public double GCm3 = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    /// <summary>
    /// XmlSerializer calls these to leave unset (NaN) attributes out of the output.
    /// </summary>
    public bool ShouldSerializeKgM3() => !double.IsNaN(KgM3);
    public bool ShouldSerializeGCm3() => !double.IsNaN(GCm3);

    public DensityReference()
    {
    }

    public DensityReference(double kilogramsPerCubicMeter)
    {
        KgM3 = kilogramsPerCubicMeter;
        // Resolving here lets instances built in code hold a value without a data load.
        OnDataLoad(Mod.Empty);
    }

    public static implicit operator double(DensityReference d) => d._value;

    /// <summary>
    /// Set units add up; 1 g/cm³ is 1000 kg/m³. With none set the value is NaN.
    /// </summary>
    public sealed override void OnDataLoad(Mod mod)
    {
        if (double.IsNaN(KgM3) && double.IsNaN(GCm3))
        {
            _value = double.NaN;
            return;
        }

        _value = (double.IsNaN(KgM3) ? 0 : KgM3) + (double.IsNaN(GCm3) ? 0 : GCm3 * 1e3);
    }

    /// <summary>
    /// Zero and negative densities count as invalid.
    /// </summary>
    public override bool IsValid() => !double.IsNaN(_value) && _value > 0;

    public static void ToNearest(double kilogramsPerCubicMeter, ref SpanBuilder sb)
    {
        switch (kilogramsPerCubicMeter)
        {
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case < 0: sb.Append("Invalid".AsSpan()); return;
            // Very small densities switch to g/m³: 0.0005 kg/m³ prints as 0.50 g/m³.
            case < 1e-3: sb.Append(kilogramsPerCubicMeter * 1e3, "F2".AsSpan()); sb.Append(" g/m³".AsSpan()); return;
            default: sb.Append(kilogramsPerCubicMeter, "F2".AsSpan()); sb.Append(" kg/m³".AsSpan()); return;
        }
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);
}
