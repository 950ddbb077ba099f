/*
 * Save form of a vehicle, written as vehicle.xml. It holds the root part instance, the active
 * sequence, sequence environments, fuel links, launch time and an optional character id.
 * Create(id) copies a live vehicle with that id from the current system when one exists, and
 * otherwise returns only the id and hash. Create(id, tree) then overwrites the part-related fields
 * from a PartTree. LoadFrom deserializes the file and runs OnDataLoad so nested data is resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ellatix.Numerics;
using System.Xml.Serialization;

namespace DORDEREN;

public class VehicleSaveData : AstronomicalData
{
    [XmlElement("RootPartRef")]
    public PartInstance RootPartInstance = default!;
    protected const string VEHICLE_XML = "vehicle.xml";

    /// <summary>
    /// Follows the XmlSerializer ShouldSerialize pattern: the Character attribute is omitted when
    /// empty.
    /// </summary>
    public bool ShouldSerializeCharacter() => Character != string.Empty;
    
    [XmlAttribute("Character")]
    public string Character = string.Empty;
    
    [XmlAttribute("ActiveSequence")]
    public int ActiveSequence = 0;

    [XmlElement("SequenceEnvironment")]
    public List<SequenceEnvironmentData> SequenceEnvironments = [];

    [XmlElement("FuelLink")]
    public List<FuelLinkData> FuelLinks = [];

    [XmlElement("LaunchGameTime")]
    public UniverseTimeReference LaunchGameTime = new();

    public VehicleSaveData()
    {
    }

    /// <summary>
    /// Maybe not that ergonomic? Allows deserialization of vehicle data without
    /// having to instanciate a vehicle.
    /// </summary>
    public static VehicleSaveData Create(string id)
    {
        VehicleSaveData result = new()
        {
            Id = id,
            IdHash = KeyHash.Make(id)
        };
        Vehicle? value = null;
        // A missing current system or a failed TryGet yields null; value is used only when TryGet
        // succeeded.
        var vehicle = Universe.CurrentSystem?.All.TryGet<Vehicle>(id, out value) ?? false
            ? value
            : null;
        if (vehicle != null)
        {
            // Only these four fields are copied from the live vehicle; LaunchGameTime keeps its
            // new default.
            VehicleData vd = vehicle.SerializeSave();

            result.RootPartInstance = vd.RootPartInstance;
            result.ActiveSequence = vd.ActiveSequence;
            result.SequenceEnvironments = vd.SequenceEnvironments;
            result.FuelLinks = vd.FuelLinks;
            // Character is filled only for KittenEva vehicles.
            if (vehicle is KittenEva kittenEva)
                result.Character = kittenEva.Character.Id;
        }

        return result;
    }

    public static VehicleSaveData Create(string id, PartTree tree)
    {
        // A live vehicle with this id may already have been copied; the tree then replaces its
        // root, sequences and fuel links, while ActiveSequence and Character stay.
        var result = Create(id);
        result.Id = id;
        result.IdHash = KeyHash.Make(id);

        PartTreeData treeData = tree.Serialize();
        result.RootPartInstance = treeData.Root;
        result.SequenceEnvironments = treeData.SequenceEnvironments;
        result.FuelLinks = treeData.FuelLinks;

        return result;
    }

    /// <summary>
    /// Hides the base LoadFrom; a call through the base type does not reach this one.
    /// </summary>
    public static new VehicleSaveData LoadFrom(UncompressedVehicleSave uncompressedSave)
    {
        string vehicleXml = Path.Combine(uncompressedSave.Directory.FullName, VEHICLE_XML);
        if (!File.Exists(vehicleXml))
            throw new NullReferenceException($"vehicle file '{vehicleXml}' does not exist");

        StreamReader reader = new(vehicleXml);
        // A null or wrong-typed result closes the reader before throwing.
        if (VehicleSaves.VehicleSerializer.Deserialize(reader) is not VehicleSaveData result)
        {
            reader.Close();
            throw new NullReferenceException("universe data is null");
        }

        // Nested loading runs before the reader closes and always uses Mod.Empty.
        result.OnDataLoad(Mod.Empty);
        reader.Close();

        return result;
    }

    /// <summary>
    /// Hides the base WriteTo, so a call through an AstronomicalData reference writes with the base
    /// version instead.
    /// </summary>
    public new void WriteTo(DirectoryInfo directory) =>
        XmlHelper.SerializeWithoutNaN(VehicleSaves.VehicleSerializer, this,
            Path.Combine(directory.FullName, VEHICLE_XML));

    public override void OnDataLoad(Mod mod)
    {
        // Base data loads first, then the root part and launch time, each skipped if null.
        base.OnDataLoad(mod);
        RootPartInstance?.OnDataLoad(mod);
        LaunchGameTime?.OnDataLoad(mod);
    }
}
