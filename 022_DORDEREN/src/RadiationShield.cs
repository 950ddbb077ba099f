using Ellatix.Logging;
using Ellatix.Numerics;
using MathNet.Numerics.LinearAlgebra.Double.Solvers;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Template data of a radiation shield: its area, mass, hull areal density, material and location.
/// </summary>
[XmlType(TypeName = "RadiationShield")]
public class RadiationShieldTemplate : ModuleBase.TemplateDataBase
{
    [XmlElement]
    public AreaReference Area = new AreaReference(1.0);

    [XmlElement]
    public MassReference Mass = new MassReference();

    [XmlAttribute("HullGPerCm2")]
    public double HullArealDensity;

    
    [XmlAttribute("Material")]
    public string Material = string.Empty;

    [XmlElement]
    public Vector3Reference LocationAsmb = new Vector3Reference(double3.Zero);

    public override void OnDataLoad(Mod mod)
    {
        Area.OnDataLoad(mod);
        Mass.OnDataLoad(mod);
        LocationAsmb.OnDataLoad(mod);
    }
}

/// <summary>
/// The fraction of dose that passes a shield, per radiation class.
/// </summary>
public readonly record struct RadiationTransmission(
    double Star, double Cosmic, double BeltProtons, double BeltElectrons)
{
    /// <summary>No attenuation — the fully exposed part's transmission.</summary>
    public static RadiationTransmission Unshielded => new RadiationTransmission(1.0, 1.0, 1.0, 1.0);

    /// <summary>Class-wise sum, for stacking column contributions into rows.</summary>
    public static RadiationTransmission operator +(RadiationTransmission a, RadiationTransmission b) =>
        new RadiationTransmission(a.Star + b.Star, a.Cosmic + b.Cosmic,
            a.BeltProtons + b.BeltProtons, a.BeltElectrons + b.BeltElectrons);

    /// <summary>Class-wise scale, for weighting column rows by sky fraction.</summary>
    public static RadiationTransmission operator *(RadiationTransmission t, double scale) =>
        new RadiationTransmission(t.Star * scale, t.Cosmic * scale,
            t.BeltProtons * scale, t.BeltElectrons * scale);
}

/// <summary>
/// One shielding column: its areal density, its star and cosmic equivalent masses, and the mass-weighted cosmic floor.
/// </summary>
public readonly record struct ShieldColumn(
    double ArealDensity,
    double StarEquivalent,
    double CosmicEquivalent,
    double CosmicFloorMass)
{
    /// <summary>
    /// A column of the given areal density, weighted by its material's hydrogen mass fraction.
    /// </summary>
    public static ShieldColumn Of(double arealDensity, double hydrogenMassFraction) =>
        new ShieldColumn(
            arealDensity,
            arealDensity * RadiationShield.ComputeStarMultiplier(hydrogenMassFraction),
            arealDensity * RadiationShield.ComputeCosmicMultiplier(hydrogenMassFraction),
            arealDensity * RadiationShield.ComputeCosmicFloor(hydrogenMassFraction));

    /// <summary>
    /// This column's own floor fraction; the aluminium floor for an empty column.
    /// </summary>
    public double CosmicFloor => ArealDensity > 0.0
        ? CosmicFloorMass / ArealDensity
        : RadiationShield.ComputeCosmicFloor(0.0);

    public static ShieldColumn operator +(ShieldColumn a, ShieldColumn b) => new ShieldColumn(
        a.ArealDensity + b.ArealDensity,
        a.StarEquivalent + b.StarEquivalent,
        a.CosmicEquivalent + b.CosmicEquivalent,
        a.CosmicFloorMass + b.CosmicFloorMass);
}

public class RadiationShield : Module<RadiationShield>, IDisposable, IInertMass
{
    private const double STAR_ATTENUATION_LENGTH = 70.0;

    private const double BELT_PROTON_ATTENUATION_LENGTH = 120.0;

    private const double BELT_ELECTRON_ATTENUATION_LENGTH = 15.0;

    private const double BREMSSTRAHLUNG_FRACTION = 0.005;

    private const double BREMSSTRAHLUNG_ATTENUATION_LENGTH = 500.0;

    private const double ALUMINIUM_COSMIC_FLOOR = 0.7;

    private const double COSMIC_ATTENUATION_LENGTH = 79.0;

    private const double COSMIC_HYDROGEN_GAIN = 0.76;

