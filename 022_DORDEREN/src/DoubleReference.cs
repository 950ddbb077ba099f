/*
 * Wraps a double read from an XML Value attribute. It starts as NaN, which IsValid treats as
 * unset, and it converts implicitly to double.
 */
using System.Xml.Serialization;

namespace DORDEREN;
#nullable enable
public class DoubleReference : IDataReference
{
    public DoubleReference()
    {
    }
    public DoubleReference(double value)
    {
        Value = value;
        OnDataLoad(Mod.Empty);
    }
    [XmlAttribute("Value")]
    public double Value = double.NaN;
    public void OnDataLoad(Mod mod)
    {
        
    }
    public static implicit operator double(DoubleReference reference)
    {
        return reference.Value;
    }
    public bool IsValid()
    {
        return !IsNaN();
    }
    public bool IsNaN()
    {
        return double.IsNaN(Value);
    }
    /// <summary>
    /// The N format adds group separators and two decimals under the current culture, so 1234.5
    /// becomes 1,234.50 in an English culture.
    /// </summary>
    public string ToStringValue()
    {
        return $"{Value:N}";
    }
    public static DoubleReference FromValue(double value)
    {
        return new() { Value = value };
    }
}
