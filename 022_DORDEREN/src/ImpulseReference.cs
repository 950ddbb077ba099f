using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN;

/// <summary>
/// An impulse in newton-seconds.
/// </summary>
public class ImpulseReference : ContextReference
{
    [XmlAttribute("Ns")] public double Ns = double.NaN;
    [XmlAttribute("KNs")] public double KNs = double.NaN;

    [XmlIgnore] private double _value = double.NaN;

    public bool ShouldSerializeNs() => !double.IsNaN(Ns);
    public bool ShouldSerializeKNs() => !double.IsNaN(KNs);

    public ImpulseReference()
    {
    }

    public ImpulseReference(double newtonSeconds)
    {
        Ns = newtonSeconds;
        OnDataLoad(Mod.Empty);
    }

    public static implicit operator double(ImpulseReference i) => i._value;

    /// <summary>
    /// Set units add up, so KNs=1 and Ns=500 give 1500 N·s. With none set the value is NaN.
    /// </summary>
    public sealed override void OnDataLoad(Mod mod)
    {
        if (double.IsNaN(Ns) && double.IsNaN(KNs))
        {
            _value = double.NaN;
            return;
        }

        _value = (double.IsNaN(Ns) ? 0 : Ns) + (double.IsNaN(KNs) ? 0 : KNs * 1e3);
    }

    public override bool IsValid() => !double.IsNaN(_value);

    protected override void Format(ref SpanBuilder sb)
    {
        sb.Append(_value, "F2".AsSpan());
        sb.Append(" N·s".AsSpan());
    }
}
