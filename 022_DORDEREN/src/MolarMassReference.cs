using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// A molar mass in kilograms or grams per mole, resolved to kg/mol.
/// </summary>
public class MolarMassReference : ContextReference
{
    [XmlAttribute("KgMol")] public double KgMol = double.NaN;
    [XmlAttribute("GMol")] public double GMol = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    public bool ShouldSerializeKgMol() => !double.IsNaN(KgMol);
    public bool ShouldSerializeGMol() => !double.IsNaN(GMol);

    public static implicit operator double(MolarMassReference m) => m._value;

    /// <summary>
    /// Set units add up, so GMol=18 gives 0.018 kg/mol. With none set the value is NaN.
    /// </summary>
    public sealed override void OnDataLoad(Mod mod)
    {
        if (double.IsNaN(KgMol) && double.IsNaN(GMol))
        {
            _value = double.NaN;
            return;
        }

        _value = (double.IsNaN(KgMol) ? 0 : KgMol) + (double.IsNaN(GMol) ? 0 : GMol * 1e-3);
    }

    public override bool IsValid() => !double.IsNaN(_value) && _value > 0;

    protected override void Format(ref SpanBuilder sb)
    {
        sb.Append(_value * 1e3, "F3".AsSpan());
        sb.Append(" g/mol".AsSpan());
    }
}
