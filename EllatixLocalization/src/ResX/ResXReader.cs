using System.Xml.Linq;

namespace Ellatix.Localization.ResX;

/// <summary>One entry of a .resx file.</summary>
public readonly record struct ResXData(string Value);

/// <summary>Reads the named strings of a .resx file (its <c>data</c> elements).</summary>
public sealed class ResXReader : IDisposable
{
    private readonly FileStream _stream;
    private Dictionary<string, ResXData>? _data;

    public ResXReader(string path) => _stream = File.OpenRead(path);

    public Dictionary<string, ResXData> Data => _data ??= XDocument.Load(_stream).Root!
        .Elements("data")
        .ToDictionary(
            data => (string)data.Attribute("name")!,
            data => new ResXData((string?)data.Element("value") ?? string.Empty));

    public void Dispose() => _stream.Dispose();
}