    private const double COSMIC_HYDROGEN_POWER = 0.555;

    private const double STAR_HYDROGEN_GAIN = 1.5;

    private const double STAR_HYDROGEN_POWER = 0.567;

    private const double COSMIC_FLOOR_HYDROGEN_DROP = 0.35;

    private const double COSMIC_FLOOR_HYDROGEN_POWER = 0.647;

    public required float HydrogenMassFraction;

    protected RadiationShield(string templateId) : base(templateId) { }

    public required RadiationShieldTemplate Template;

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        foreach (var component in template.Components)
        {
            if (component is RadiationShieldTemplate shieldTemplate)
            {
                part.Modules.Add<RadiationShield>(new RadiationShield(shieldTemplate.Id)
                {
                    Parent = part,
                    Template = shieldTemplate,
                    HydrogenMassFraction = SubstanceLibrary.TryGetSubstance(KeyHash.Make(shieldTemplate.Material.AsSpan()))?.HydrogenMassFraction ?? 0f
                });
            }
        }
    }

    /// <summary>
    /// Builds this shield's column from its hull's areal density, then adds its own mass per area
    /// through the material it is made of.
    /// </summary>
    public ShieldColumn Column
    {
        get
        {
            // The hull is scaled by 1/0.1 into the same unit as the contents column and is always
            // treated as hydrogen-free.
            var hull = ShieldColumn.Of(Template.HullArealDensity / 0.1, 0.0);
            // Mass per square metre of the shield's area, weighted by its material's hydrogen mass
            // fraction; a hull of 10 g/cm² becomes 100 here, since the hull term is divided by
            // 0.1.
            var contents = ShieldColumn.Of((double)Template.Mass / Template.Area.InMetersSquared(), HydrogenMassFraction);
            return hull + contents;
        }
    }

    public double ArealDensity => Column.ArealDensity;

    /// <summary>
    /// The star equivalence multiplier on a given material; 1 for an aluminium column.
    /// </summary>
    public static double ComputeStarMultiplier(double hydrogenMassFraction) =>
        1.0 + STAR_HYDROGEN_GAIN * Math.Pow(hydrogenMassFraction, STAR_HYDROGEN_POWER);

    /// <summary>
    /// The cosmic-ray equivalence multiplier on a given material; 1 for an aluminium column.
    /// </summary>
    public static double ComputeCosmicMultiplier(double hydrogenMassFraction) =>
        1.0 + COSMIC_HYDROGEN_GAIN * Math.Pow(hydrogenMassFraction, COSMIC_HYDROGEN_POWER);

    /// <summary>
    /// The cosmic floor of a given material: the fraction of cosmic rays that mass never removes.
    /// </summary>
    public static double ComputeCosmicFloor(double hydrogenMassFraction) =>
        ALUMINIUM_COSMIC_FLOOR - COSMIC_FLOOR_HYDROGEN_DROP *
        Math.Pow(hydrogenMassFraction, COSMIC_FLOOR_HYDROGEN_POWER);

    /// <summary>
    /// The transmission through a plain aluminium column of the given areal density.
    /// </summary>
    public static RadiationTransmission ComputeTransmission(double aluminiumArealDensity)
    {
        var column = ShieldColumn.Of(aluminiumArealDensity, 0.0);
        return ComputeTransmission(in column);
    }

    /// <summary>
    /// The transmission through a column, per radiation class.
    /// </summary>
    public static RadiationTransmission ComputeTransmission(in ShieldColumn column)
    {
        // No shielding leaves every class untouched.
        if (!(column.ArealDensity > 0.0))
        {
            return RadiationTransmission.Unshielded;
        }

        var cosmicFloor = column.CosmicFloor;

        return new RadiationTransmission(
            Star: Math.Exp(-column.StarEquivalent / STAR_ATTENUATION_LENGTH),
            Cosmic: cosmicFloor + (1.0 - cosmicFloor) * Math.Exp(-column.CosmicEquivalent / COSMIC_ATTENUATION_LENGTH),
            BeltProtons: Math.Exp(-column.StarEquivalent / BELT_PROTON_ATTENUATION_LENGTH),
            BeltElectrons: 0.995 * Math.Exp(-column.ArealDensity / BELT_ELECTRON_ATTENUATION_LENGTH) +
                           BREMSSTRAHLUNG_FRACTION * Math.Exp(-column.ArealDensity /
                                                              BREMSSTRAHLUNG_ATTENUATION_LENGTH));
    }

    /// <summary>
    /// One part's column, summed over the shields of its structural part's subtree.
    /// </summary>
    public static ShieldColumn ComputeColumn(Part part)
    {
        ShieldColumn column = default;

        // The subtree of the structural part is searched, so shields on child parts count towards
        // the column.
        var shields = part.StructuralPart.SubtreeModules.Get<RadiationShield>();
        for (var i = 0; i < shields.Length; ++i)
        {
            column += shields[i].Column;
        }

        return column;
    }

    /// <summary>
    /// One part's areal density, summed over the shields of its structural part's subtree.
    /// </summary>
    public static double ComputeArealDensity(Part part) => ComputeColumn(part).ArealDensity;

    /// <summary>
    /// The summed mass of one part's shields.
    /// </summary>
    public static float ComputeMass(Part part)
    {
        float mass = 0.0f;

        var shields = part.StructuralPart.SubtreeModules.Get<RadiationShield>();
        for (var i = 0; i < shields.Length; ++i)
        {
            var shield = shields[i];
            var scale = new ScaleFactors(shield.Parent.ScaleTotal);
            mass += shield.ComputeInertMassPropertiesAsmb(scale).Props.Mass;
        }

        return mass;
    }

    /// <summary>
    /// The transmission a part's shielding gives, including the cover of the vehicle's tanks.
    /// </summary>
    public static RadiationTransmission GetTransmission(Part part) => GetTransmission(part, out _);

    /// <summary>
    /// The same column as <see cref="GetTransmission(Part)"/>, weighted by the share of the sky that each of the
    /// vehicle's other tanks hides, with its contents added to the column in that share.
    /// </summary>
    public static RadiationTransmission GetTransmission(Part part, out double tankCover)
    {
        var structural = part.StructuralPart;
        // Column and cover are worked out for the structural part, so every part sharing it gets
        // the same result.
        var column = ComputeColumn(structural);
        var transmission = ComputeTransmission(column);
        tankCover = 0.0;

        if (structural.Tree is not { } tree)
        {
            return transmission;
        }

        var moleStates = tree.Moles.States;
        var shieldPosition = structural.PositionVehicleAsmb;

        // Starts as an all-zero transmission, used to sum sky-weighted contributions.
        var blended = RadiationTransmission.Unshielded * 0.0;

        // Tanks on this very structural part are skipped.
        var tanks = tree.Modules.Get<Tank>();
        for (var i = 0; i < tanks.Length; ++i)
        {
            var tank = tanks[i];

            if (tank.Parent.StructuralPart == structural)
            {
                continue;
            }

            var contents = ComputeContentsColumn(tank, moleStates, out var radius);

            if (contents.ArealDensity <= 0.0)
            {
                continue;
            }

            // The sky share a tank hides depends on its sphere radius and its distance from the
            // shield within the vehicle.
            var sky = Radiation.ComputeSkyFractionHidden(radius,
                (tank.Parent.PositionVehicleAsmb - shieldPosition).Length());
            tankCover += sky;
            // In the share a tank hides, that tank's contents are added on top of this part's own
            // column.
            blended += ComputeTransmission(column + contents) * sky;
        }

        // Overlapping cover is rescaled so that it adds up to the whole sky at most.
        if (tankCover > 1.0)
        {
            // For example, cover of 1.25 scales each blended share by 0.8 and caps the cover at 1,
            // so the open-sky weight below never goes negative.
            blended *= 1.0 / tankCover;
            tankCover = 1.0;
        }

        // The open sky sees only the part's own column; the covered shares carry the blended
        // columns.
        return transmission * (1.0 - tankCover) + blended;
    }

    /// <summary>
    /// A tank's contents as a column: its storage volume taken as a sphere, each content's mass spread over
    /// the sphere's projected area and weighted by its substance's hydrogen mass fraction.
    /// </summary>
    public static ShieldColumn ComputeContentsColumn(Tank tank, ReadOnlySpan<MoleState> moleStates, out double radius)
    {
        // The radius of a sphere holding the storage volume: 4.19 m³ gives a radius of about 1.
        radius = Math.Cbrt((3.0 * tank.StorageVolume) / (4.0 * Math.PI));

        if (!(radius > 0.0))
        {
            return default;
        }

        var projectedArea = Math.PI * radius * radius;
        ShieldColumn column = default;

        foreach (var mole in tank.Moles)
        {
            var mass = moleStates[mole.StatesIdx].Mass;

            // Empty or NaN masses add nothing to the column.
            if (!(mass > 0.0f))
            {
                continue;
            }

            column += ShieldColumn.Of(mass / projectedArea,
                mole.SubstancePhase.Substance.HydrogenMassFraction);
        }

        return column;
    }

    public static void DrawPartInfo(Part part, Span<char> buf)
    {
        var arealDensity = ComputeArealDensity(part);

        if (arealDensity > 0.0)
        {
            var arealDensityBuilder = new SpanBuilder(buf);
            // Shown multiplied by 0.1, which undoes the 1/0.1 scaling used for the hull term.
            arealDensityBuilder.Append(arealDensity * 0.1, "F1".AsSpan());
            arealDensityBuilder.Append(" g/cm²".AsSpan());

            ImGuiHelper.Draw2ColumnTextWidget("Radiation Shield"u8, arealDensityBuilder);

            var massBuilder = new SpanBuilder(buf);
            MassReference.ToNearest(ComputeMass(part), ref massBuilder, 2);

            ImGuiHelper.Draw2ColumnTextWidget("Shield Mass"u8, massBuilder);
        }

        var transmission = GetTransmission(part, out var tankCover);

        if (arealDensity > 0.0 && tankCover > 0.0)
        {
            var tankCoverBuilder = new SpanBuilder(buf);
            tankCoverBuilder.Append(tankCover * 100.0, "F0".AsSpan());
            tankCoverBuilder.Append("% of sky".AsSpan());

            ImGuiHelper.Draw2ColumnTextWidget("Tank Cover"u8, tankCoverBuilder);
        }
        // Dose readouts need a live vehicle, so the editor shows only the shielding lines above.
        if (Program.Editor != null) return;
        var vehicle = part.Tree?.OwningVehicle;
        if (vehicle == null) return;
        var position = vehicle.GetPositionEcl();

        var elapsed = Universe.GetElapsedSeconds();
        var doseRates = Radiation.ComputeDoseRates(vehicle.Parent, vehicle.GetPositionCci(), position, double.NaN);

        var eventRate = ParticleEvents.ComputeDoseRate(position, vehicle.Parent, doseRates.StarExposure, elapsed,
            _eventTerms);

        var doseRate = new SpanBuilder(buf);
        // Event dose is attenuated by the star transmission; the unshielded line below adds it
        // unattenuated.
        RadiationRateReference.ToMillisieverts(
            doseRates.Through(in transmission) + eventRate * transmission.Star, ref doseRate);

        ImGuiHelper.Draw2ColumnTextWidget("Radiation"u8, doseRate);

        if (arealDensity > 0.0 || tankCover > 0.0)
        {
            var unshielded = new SpanBuilder(buf);
            RadiationRateReference.ToMillisieverts(doseRates.Total + eventRate, ref unshielded);

            ImGuiHelper.Draw2ColumnTextWidget("Unshielded"u8, unshielded);
        }

        if (Radiation.TryComputeSolarWindAt(position, elapsed, out var density, out var speed, out var b))
        {
            var wind = new SpanBuilder(buf);
            SpaceWeatherAlerts.AppendSolarWind(ref wind, density, speed, b);
            ImGuiHelper.Draw2ColumnTextWidget("Solar Wind"u8, wind);
        }
    }

    OffsetMassProperties IInertMass.ComputeInertMassPropertiesAsmb(in ScaleFactors scale) => ComputeInertMassPropertiesAsmb(in scale);

    public OffsetMassProperties ComputeInertMassPropertiesAsmb(in ScaleFactors scale)
    {
        // Mass scales with the part's area factor, since the shield is treated as a surface.
        float mass = (float)((double)Template.Mass * scale.Area);
        // k is r² of a sphere whose surface equals the area; 2/3·m·r² is the inertia of a thin
        // spherical shell, the same about every axis.
        float k = (float)(Template.Area.InMetersSquared() * scale.Area / (4.0 * Math.PI));
        float q = 2.0f / 3.0f * mass * k;
        return new OffsetMassProperties
        {
            Offset = scale.ScaleOffset((float3)Template.LocationAsmb),
            Props = new MassProperties
            {
                Mass = mass,
                Inertia = Symmetric3x3Ex.CreateFromDiagonal(new float3(q))
            }
        };
    }

    private static readonly List<DoseTerm> _eventTerms = [];
}
