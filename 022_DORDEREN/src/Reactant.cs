/*
 * Reactant data: byte-sized substance phase names, a reactant keyed by hash with required mass
 * fraction and phase, and byte-sized reaction categories.
 */
using DORDEREN;

namespace DORDEREN;

public enum SubstancePhaseName : byte
{
    Gas,
    Liquid,
    Solid
}

public struct Reactant
{
    public KeyHash Hash;
    public required float MassFraction;
    public required SubstancePhase SubstancePhase;
}

public enum ReactionCategory : byte
{
    Bipropellant,
    Hypergolic,
    Monopropellant,
    Solid,
    Thermal
}
