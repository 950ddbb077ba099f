/*
 * XML shapes for texture summaries: a list's total size as text, plus entries giving width,
 * height, count and size for each texture group.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class TextureSummaryList
{
    [XmlAttribute("Size")]
    public string Size = "0 B";

    [XmlElement("Texture")]
    public List<TextureSummary> Textures = [];
}

public class TextureSummary
{
    [XmlAttribute("Width")]
    public int Width = 0;
    
    [XmlAttribute("Height")]
    public int Height = 0;

    [XmlAttribute("Count")]
    public int Count = 0;

    [XmlAttribute("Size")]
    public string Size = "0 B";
}
