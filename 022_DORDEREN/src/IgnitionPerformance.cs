/*
 * Plain data for a sequence's computed performance: overall totals and masses, attached parts,
 * per-tank propellant figures, and per-phase results with each phase's engine parts.
 */
using DORDEREN;

namespace DORDEREN;

public struct SequencePerformance
{
    public float DeltaV;
    public float Twr;
    public float Isp;
    public float Thrust;
    public float MassFlowRate;
    public float WetMass;
    public float InertMass;
    public float FuelMass;
    public float BurnedFuelMass;
    public float SolidResidueMass;
    /// <summary>
    /// These set and list fields are references, so copying the struct shares the same collections.
    /// </summary>
    public HashSet<Part> AttachedParts;
    public List<SequencePropellantInfo> Propellants;
    public List<SequencePhaseInfo> Phases;
    public List<HashSet<Part>> PhaseEngineParts;
}

/// <summary>
/// One tank's propellant in a sequence: mix and reactant names, mass fraction, and starting and
/// consumed mass.
/// </summary>
public struct SequencePropellantInfo
{
    public Part TankPart;
    public string MixName;
    public string ReactantName;
    public float MassFraction;
    public float StartMass;
    public float ConsumedMass;
}

/// <summary>
/// One phase's delta-v, duration, thrust, mass flow rate and active engine count.
/// </summary>
public struct SequencePhaseInfo
{
    public float DeltaV;
    public float Duration;
    public float Thrust;
    public float MassFlowRate;
    public int ActiveEngineCount;
}
