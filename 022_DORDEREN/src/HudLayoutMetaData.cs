using System;
using System.IO;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The small file beside a hud layout that names it, tells when and by which version it was
/// written, whether it is the default layout and which hotkey selects it.
/// </summary>
public class HudLayoutMetaData
{
    private const string META_XML = "meta.xml";
    private static readonly XmlSerializer Serializer = new(typeof(HudLayoutMetaData));

    [XmlAttribute] public string Name = string.Empty;
    [XmlAttribute] public string Version = string.Empty;
    [XmlAttribute] public DateTime Updated;
    [XmlAttribute] public bool IsDefault;

    /// <summary>
    /// Name of the InputAction that selects the layout; empty for none.
    /// </summary>
    [XmlAttribute] public string HudKey = string.Empty;

    private string _directoryPath = string.Empty;

    /// <summary>
    /// For XML Deserialiation
    /// </summary>
    public HudLayoutMetaData()
    {
    }

    public HudLayoutMetaData(string name, string directoryPath)
    {
        Name = name;
        _directoryPath = directoryPath;
    }

    public void Write()
    {
        Version = VersionInfo.Current;
        Updated = DateTime.Now;
        XmlHelper.SerializeWithoutNaN(Serializer, this, Path.Combine(_directoryPath, META_XML));
    }

    /// <summary>
    /// Null when the folder holds no metadata file.
    /// </summary>
    public static HudLayoutMetaData? FromDirectory(DirectoryInfo directory)
    {
        var path = Path.Combine(directory.FullName, META_XML);
        if (!File.Exists(path))
            return null;

        using var reader = new StreamReader(path);
        if (Serializer.Deserialize(reader) is not HudLayoutMetaData meta)
            return null;

        meta._directoryPath = directory.FullName;
        return meta;
    }
}
