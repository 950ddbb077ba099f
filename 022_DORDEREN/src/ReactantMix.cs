using System;

namespace DORDEREN;

// A mixture of substance phases and the mass share each contributes.

public sealed class ReactantMix
{
    private readonly Reactant[] _reactants;

    /// <param name="name">
    /// Defaults to the reactants: a mixture is a composition, and its composition names
    /// it. Callers may supply one - a predefined mixture has a designation of its own.
    /// </param>

    public ReactantMix(Reactant[] reactants, string? name = null)
    {
        // The array is stored, not copied, and stays paired to its mass fractions.
        _reactants = reactants;
        Name = name ?? DescribeReactants(reactants);
    }

    /// <summary>
    /// The mixture's name: the caller's, else the composition joined 'A + B'.
    /// </summary>

    public string Name { get; }

    // read-only so nothing outside the class can reorder the reactants after the mass fractions
    // have already been paired to them. 

    public ReadOnlySpan<Reactant> Reactants => _reactants;

    /// <summary>
    /// True when both mixes carry the same reactants, in the same order,
    /// regardless of their mass shares.
    /// </summary>

    public bool SharesReactantSet(ReactantMix other)
    {
        if (_reactants.Length != other._reactants.Length)
           return false;

        for (int i = 0; i < _reactants.Length; i++)
        {
            // Compares by Hash, position by position, so 'A + B' and 'B + A' do not match.
            if (_reactants[i].Hash != other._reactants[i].Hash)
                return false;
        }

        return true;
    }

    // The mass of this mixture that fits in a volume, from the storage densities
    // of the reactants' liquid phases.

    public float GetLiquidMassByVolume(float volumeM3)
    {
        float volumeM3PerKg = 0f;
        foreach (var r in _reactants)
        {
            // A reactant without a liquid phase adds no volume.
            if (r.SubstancePhase.Substance.Liquid is Liquid liquid)
            {
                // Example: fractions 0.5 and 0.5 at 1000 and 500 kg/m³ give 0.0005 + 0.001 =
                // 0.0015 m³/kg, or about 666.7 kg/m³.
                volumeM3PerKg += r.MassFraction / liquid.StorageDensity;
            }
        }
        
        var densityKgPerM3 = 1f / volumeM3PerKg;
        return densityKgPerM3 * volumeM3;
    }

    // The composition as 'A + B', by short name should there be no name.

    public static string DescribeReactants(ReadOnlySpan<Reactant> reactants)
    {
        if (reactants.Length == 0)
        {
            // An empty mix is described as "None".
            return "None";
        }

        // The description is built in a fixed 128-char stack buffer; only the final ToString
        // allocates.
        Span<char> mixtureDescription = stackalloc char[128];
        var builder = new Core.SpanBuilder(mixtureDescription);

        for (int i = 0; i < reactants.Length; i++)
        {
            if (i > 0)
            {
                builder.Append(" + ");
            }

            // Uses the substance's ShortName rather than the phase name, so phases of one
            // substance read alike.
            builder.Append(reactants[i].SubstancePhase.Substance.ShortName);
        }

        return builder.Written.ToString();
    }
}
