/*
 * Defines static object templates loaded from XML, and game-data records that add models,
 * colliders, sub-objects and distances to a matching record. OnDataLoad loads every child
 * reference and then registers the object in ModLibrary. Game-data records skip that base
 * registration and register themselves. When that returns false, they pass their data to the
 * game-data record found under the hash of the same Id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class StaticObjectTemplate : SerializedId, IKeyed
{
    [XmlIgnore]
    protected bool _isGameData;
    [XmlElement("SubObject")]
    public List<StaticSubObjectInstance> SubObjectInstances = new();
    [XmlElement("PartModel")]
    public List<PartModelModule.Template> Models = new();
    [XmlElement("Collider")]
    public List<ColliderModule.Template> Colliders = new();
    [XmlElement("GroundOffset")]
    public DistanceReference GroundOffset = new();
    [XmlElement("SurfaceHeight")]
    public DistanceReference SurfaceHeight = new();
    [XmlElement("FootprintRadius")]
    public DistanceReference FootprintRadius = new();
    [XmlIgnore]
    public int LookupIndex { get; set; }

    public double GroundOffsetMeters => Meters(GroundOffset);
    public double SurfaceHeightMeters => Meters(SurfaceHeight);
    public double FootprintRadiusMeters => Meters(FootprintRadius);

    /// <summary>
    /// An unset distance reads as NaN and is reported as 0 meters. IsSet uses the same NaN test.
    /// </summary>
    private static double Meters(DistanceReference distance)
        => double.IsNaN(distance.InMeters()) ? 0d : distance.InMeters();
    private static bool IsSet(DistanceReference distance)
        => !double.IsNaN(distance.InMeters());

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        foreach (StaticSubObjectInstance subObject in SubObjectInstances)
            subObject.OnDataLoad(mod);
        foreach (PartModelModule.Template model in Models)
            model.OnDataLoad(mod);
        foreach (ColliderModule.Template collider in Colliders)
            collider.OnDataLoad(mod);
        GroundOffset.OnDataLoad(mod);
        SurfaceHeight.OnDataLoad(mod);
        FootprintRadius.OnDataLoad(mod);
        // Game-data records take this branch false and register in their own override instead.
        if (!_isGameData)
            ModLibrary.Register(this);
    }

    /// <summary>
    /// Lists are appended, so applying the same data twice duplicates entries. Distances replace
    /// the current ones only when the incoming value is set.
    /// </summary>
    public void ApplyGameData(StaticObjectGameDataReference gameData)
    {
        SubObjectInstances.AddRange(gameData.SubObjectInstances);
        Models.AddRange(gameData.Models);
        Colliders.AddRange(gameData.Colliders);
        if (IsSet(gameData.GroundOffset))
            GroundOffset = gameData.GroundOffset;
        if (IsSet(gameData.SurfaceHeight))
            SurfaceHeight = gameData.SurfaceHeight;
        if (IsSet(gameData.FootprintRadius))
            FootprintRadius = gameData.FootprintRadius;
    }

    public override TableString.Row ToRow()
        => TableString.Row.Create([ "staticobject", Id ]);
}

public class StaticObjectGameDataReference : StaticObjectTemplate
{
    public StaticObjectGameDataReference() => _isGameData = true;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // If no record is found under the Id hash, this record's data is not merged anywhere.
        if (!ModLibrary.Register(this))
        {
            StaticObjectGameDataReference? existing = ModLibrary.AllStaticObjectGameData.Find(
                KeyHash.Make(Id.AsSpan()));
            existing?.ApplyGameData(this);
        }
    }

    public override TableString.Row ToRow()
        => TableString.Row.Create([ "staticobjectgamedata", Id ]);
}
