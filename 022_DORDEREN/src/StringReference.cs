/*
 * Wraps an XML Value attribute, empty by default, converting implicitly to string and ImString.
 */
using System.Xml.Serialization;
using Ellatix.ImGuiApi;

namespace DORDEREN;

public class StringReference
{
    [XmlAttribute("Value")]
    public string Value = "";

    public static implicit operator string(StringReference reference) => reference.Value;

    public static implicit operator ImString(StringReference reference) => (ImString)reference.Value;
}
