using System;
using Ellatix.Logging;

namespace DORDEREN;

/// <summary>
/// Burn-rate law of the form r = a*p^n, with the pressure given in pascals and scaled to MPa
/// before raising to the exponent.
/// </summary>
public struct BurnRateLaw
{
    public required float CoefficientMPerS;
    /// <summary>
    /// E.g. coefficient 0.005 and exponent 0.4 at 1e6 Pa (1 MPa) give 0.005, since 1^n is 1.
    /// </summary>
    public required float Exponent;

    // r = a * (pressure [Pa] * 1e-6)^n   (pressure scaled to MPa for the power law)
    public readonly float Evaluate(float pressure) =>
        CoefficientMPerS * MathF.Pow(pressure * 1e-6f, Exponent);
}

public sealed class FixedReaction : Reaction, IReactantMix
{
    public required FixedReactionTable Lut;

    // Optional burn-rate law; null when the reaction doesn't specify one.
    public BurnRateLaw? BurnRate;
    // Burn/extinguish pressure threshold in Pa.
    public float MinimumBurnPressure;

    // Upper burn limit in Pa.
    public float MaxStablePressure;

    // Fraction of the propellant's mass that stays behind as condensed matter.
    public float CondensedMassFraction;

    public required ReactantMix ReactantMix { get; init; }

    /// <summary>
    /// Only for exactly two reactants with a non-null second: oxidizer fraction over fuel fraction,
    /// e.g. 0.8 / 0.2 gives 4. Any other count gives null.
    /// </summary>
    public float? MixtureRatio =>
        ReactantMix.Reactants is [_, { } oxidizer] ? oxidizer.MassFraction / ReactantMix.Reactants[0].MassFraction :
        null;

    public void Lookup(float pressure, out GasProperties properties, out GasConditions conditions) =>
        Lut.Lookup(pressure, out properties, out conditions);
}
