/*
 * Nozzle records with required fields, so every field must be set at construction: gas properties
 * with inlet and stagnation conditions, and the design case adding exhaust conditions and
 * expansion properties.
 */
namespace DORDEREN;

public struct NozzleConditions
{
    public required GasProperties Gas;
    public required GasConditions Inlet;
    public required GasConditions Stagnation;
}

public struct NozzleDesignConditions
{
    public required NozzleConditions NozzleConditions;
    public required GasConditions Exhaust;
    public required ExpansionProperties Expansion;
}
