using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The small file beside a save's data that names it, tells when and by which version it was
/// written, and which systems it holds.
/// </summary>
public class SaveMetaData
{
    private const string META_XML = "meta.xml";
    private static readonly XmlSerializer Serializer = new(typeof(SaveMetaData));

    [XmlAttribute] public string Name = string.Empty;
    [XmlAttribute] public string Version = string.Empty;
    [XmlAttribute] public DateTime Updated;
    [XmlElement("System")] public List<string> Systems = [];

    private DirectoryInfo _directory = null!;
    private UncompressedSave? _save;

    /// <summary>
    /// For XML Deserialiation
    /// </summary>
    public SaveMetaData()
    {
    }

    public SaveMetaData(UncompressedSave save)
    {
        Name = save.Id;
        _directory = save.Directory;
        _save = save;
    }

    public SaveMetaData(UncompressedVehicleSave save)
    {
        Name = save.Id;
        _directory = save.Directory;
    }

    /// <summary>
    /// Stamps the current version and time; a game save also lists the systems of its universe.
    /// </summary>
    public void Write()
    {
        Version = VersionInfo.Current;
        Updated = DateTime.Now;
        if (_save != null)
            Systems = _save.UniverseData.CelestialSystems.Select(system => system.Id.Id).ToList();

        XmlHelper.SerializeWithoutNaN(Serializer, this, Path.Combine(_directory.FullName, META_XML));
    }

    /// <summary>
    /// Null when the folder holds no metadata file.
    /// </summary>
    public static SaveMetaData? FromDirectory(DirectoryInfo directory)
    {
        var path = Path.Combine(directory.FullName, META_XML);
        if (!File.Exists(path))
            return null;

        using var reader = new StreamReader(path);
        if (Serializer.Deserialize(reader) is not SaveMetaData meta)
            return null;

        meta._directory = directory;
        return meta;
    }
}
