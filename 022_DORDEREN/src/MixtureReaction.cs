/*
 * Turns a two-reactant reaction whose table spans several mixture ratios into a FixedReaction at
 * one chosen ratio. It splits the reactant masses by that ratio and slices the table there.
 */
using System;
using Ellatix.Logging;

namespace DORDEREN;

public sealed class MixtureReaction : Reaction
{
    public required MixtureReactionTable Lut;
    public required float DefaultMixtureRatio;

    public FixedReaction AtMixtureRatio(float mixtureRatio)
    {
        // Clamping keeps the reactant fractions consistent with the sliced table, whose lookup
        // also stops at the first and last ratios.
        mixtureRatio = Math.Clamp(mixtureRatio, Lut.MixtureRatio[0], Lut.MixtureRatio[^1]);

        var fuelPhase = ReactantPhases[0];
        var oxidizerPhase = ReactantPhases[1];

        // Mixture ratio is oxidizer mass over fuel mass, so a ratio of 3 gives fuel 0.25 and
        // oxidizer 0.75.
        var fuel = new Reactant
        {
            Hash = fuelPhase.Hash,
            SubstancePhase = fuelPhase,
            MassFraction = 1f / (1f + mixtureRatio),
        };

        var oxidizer = new Reactant
        {
            Hash = oxidizerPhase.Hash,
            SubstancePhase = oxidizerPhase,
            MassFraction = mixtureRatio / (1f + mixtureRatio),
        };

        return new FixedReaction
        {
            Id = Id,
            Name = Name,
            Description = Description,
            Hash = Hash,
            Category = Category,
            ReactantPhases = [fuelPhase, oxidizerPhase],
            ReactantMix = new ReactantMix([fuel, oxidizer], Name),
            Lut = Lut.SliceAt(mixtureRatio),
        };
    }
}
