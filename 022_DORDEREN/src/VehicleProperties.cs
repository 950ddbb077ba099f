using System;

namespace DORDEREN;

public partial struct VehicleProperties
{
    /// <summary>
    /// The totals after the propellant changed: the propellant now held by the stores is added to
    /// the inert mass (about the combined centre of mass), with its inverse for the solver.
    /// Degenerate totals fall back to unit mass and inertia rather than reaching the solver.
    /// </summary>
    public void RecomputeMassProperties(ReadOnlySpan<ISubstanceStore> stores, ReadOnlySpan<MoleState> moles)
    {
        var propellant = PartTree.ComputePropellantMassPropertiesAsmb(stores, moles);
        TotalPropellantMass = propellant.Props.Mass;

        var total = (InertMassPropsAsmb + propellant).EnsureNonzero();
        TotalMassPropsAsmb = total;
        TotalMassPropsInvAsmb = total.GetInverseProperties();
    }
}
