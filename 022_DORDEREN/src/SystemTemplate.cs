/*
 * Loads a star system from XML: a list of astronomical templates given by many element kinds, plus
 * galactic plane, cosmic ray and interstellar gas data. OnDataLoad prunes vehicles outside testing
 * games, registers each body in a hash lookup, joins bodies to their parents through that lookup,
 * then loads each body and the plane and cosmic ray data. Joining must follow registration because
 * parents are found with Get.
 */
using System.Xml.Serialization;
using Ellatix.Logging;

namespace DORDEREN;

[XmlRoot("System")]
public class SystemTemplate : SerializedId, IListable
{
    [XmlIgnore]
    private SerializedCollection<AstronomicalTemplate> _bodyLookup = new("Celestials");

    public AstronomicalTemplate? Get(KeyHash hash) => _bodyLookup.Find(hash);

    public AstronomicalTemplate? Get(string id) => Get(KeyHash.Make(id.AsSpan()));

    /// <summary>
    /// The hash must be set before RegisterTo, since the lookup finds entries by KeyHash; SetSystem
    /// lets the body look up its parent in this system.
    /// </summary>
    private void Register(AstronomicalTemplate body)
    {
        body.SetHash();
        body.RegisterTo(_bodyLookup);
        body.SetSystem(this);
    }

    [XmlElement("GalacticPlane")]
    public GalacticPlane GalacticPlane = new ();

    [XmlElement("CosmicRays")]
    public CosmicRays CosmicRays = new ();

    [XmlElement("InterstellarGas")]
    public InterstellarGas InterstellarGas = new ();

    [XmlElement("LoadVehicleFromLibrary", typeof(VehicleTemplate))]
    [XmlElement("Comet", typeof(CometTemplate))]
    [XmlElement("InterstellarComet", typeof(InterstellarCometTemplate))]
    [XmlElement("PeriodicComet", typeof(PeriodicCometTemplate))]
    [XmlElement("AtmosphericBody", typeof(AtmosphericBodyTemplate))]
    [XmlElement("StellarBody", typeof(StellarBodyTemplate))]
    [XmlElement("MinorBody", typeof(MinorBodyTemplate))]
    [XmlElement("Asteroid", typeof(AsteroidTemplate))]
    [XmlElement("PlanetaryBody", typeof(PlanetaryBodyTemplate))]
    [XmlElement("TerrestrialBody", typeof(TerrestrialBodyTemplate))]
    [XmlElement("LoadFromLibrary", typeof(AstronomicalReference))]
    public List<AstronomicalTemplate> Bodies = [];

    [XmlIgnore]
    public StellarBodyTemplate? Parent;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        if (!mod.Preload && GameSettings.Current.System.StartGameType != GameSettings.GameType.Testing)
        {
            // remove every vehicle, the start vehicle too,
            // because all the game systems reference the vehicle's template/highlights
            // not sure if it's a good idea in the long term.
            var iBody = Bodies.Count;
            // Counting down keeps the remaining indices valid while RemoveAt shifts later items.
            while(iBody --> 0)
            {
                var body1 = Bodies[iBody];
                if (body1 is VehicleTemplate _)
                {
                    Bodies.RemoveAt(iBody);
                }
            }
        }

        foreach (var body in Bodies)
        {
            // Outside preload in non-testing games every vehicle is already removed, so this
            // override only takes effect in testing games, and only when both the situation and
            // the parent settings are non-empty.
            if (!mod.Preload && body.Id == GameSettings.Current.System.StartVehicle)
            {
                if (body is VehicleTemplate vehicle && !string.IsNullOrEmpty(GameSettings.Current.System.StartSituation) && !string.IsNullOrEmpty(GameSettings.Current.System.StartParent))
                {
                    vehicle.Situation.InstanceOf = GameSettings.Current.System.StartSituation;
                    vehicle.ParentId = GameSettings.Current.System.StartParent;
                }
            }

            Register(body);
            if (body is StellarBodyTemplate sb)
            {
                // the first stellar body must be the sun in a 
                // valid system
                Parent ??= sb;
            }
        }

        if (!mod.Preload)
        {
            // attach all bodies to their parent bodies
            foreach (var body1 in Bodies) body1.JoinParent();
        }

        foreach (var body in Bodies)
        {
            // Bodies load only after joining, so each already has its system and parent set.
            body.OnDataLoad(mod);
        }

        GalacticPlane.OnDataLoad(mod);
        CosmicRays.OnDataLoad(mod);
    }

    public override SystemTemplate Populate()
    {
        // A reference system resolves to the library entry with the same hash, or to itself when
        // none is found.
        return IsReference() 
            ? SystemLibrary.Find(Hash) ?? this
            : this;
    }

    public override void ToConsole()
    {
        TreeString me = TreeString.Node(Id, null);
        foreach (AstronomicalTemplate body in Bodies)
        {
            // Children are skipped because their parent's AppendTo prints them; after a preload no
            // parents are joined, so every body prints at the top level.
            if (body.Parent != null)
                continue;

            body.AppendTo(me);
        }

        me.ToConsole();
    }

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create("System", Id);
    }

    public bool IsLoaded()
    {
        foreach (var body in Bodies)
        {
            if (!body.IsLoaded())
                return false;
        }

        return true;
    }
}
