using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// A single kitten on the roster. While AssignedVehicleId is set the kitten is on a mission that began at
/// CurrentMissionStartTime. AssignedVehicleId may be EVA while on mission as a free-flying EVA kitten.
/// </summary>
public class KittenRosterEntryData : IDataReference
{
    public const string EvaAssignmentId = "EVA";
    [XmlAttribute("Name")]
    public string Name = string.Empty;

    [XmlAttribute("Character")]
    public string Character = string.Empty;

    [XmlAttribute("AssignedVehicleId")]
    public string AssignedVehicleId = string.Empty;

    [XmlElement("CurrentMissionStartTime")]
    public UniverseTimeReference CurrentMissionStartTime = new();

    [XmlAttribute("MissionCount")]
    public int MissionCount = 0;

    [XmlAttribute("KIA")]
    public bool Kia = false;

    [XmlElement("TotalMissionTime")]
    public UniverseTimeReference TotalMissionTime = new();

    [XmlElement("TravelledMeters")]
    public DistanceReference TravelledMeters = new(0d);

    [XmlElement("FastestSpeed")]
    public DistanceReference FastestSpeed = new(0d);

    // Cached key-hash of Name.
    [XmlIgnore]
    public KeyHash NameHash;

    [XmlIgnore]
    public bool AssignedToVehicle => !string.IsNullOrEmpty(AssignedVehicleId);

    /// <summary>
    /// XmlSerializer finds this method by name. The start time is written only while the kitten is
    /// assigned, so an unassigned kitten's old start time is not saved.
    /// </summary>
    public bool ShouldSerializeCurrentMissionStartTime() => AssignedToVehicle;

    public KittenRosterEntryData()
    {
    }

    public KittenRosterEntryData(string name, string character)
    {
        Name = name;
        Character = character;
        // NameHash is not serialized, so every path that builds an entry must set it. Find and
        // name uniqueness depend on it.
        NameHash = KeyHash.Make(name.AsSpan());
    }

    public bool IsValid() => !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Character);

    public void OnDataLoad(Mod mod)
    {
        // Restores the ignored NameHash after loading, before any Find or CreateKitten call.
        NameHash = KeyHash.Make(Name.AsSpan());
        CurrentMissionStartTime.OnDataLoad(mod);
        TotalMissionTime.OnDataLoad(mod);
        TravelledMeters.OnDataLoad(mod);
        FastestSpeed.OnDataLoad(mod);
    }

    /// <summary>
    /// Deploys a kitten onto mission aboard the vehicle at id.
    /// </summary>
    public void StartMission(string vehicleId)
    {
        // Banking first credits a kitten already on a mission with that time before the start time
        // is replaced. MissionCount still rises by one.
        BankElapsedTime();
        AssignedVehicleId = vehicleId;
        CurrentMissionStartTime = new UniverseTimeReference(Universe.GetElapsedTime());
        MissionCount++;
    }

    /// <summary>
    /// Moves a kitten to another vehicle without starting a new mission.
    /// </summary>
    public void TransferToVehicle(string vehicleId)
    {
        // The start time and MissionCount are untouched, so the mission clock keeps running across
        // the transfer.
        AssignedVehicleId = vehicleId;
    }

    public void EndMission()
    {
        if (!AssignedToVehicle)
            return;

        // This must run before AssignedVehicleId is cleared, because banking does nothing for an
        // unassigned kitten.
        BankElapsedTime();
        AssignedVehicleId = string.Empty;
        CurrentMissionStartTime = new UniverseTimeReference();
    }

    public void Kill(bool hasLaunched)
    {
        // An already dead kitten can't die again.
        if (Kia)
            return;

        // Before launch the vehicle is cleared without banking, so no mission time is credited.
        if (hasLaunched)
            EndMission();
        else
            AssignedVehicleId = string.Empty;

        Kia = true;
    }

    /// <summary>
    /// Adds to a kitten's distance travelled.
    /// </summary>
    public void AddTravelledMeters(double meters) => TravelledMeters = new DistanceReference(TravelledMeters.InMeters() + meters);

    /// <summary>
    /// Only the maximum is kept. The speed in m/s is held in a DistanceReference and shown with
    /// "/s".
    /// </summary>
    public void CreditSpeed(double speedMetersPerSecond)
    {
        if (speedMetersPerSecond > FastestSpeed.InMeters())
            FastestSpeed = new DistanceReference(speedMetersPerSecond);
    }

    private void BankElapsedTime()
    {
        // Add the current mission's elapsed time to the roster total, if it counts, i.e. has been deployed/assigned.
        if (!AssignedToVehicle)
            return;

        // For example, a start at 100 s, now at 160 s and a prior total of 40 s give a total of
        // 100 s.
        var elapsedNow = Universe.GetElapsedTime() - (UniverseTime)CurrentMissionStartTime;
        TotalMissionTime = new UniverseTimeReference((UniverseTime)TotalMissionTime + elapsedNow);
    }
}

