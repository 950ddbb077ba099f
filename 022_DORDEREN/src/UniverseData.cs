/*
 * Snapshots the universe for save games and moves it to and from XML through
 * GameSaves.UniverseSerializer. The snapshot holds the elapsed game time, the main camera, every
 * celestial system and the kitten roster. Create reads live state from Universe and the main
 * viewport, and WriteTo writes it as universe.xml in a save directory. Each LoadFrom overload
 * deserializes from a file, an unmanaged stream or a binary reader, then calls OnDataLoad with
 * Mod.Empty so nested data is resolved before the instance is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DORDEREN;

public class UniverseData : IDataReference
{
    private const string UNIVERSE_XML = "universe.xml";

    /// <summary>
    /// Only the time and camera are checked; systems and roster do not affect validity.
    /// </summary>
    public bool IsValid() => GameTime.IsValid() &&
                             Camera.IsValid();

    /// <summary>
    /// Loads data for all concrete types.
    /// </summary>
    public void OnDataLoad(Mod mod)
    {
        // Nested data loads in a fixed order: time, camera, each system, then the roster.
        GameTime.OnDataLoad(mod);
        Camera.OnDataLoad(mod);
        foreach (var system in CelestialSystems)
            system.OnDataLoad(mod);
        KittenRoster.OnDataLoad(mod);
    }

    public static UniverseData Create()
    {
        // Save the game time, but not the timer
        UniverseData universeData = new();
        universeData.GameTime = new UniverseTimeReference(Universe.GetElapsedTime());
        var cam = Program.MainViewport.BaseCamera;
        // A missing base camera aborts Create with an exception instead of saving an empty
        // CameraData.
        if (cam == null)
        {
            throw new NullReferenceException("camera is null");
        }

        universeData.Camera = cam.SerializeSave();
        universeData.CelestialSystems = Universe.SerializeSystems();
        // Unlike the camera and systems, the roster is taken as is, with no serialize call.
        universeData.KittenRoster = Universe.KittenRoster;

        return universeData;
    }

    public void WriteTo(DirectoryInfo directory) =>
        XmlHelper.SerializeWithoutNaN(GameSaves.UniverseSerializer, this,
            Path.Combine(directory.FullName, UNIVERSE_XML));

    public void WriteTo(MemoryStream stream)
    {
    }

    /// <summary>
    /// Returns a newly deserialized instance; the instance it is called on is not changed.
    /// </summary>
    public UniverseData LoadFrom(UncompressedSave uncompressedSave)
    {
        string uniXml = Path.Combine( uncompressedSave.Directory.FullName, UNIVERSE_XML);
        if (!File.Exists(uniXml))
            throw new NullReferenceException($"universe file '{uniXml}' does not exist");

        StreamReader reader = new(uniXml);
        // A null or non-UniverseData result closes the reader before throwing, so the file handle
        // is not left open.
        if (GameSaves.UniverseSerializer.Deserialize(reader) is not UniverseData u)
        {
            reader.Close();
            throw new NullReferenceException("universe data is null");
        }

        // Nested loading runs while the reader is still open and always uses Mod.Empty.
        u.OnDataLoad(Mod.Empty);
        reader.Close();
        
        return u;        
    }

    public static UniverseData LoadFrom(UnmanagedMemoryStream stream)
    {
        // Closing this StreamReader also closes the caller's stream, so the stream cannot be
        // reused after loading.
        StreamReader reader = new(stream);
        if (GameSaves.UniverseSerializer.Deserialize(reader) is not UniverseData u)
        {
            reader.Close();
            throw new NullReferenceException("universe data is null");
        }

        u.OnDataLoad(Mod.Empty);
        reader.Close();

        return u;
    }

    public static UniverseData LoadFrom(BinaryReader reader)
    {
        // Wrapping BaseStream means the Close calls below also close the BinaryReader's stream.
        StreamReader stream = new(reader.BaseStream);
        if (GameSaves.UniverseSerializer.Deserialize(stream) is not UniverseData u)
        {
            stream.Close();
            throw new NullReferenceException("universe data is null");
        }

        u.OnDataLoad(Mod.Empty);
        stream.Close();

        return u;
    }

    public double GetElapsedSeconds() => ((UniverseTime)GameTime).Seconds();

    [XmlElement("GameTime")]
    public UniverseTimeReference GameTime = new();

    [XmlElement("CameraData", typeof(CameraData))]
    public CameraData Camera = new();

    /// <summary>
    /// Maintains collections of objects, in-game.
    /// </summary>
    [XmlElement("System", typeof(CelestialSystemData))]
    public List<CelestialSystemData> CelestialSystems = [];

    /// <summary>
    /// Keeps track of DORDEREN characters in the game world.
    /// </summary>
    [XmlElement("KittenRoster", typeof(KittenRosterData))]
    public KittenRosterData KittenRoster = new();
}
