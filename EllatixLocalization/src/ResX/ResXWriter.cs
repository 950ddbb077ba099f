/*
 * Collects named strings under a root element that already holds the four resheader entries. The
 * whole document is written to the given path only when Dispose runs.
 */
using System.Xml.Linq;

namespace Ellatix.Localization.ResX;

/// <summary>Writes named strings as a .resx file when disposed.</summary>
public sealed class ResXWriter : IDisposable
{
    private static readonly XNamespace Xml = XNamespace.Xml;

    private readonly string _path;
    private readonly XElement _root = new("root",
        Header("resmimetype", "text/microsoft-resx"),
        Header("version", "2.0"),
        Header("reader", "System.Resources.ResXResourceReader, System.Windows.Forms"),
        Header("writer", "System.Resources.ResXResourceWriter, System.Windows.Forms"));

    public ResXWriter(string path) => _path = path;

    private static XElement Header(string name, string value)
        => new("resheader", new XAttribute("name", name), new XElement("value", value));

    public void AddString(string name, string value, string? comment)
    {
        // xml:space="preserve" keeps leading and trailing whitespace in the value.
        var data = new XElement("data",
            new XAttribute("name", name),
            new XAttribute(Xml + "space", "preserve"),
            new XElement("value", value));
        if (comment != null)
            data.Add(new XElement("comment", comment));
        // Names are not checked, so adding a name twice writes two data elements with that name.
        _root.Add(data);
    }

    /// <summary>
    /// Nothing reaches the disk before this point; the file is then overwritten with UTF-8 XML
    /// under a version 1.0 declaration.
    /// </summary>
    public void Dispose() => new XDocument(new XDeclaration("1.0", "utf-8", null), _root).Save(_path);
}