/// <summary>
/// Serializable kitten roster.
/// </summary>
public class KittenRosterData : IDataReference
{
    private const int ROSTER_SIZE = 20;
    private const int REFILL_COUNT = 5;

    [XmlElement("Kitten")]
    public List<KittenRosterEntryData> Kittens = [];

    public bool IsValid() => Kittens.Count > 0;

    public void OnDataLoad(Mod mod)
    {
        foreach (var kitten in Kittens)
            kitten.OnDataLoad(mod);
    }

    /// <summary>
    /// Initial roster with Hunter, Banjo, Polaris and generated kittens up to the roster size.
    /// </summary>
    public static KittenRosterData Create()
    {
        var roster = new KittenRosterData();
        roster.Kittens.Add(new KittenRosterEntryData("Hunter", "HunterKitten"));
        roster.Kittens.Add(new KittenRosterEntryData("Banjo", "BanjoKitten"));
        roster.Kittens.Add(new KittenRosterEntryData("Polaris", "PolarisKitten"));

        // The fixed names are seeded here so generated kittens cannot reuse their hashes.
        var used = new HashSet<KeyHash>
        {
            KeyHash.Make("Hunter".AsSpan()),
            KeyHash.Make("Banjo".AsSpan()),
            KeyHash.Make("Polaris".AsSpan())
        };

        // Three fixed kittens plus 17 generated ones fill the 20 slots.
        while (roster.Kittens.Count < ROSTER_SIZE)
        {
            var name = GenerateUniqueName(used);
            roster.Kittens.Add(new KittenRosterEntryData(name, PickRandomCharacterId()));
        }

        return roster;
    }

    /// <summary>
    /// If no kittens free, generate some.
    /// </summary>
    public void EnsureAvailableKitten()
    {
        // New kittens are added only when every kitten is assigned or dead. An empty roster also
        // gets REFILL_COUNT new kittens.
        foreach (var x in Kittens)
            if (!x.AssignedToVehicle && !x.Kia)
                return;
        for (var i = 0; i < REFILL_COUNT; i++)
            CreateKitten();
    }

    public KittenRosterEntryData CreateKitten()
    {
        var used = new HashSet<KeyHash>(Kittens.Count);
        foreach (var existing in Kittens)
            used.Add(existing.NameHash);
        var name = GenerateUniqueName(used);
        var kitten = new KittenRosterEntryData(name, PickRandomCharacterId());
        Kittens.Add(kitten);
        return kitten;
    }

    /// <summary>
    /// Finds a kitten by the hash of its name.
    /// </summary>
    public KittenRosterEntryData Find(KeyHash nameHash)
    {
        foreach (var kitten in Kittens)
        {
            if (kitten.NameHash == nameHash)
                return kitten;
        }

        return null;
    }

    public KittenRosterEntryData Find(string name)
    {
        return Find(KeyHash.Make(name.AsSpan()));
    }

    private static string GenerateUniqueName(HashSet<KeyHash> usedHashes)
    {
        var name = KittenNameGenerator.Generate();
        // Add both tests and reserves the hash, so the set also holds the name that is returned. A
        // duplicate causes another draw.
        while (!usedHashes.Add(KeyHash.Make(name.AsSpan())))
            name = KittenNameGenerator.Generate();
        return name;
    }

    private static string PickRandomCharacterId()
    {
        var characters = ModLibrary.AllCharacters.GetList();
        // The id is empty when no characters are loaded, and such a kitten fails IsValid.
        return characters.Count > 0 ? characters[Random.Shared.Next(characters.Count)].Id : string.Empty;
    }
}
