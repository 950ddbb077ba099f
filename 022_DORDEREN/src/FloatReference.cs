using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Stores a float value and serializes it into a single attribute.
/// </summary>
[XmlRoot("Float")]
public class FloatReference : IDataReference
{
    /// <summary>
    /// Serialized as a Value attribute on the Float element.
    /// </summary>
    [XmlAttribute("Value")]
    public float Value;

    /// <summary>
    /// Zero initalized value
    /// </summary>
    public FloatReference() { }

    /// <summary>
    /// Explicit float value
    /// </summary>
    public FloatReference(float f)
    {
        Value = f;
    }

    /// <summary>
    /// Is Value not NaN
    /// </summary>
    public bool IsValid()
    {
        // Only NaN is invalid; infinities pass.
        return !float.IsNaN(Value);
    }

    public void OnDataLoad(Mod mod)
    {

    }

    /// <summary>
    /// Throws NullReferenceException when the reference is null.
    /// </summary>
    public static implicit operator float(FloatReference reference)
    {
        return reference.Value;
    }
}

/// <summary>
/// Same as FloatReference just for integers
/// </summary>
[XmlRoot("Integer")]
public class IntegerReference
{
    [XmlAttribute("Value")]
    public int Value;

    public IntegerReference() { }

    public IntegerReference(int f)
    {
        Value = f;
    }

    public bool IsValid()
    {
        return !float.IsNaN(Value);
    }

    public static implicit operator int(IntegerReference reference)
    {
        return reference.Value;
    }
}
