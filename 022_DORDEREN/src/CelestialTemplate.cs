/*
 * Abstract XML-backed template shared by celestial body kinds: colour, rotation, orbit, mass,
 * sphere of influence, radius, terrain scale, optional magnetosphere and named surface locations.
 * OnDataLoad resolves these references against the mod and registers each location in a lookup
 * keyed by its hashed id, which GetLocation searches. The constructor gives every field a default
 * object, so elements absent from the XML are not null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Concurrency;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public abstract class CelestialTemplate : AstronomicalTemplate
{
    private const string TYPE_NAME = "CelestialTemplate";

    [XmlElement("Color")]
    public ColorRgbReference ColorRgb;

    [XmlElement("Rotation")]
    public RotationTemplate Rotation;

    [XmlElement("Orbit")]
    public OrbitTemplate Orbit;

    [XmlElement("Mass")]
    public MassReference Mass;

    [XmlElement("SphereOfInfluence")]
    public DistanceReference SphereOfInfluence;

    [XmlElement("MeanRadius")]
    public DistanceReference MeanRadius;

    [XmlElement("TerrainScale")]
    public DoubleReference TerrainScale;

    /// <summary>
    /// Optional; bodies without one have no radiation belts, field shielding or aurora.
    /// </summary>
    [XmlElement("Magnetosphere")]
    public MagnetosphereReference? MagnetosphereReference;

    /// <summary>
    /// GetLocation searches this by KeyHash of the id, so lookups rely on OnDataLoad having
    /// registered the locations.
    /// </summary>
    [XmlIgnore]
    private readonly SerializedCollection<LocationReference> _locationLookup;

    [XmlElement("City", typeof(CityReference))]
    [XmlElement("Landmark", typeof(LandmarkReference))]
    [XmlElement("Crater", typeof(CraterReference))]
    [XmlElement("Mountain", typeof(MountainReference))]
    public List<LocationReference> Locations;

    public virtual byte4 OrbitColor => ColorRgb.Value;

    public AuroraReference? GetAurora() => MagnetosphereReference?.Aurora;

    public LocationReference? GetLocation(string id) => _locationLookup.Find(KeyHash.Make(id));

    public override void OnDataLoad(Mod mod)
    {
        // On a preload pass base data and the template's own references are skipped; only
        // locations are loaded and registered.
        if (!mod.Preload)
        {
            base.OnDataLoad(mod);
            ColorRgb.OnDataLoad(mod);
            Rotation.OnDataLoad(mod);
            Orbit.OnDataLoad(mod);
            Mass.OnDataLoad(mod);
            SphereOfInfluence.OnDataLoad(mod);
            MeanRadius.OnDataLoad(mod);
            TerrainScale.OnDataLoad(mod);
            MagnetosphereReference?.OnDataLoad(mod);
        }

        foreach (LocationReference location in Locations)
        {
            location.OnDataLoad(mod);
            location.RegisterTo(_locationLookup);
        }
    }

    public override void ToConsole()
    {
        // Console output holds only the id and the orbit tree.
        TreeString tree = TreeString.Node($"CelestialTemplate {Id}");
        Orbit.AppendTo(tree);
        tree.ToConsole();
    }

    public override TableString.Row ToRow() =>
        TableString.Row.Create([TYPE_NAME, Id]);

    protected CelestialTemplate()
    {
        // Defaults: grey colour, terrain scale 300, an empty location list and a lookup named
        // "locations".
        ColorRgb = new ColorRgbReference(Color.Gray);
        Rotation = new();
        Orbit = new OrbitTemplate();
        Mass = new MassReference();
        SphereOfInfluence = new DistanceReference();
        MeanRadius = new DistanceReference();
        TerrainScale = new DoubleReference(300.0);
        _locationLookup = new SerializedCollection<LocationReference>("locations");
        Locations = new List<LocationReference>();
    }
}
