/*
 * Wraps a boolean read from an XML Value attribute so it can act as a data reference and convert
 * implicitly to bool.
 */
using System.Xml.Serialization;

namespace DORDEREN;
#nullable enable

public class BoolReference : IDataReference
{
    public BoolReference()
    {
    }
    public BoolReference(bool value)
    {
        Value = value;
        OnDataLoad(Mod.Empty);
    }
    [XmlAttribute("Value")]
    public bool Value = false;
    public void OnDataLoad(Mod mod)
    {
        
    }
    public static implicit operator bool(BoolReference reference)
    {
        return reference.Value;
    }
    /// <summary>
    /// Always valid, because a boolean has no unset state here.
    /// </summary>
    public bool IsValid()
    {
        return true;
    }
}
