/*
 * XML form of one canvas's layout: flags and Id are attributes, while offset and size are
 * elements. Field initializers supply the values when the XML omits them.
 */
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.Logging.Extensions;

namespace DORDEREN;

public class SerializedCanvas
{
    [XmlAttribute("Detached")]
    public bool Detached = false;
    [XmlAttribute("Locked")]
    public bool Locked = false;
    [XmlAttribute("Id")]
    public string Id = string.Empty;
    [XmlElement("OffsetUv")]
    public UvReference Offset = new(0f, 0f);
    [XmlElement("SizeUv")]
    public UvReference Size = new(0.5f, 0.5f);
    [XmlAttribute("Enabled")]
    public bool Enabled = true;
    [XmlAttribute("AlwaysOnTop")]
    public bool AlwaysOnTop = true;
}
