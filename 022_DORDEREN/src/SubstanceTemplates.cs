using System.Runtime.CompilerServices;
using BepuUtilities;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class SubstanceId
{
    public required string Id;
    public required KeyHash Hash;
}

/// <summary>
/// Each of the three phases may be null; LoadAll registers only the ones that are set.
/// </summary>
public class Substance : SubstanceId
{
    public required string ShortName;
    public required string FullName;
    public required string Description;
    public float4? UiColor;
    public SubstancePhaseName? DefaultPhaseName;

    /// <summary>
    /// The share of the substance's mass that is hydrogen (0 to 1), which makes it a better
    /// radiation shield per kilogram. Zero when the substance does not declare it.
    /// </summary>
    public float HydrogenMassFraction;

    public Solid Solid;
    public Liquid Liquid;
    public Gas Gas;
}

public class SubstancePhase : SubstanceId
{
    public required string Name;
    public required Substance Substance;
}

public class Solid : SubstancePhase
{
    public required float StorageTemperature;
    public required float StorageDensity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeVolume(float mass) => mass / StorageDensity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeMass(float volume) => volume * StorageDensity;

    /// <summary>
    /// NaN marks "not specified" for both values.
    /// </summary>
    public float MeltingTemperature = float.NaN;
    public float EnthalpyOfFusionPerKg = float.NaN;

    public ThermalCondition[] ThermalConditions = [];
}

public class Liquid : SubstancePhase
{
    public required float StorageTemperature;
    public required float StorageDensity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeVolume(float mass) => mass / StorageDensity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeMass(float volume) => volume * StorageDensity;

    public float BoilingTemperature = float.NaN;
    public float EnthalpyOfVaporizationPerKg = float.NaN;

    /// <summary>
    /// Minimum pressure at which this liquid can be stored in a tank at its storage temperature.
    /// NaN (the default) means no minimum.
    /// </summary>
    public float MinStoragePressure = float.NaN;

    public ThermalCondition[] ThermalConditions = [];
}

public class Gas : SubstancePhase
{
    public required float StorageTemperature;
    public required float MolarMass;

    // Molar gas constant in J/(mol·K) divided by the molar mass.
    public float SpecificGasConstant
    {
        // E.g. MolarMass 0.004 gives about 2078.6.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (float)(Constants.UNIVERSAL_GAS_CONSTANT / MolarMass);
    }

    /// <summary>
    /// Ideal-gas density p / (R·T); e.g. p 100000, T 300, R 2078.6 gives about 0.1604. Zero
    /// pressure gives zero density, so ComputeVolume then divides by zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float StorageDensity(float pressure) => pressure / (StorageTemperature * SpecificGasConstant);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeVolume(float mass, float pressure) => mass / StorageDensity(pressure);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeMass(float volume, float pressure) => volume * StorageDensity(pressure);

    public ThermalCondition[] ThermalConditions = [];
}

public abstract class Reaction : SubstanceId
{
    public required string Name;
    public required string Description;

    public required ReactionCategory Category;

    /// <summary>
    /// Order matters: MixtureReaction reads index 0 as fuel and index 1 as oxidizer.
    /// </summary>
    public required SubstancePhase[] ReactantPhases;
}
