using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

// XML sidecar schema for a substance.
// <Color> is the UI color. <Solid>/<Liquid>/<Gas> are the phase presence, and each
// carries the properties that only hold in that phase.

public class SubstanceTemplate : SerializedId
{
    [XmlElement("ShortName")]
    public StringReference ShortName = new();

    [XmlElement("FullName")]
    public StringReference FullName = new();

    [XmlElement("Description")]
    public StringReference Description = new();

    [XmlElement("Color")]
    public ColorRgbReference? Color = null;

    // 'Solid' is ambiguous - the phase, or a structural member - so these hold a
    // SolidTemplate / LiquidTemplate / GasTemplate rather than repeat the full word.

    [XmlElement]
    public SolidTemplate? Solid = null;

    [XmlElement]
    public LiquidTemplate? Liquid = null;

    [XmlElement]
    public GasTemplate? Gas = null;

    // The phase a bare substance reference decays to when no '(s)' / '(l)' / '(g)'
    // suffix is given.

    [XmlAttribute]
    public SubstancePhaseName DefaultPhase;

    /// <summary>
    /// The share of the substance's mass that is hydrogen, 0 to 1; absent means none.
    /// </summary>
    [XmlAttribute]
    public float HydrogenMassFraction;

    /// <summary>
    /// XmlSerializer sets this field when the DefaultPhase attribute is present. It stays false
    /// otherwise, so DefaultPhase's own zero value never counts as a declared phase.
    /// </summary>
    [XmlIgnore]
    public bool DefaultPhaseSpecified;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        // Color and the phase blocks are optional, and a null one is skipped rather than loaded.
        Color?.OnDataLoad(mod);

        Solid?.OnDataLoad(mod);
        Liquid?.OnDataLoad(mod);
        Gas?.OnDataLoad(mod);

        // The ShortName fallback must run before the FullName one. With both names empty, FullName
        // then ends up as the Id rather than as an empty string.
        if (ShortName.Value.Length <= 0)
        {
            ShortName.Value = Id;
        }

        if (FullName.Value.Length <= 0)
        {
            FullName.Value = ShortName.Value;
        }

        // Registered only after the name fallbacks, so the registered template never carries an
        // empty ShortName or FullName.
        ModLibrary.Register(this);
    }

    // Builds one phase's name: the substance's own name, qualified unless the
    // phase is the default one, e.g. 'Ethane' -> 'Ethane Ice', 'Liquid Methane'.

    private static string BuildPhaseName(string shortName, SubstancePhaseName phase, SubstancePhaseName? defaultPhaseName)
    {
        // The bare entry IS the default phase, and nothing else can be called that.

        if (defaultPhaseName == phase)
        {
            // With no declared default phase, defaultPhaseName is null and never equals a phase,
            // so every phase gets a qualified name.
            return shortName;
        }

        return phase switch
        {
            SubstancePhaseName.Gas    => shortName + " Vapor",
            SubstancePhaseName.Liquid => "Liquid " + shortName,
            SubstancePhaseName.Solid  => shortName + " Ice",
            _ => shortName
        };
    }

    public Substance Create()
    {
        // The declared default phase, if any.
        SubstancePhaseName? defaultPhaseName = DefaultPhaseSpecified ? DefaultPhase : null;

        var substance = new Substance()
        {
            Id = Id,
            Hash = Hash,
            ShortName = ShortName,
            FullName = FullName,
            Description = Description,
            DefaultPhaseName = defaultPhaseName,
            HydrogenMassFraction = Math.Clamp(HydrogenMassFraction, 0f, 1f)
        };

        // The template's RGB gets a fixed alpha of 1. With no <Color>, UiColor stays null.
        substance.UiColor = Color == null
            ? null
            : new float4((float3)Color, 1f);

        // A phase only exists if its block is declared, so the handles below stay
        // null on a substance without one.
        // Id keeps '(s)'/'(l)'/'(g)' and the Name comes from BuildPhaseName.

        if (Solid != null)
        {
            // Each phase's Hash comes from its suffixed id, e.g. 'Water(s)', so it differs from
            // the substance's own Hash.
            string id = Id + "(s)";
            string name = BuildPhaseName(ShortName.Value, SubstancePhaseName.Solid, defaultPhaseName);
            substance.Solid = new Solid()
            {
                Id = id,
                Hash = KeyHash.Make(id),
                Name = name,
                Substance = substance,
                StorageTemperature = (float)(double)Solid.StorageTemperature,
                StorageDensity = (float)(double)Solid.StorageDensity,
                MeltingTemperature = (float)(double)Solid.MeltingTemperature,
                EnthalpyOfFusionPerKg = (float)(double)Solid.EnthalpyOfFusionPerKg,
                ThermalConditions = ThermalConditionTemplate.CreateAll(Solid.ThermalConditions)
            };
        }

        if (Liquid != null)
        {
            string id = Id + "(l)";
            string name = BuildPhaseName(ShortName.Value, SubstancePhaseName.Liquid, defaultPhaseName);
            substance.Liquid = new Liquid()
            {
                Id = id,
                Hash = KeyHash.Make(id),
                Name = name,
                Substance = substance,
                StorageTemperature = (float)(double)Liquid.StorageTemperature,
                StorageDensity = (float)(double)Liquid.StorageDensity,
                BoilingTemperature = (float)(double)Liquid.BoilingTemperature,
                EnthalpyOfVaporizationPerKg = (float)(double)Liquid.EnthalpyOfVaporizationPerKg,
                MinStoragePressure = (float)(double)Liquid.MinStoragePressure,
                ThermalConditions = ThermalConditionTemplate.CreateAll(Liquid.ThermalConditions)
            };
        }

        if (Gas != null)
        {
            string id = Id + "(g)";
            string name = BuildPhaseName(ShortName.Value, SubstancePhaseName.Gas, defaultPhaseName);
            substance.Gas = new Gas()
            {
                Id = id,
                Hash = KeyHash.Make(id),
                Name = name,
                Substance = substance,
                StorageTemperature = (float)(double)Gas.StorageTemperature,
                MolarMass = (float)(double)Gas.MolarMass,
                ThermalConditions = ThermalConditionTemplate.CreateAll(Gas.ThermalConditions)
            };
        }

        return substance;
    }

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() =>
        TableString.Row.Create([nameof(Substance), Id]);
}
